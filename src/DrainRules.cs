namespace MutagenicWilds
{
    public static class DrainRules
    {
        public const float Window = 1.5f;

        /// <summary>The group window for a damage-over-time tick: three quarters of the tick,
        /// clamped between 0.3 s and Window, so successive ticks link into one group. Without a
        /// tick the default Window applies.</summary>
        public static float WindowFor(float tickSeconds)
        {
            // Zero, negative and NaN ticks all take the default window, since the test is written
            // as not-greater-than.
            if (!(tickSeconds > 0f)) return Window;
            var w = tickSeconds * 0.75f;
            // A 2 s tick gives 1.5 (the cap), a 1 s tick gives 0.75, a 0.2 s tick is raised to
            // 0.3.
            return w > Window ? Window : (w < 0.3f ? 0.3f : w);
        }

        public struct Group
        {
            public float start;
            public float max;
            public bool open;
        }

        /// <summary>Collapse a burst of drains within one window into a single readout; return how
        /// much of this drain is NEW — the part not already accounted for by the window's running
        /// max.</summary>
        public static float Add(ref Group g, float now, float drained, float window = Window)
        {
            if (!(drained > 0f)) return 0f;
            // A new group starts when none is open, the window has run out, or the clock went
            // backwards.
            if (!g.open || now - g.start > window || now < g.start) { g.open = true; g.start = now; g.max = 0f; }
            // A drain no larger than the running max adds nothing: drains of 5 then 8 within one
            // window return 5 then 3.
            if (drained <= g.max) return 0f;
            var delta = drained - g.max;
            g.max = drained;
            return delta;
        }
    }
}
