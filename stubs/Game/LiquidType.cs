// Stand-in for the game's own assembly: see README.md.
public enum LiquidType
{
    Water = 0,
    Tar = 1,
    All = 10
}
