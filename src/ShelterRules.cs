namespace MutagenicWilds
{
    // Where a burning mob looks for a stopping place. Pure decisions only.
    public static class ShelterRules
    {
        public const float RetrySeconds = 10f;
        public const float GiveUpSeconds = 6f;
        public const float MinProgress = 0.7f;
        public const float ExposedSeconds = 2.5f;
        public const float StopShort = 3f;
        public const float MinBurnHit = 1f;

        // Small groups, close at first then spreading.
        static readonly float[] Ring = { 4f, 8f, 13f, 19f, 26f, 34f };

        // How many rings a radius reaches, and how far out ring k is. A radius
        // below the first ring still reaches that one rather than offering nothing.
        public static int Rings(float radius)
        {
            // The 0.01 slack lets a radius of 13 reach the 13 m ring despite float rounding.
            int n = 0;
            for (int i = 0; i < Ring.Length; i++) if (Ring[i] <= radius + 0.01f) n++;
            // At least one ring, so a radius of 0 still searches the 4 m ring.
            return System.Math.Max(1, n);
        }

        public static float RingDistance(int ring)
        {
            // Out-of-range rings clamp to the first or last ring instead of throwing.
            return Ring[System.Math.Max(0, System.Math.Min(Ring.Length - 1, ring))];
        }

        // How many points a ring holds, and point k of a ring: the same points
        // every time for the same start angle.
        public static int PointsIn(int ring)
        {
            // 8 points on the inner ring, 4 more per ring out: ring 5 holds 28.
            return 8 + 4 * System.Math.Max(0, System.Math.Min(Ring.Length - 1, ring));
        }

        public static void Offset(int ring, int k, float startDegrees,
            out float dx, out float dz)
        {
            int n = PointsIn(ring);
            // Points are evenly spaced from the start angle; k equal to n wraps back to point 0.
            double rad = (startDegrees + 360.0 * k / n) * System.Math.PI / 180.0;
            // Sine for x and cosine for z puts 0 degrees on +z.
            dx = (float)System.Math.Sin(rad) * RingDistance(ring);
            dz = (float)System.Math.Cos(rad) * RingDistance(ring);
        }

        // Whether a mob should be looking for shelter at all.
        public static bool Wants(bool enabled, float burnPct, bool daylight, bool exempt)
        {
            return enabled && burnPct > 0.0001f && daylight && !exempt;
        }

        // What a burn is worth this frame: the share of the health that step
        // works out to, carried through as a remainder so a small frame is not
        // worth nothing. Zero for nothing to charge.
        public static float BurnNow(ref float owed, float maxHp, float pctPerSec,
            float seconds)
        {
            // The negated comparisons also reject NaN, which would otherwise poison `owed`.
            if (!(maxHp > 0f) || !(pctPerSec > 0f) || !(seconds > 0f)) return 0f;
            owed += maxHp * pctPerSec * seconds;
            // Under a point of health is carried as the remainder so a small
            // step still adds up.
            if (owed < 1f) return 0f;
            // The whole owed amount is paid at once, including any fraction above 1.
            float hp = owed;
            owed = 0f;
            return hp;
        }

        // Whether a mob has gone long enough without getting any closer to count
        // as stuck.
        public static bool Stuck(float secondsWithoutProgress)
        {
            return secondsWithoutProgress >= GiveUpSeconds;
        }

        // The 3 m cell a position is in, for "did I stand here a little while ago".
        public static long Cell(float x, float z)
        {
            // Floor, not truncation, so -1 and 1 land in different cells rather than both in cell
            // 0.
            long gx = (long)System.Math.Floor(x / 3f);
            long gz = (long)System.Math.Floor(z / 3f);
            // The low 32 bits are masked so a negative z cannot sign-extend over x's half.
            return (gx << 32) ^ (gz & 0xffffffffL);
        }

    }
}
