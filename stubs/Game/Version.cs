// Stand-in for the game's own assembly: see README.md.

// The game's own version.
public static class Version
{
    public static GameVersion CurrentVersion { get; } = new GameVersion(1, 0, 20);
}
