namespace MutagenicWilds
{
    /// <summary>
    /// Decides when to write the frame-stall line, without owning the clock.
    ///
    /// Frames are averaged over a window of a few seconds. Bad readings are ignored,
    /// and a minimum gap and a ceiling on the number of lines keep the log small.
    /// </summary>
    public sealed class PerfWindow
    {
        public const float WindowSeconds = 3.0f;
        public const float SlowMs = 25.0f;
        public const float GapSeconds = 30.0f;
        public const int MaxLogs = 12;

        /// <summary>
        /// The last log starts far in the past, so the first slow window can be logged at once.
        /// </summary>
        float _start = -1f, _sum, _lastLog = -1000f;
        int _n, _logs;

        /// <summary>True on the single call that closes a window which should be
        /// reported, with its average in ms. Feed it the raw Time.unscaledDeltaTime;
        /// <paramref name="now"/> is Time.realtimeSinceStartup.</summary>
        public bool Add(float frameSeconds, float now, out float avgMs)
        {
            avgMs = 0f;
            // Frames that are NaN, zero or negative, or longer than a second, are dropped and
            // never counted.
            if (float.IsNaN(frameSeconds) || frameSeconds <= 0f || frameSeconds > 1f)
                return false;
            if (_start < 0f) _start = now;      // a bad first frame must not anchor a window that never closes
            _sum += frameSeconds;
            _n++;
            // A window closes on the first frame at or past three seconds; its average covers
            // every frame fed in that time.
            if (now - _start < WindowSeconds) return false;
            avgMs = _n > 0 ? _sum / _n * 1000f : 0f;
            // The window resets even when no line is written, so each report covers only its own
            // three seconds.
            _start = -1f; _sum = 0f; _n = 0;
            // Over 25 ms on average, at most twelve lines per instance, and at least thirty
            // seconds apart.
            if (avgMs < SlowMs || _logs >= MaxLogs || now - _lastLog < GapSeconds) return false;
            _lastLog = now; _logs++;
            return true;
        }
    }
}
