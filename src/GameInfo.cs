using System;
using BepInEx;

namespace MutagenicWilds
{
    /// <summary>What the game and BepInEx say about themselves, for the log,
    /// compared to the game version this build was checked against.</summary>
    public static class GameInfo
    {
        public static void Log()
        {
            try
            {
                string game = Version.CurrentVersion.ToString();
                string bep = typeof(Paths).Assembly.GetName().Version.ToString();
                // The running version is compared with the fixed version this build was checked
                // against.
                GameStatus s = ReleaseRules.Compare(game, ReleaseRules.TestedGame);
                // Anything ReleaseRules cannot place as older, newer or the same is reported as
                // not comparable.
                string note = s == GameStatus.Older ? "this game is older" : s == GameStatus.Newer ? "this game is newer" : s == GameStatus.Same ? "the same version" : "version not comparable";
                Plugin.Log.LogInfo("Mutagenic Wilds 0.9.4 on Valheim " + game + " with BepInEx " + bep +
                    " (this build was compiled and offline-tested against Valheim 1.0.20: " + note + ")");
                // A newer game is the likely cause of a silent failure: say it plainly.
                if (s == GameStatus.Newer)
                    Plugin.Log.LogWarning("Valheim " + game + " is newer than 1.0.20, the version this Mutagenic Wilds build was checked against. " +
                        "It may still work; if something is off, report it with this line and the log (docs/RELEASE.md says what is checked after a game update).");
            }
            catch (Exception e) { Plugin.Log.LogWarning("Version information could not be read: " + e.Message); }
        }
    }
}
