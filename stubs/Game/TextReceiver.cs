// Stand-in for the game's own assembly: see README.md.

public interface TextReceiver
{
    void SetText(string text);
}
