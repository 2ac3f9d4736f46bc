// Stand-in for the game's own assembly: see README.md.
public enum LiquidType
{
    All = 10
}
