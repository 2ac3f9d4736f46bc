using System.Diagnostics;

namespace MutagenicWilds
{
    /// <summary>
    /// A cheap timer around mod work done while creatures are being (re)built, so the log
    /// shows which step took a long time when a player reports lag.
    /// </summary>
    public static class Perf
    {
        /// <summary>Steps taking longer than this are logged.</summary>
        private const double LimitMs = 2.5;
        /// <summary>Lines logged so far; at most 40 per session, so the log stays small.</summary>
        private static int _logged;

        public static Stopwatch Start() => Stopwatch.StartNew();

        public static void Stop(Stopwatch sw, string what)
        {
            sw.Stop();
            double ms = sw.Elapsed.TotalMilliseconds;
            // The cap is checked before counting up, so exactly 40 lines are logged; steps faster
            // than 2.5 ms never take from the cap.
            if (ms < LimitMs || _logged >= 40) return;
            _logged++;
            Plugin.Log.LogInfo("Slow spawn step: " + what + " took " + ms.ToString("0.0") + " ms");
        }
    }
}
