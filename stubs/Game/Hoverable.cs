// Stand-in for the game's own assembly: see README.md.
public interface Hoverable
{
    string GetHoverText();
    string GetHoverName();
}
