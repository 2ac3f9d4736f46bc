// Stand-in for the game's own assembly: see README.md.

public interface TextReceiver
{
    string GetText();
    void SetText(string text);
}
