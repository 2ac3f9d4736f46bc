using System;

namespace MutagenicWilds
{
    /// <summary>
    /// Sight, flight and heading rules for the Golden variant, a beast the
    /// player hunts down rather than fights.
    /// </summary>
    public static class GoldenRules
    {
        public const int    Probes      = 8;
        public const float  LookAhead   = 6f;    // how far a heading can see, metres
        public const float  MinClear    = 1.4f;  // a heading worse than this is refused
        public const float  EscapeHold  = 2.5f;
        public const float  WetStep     = 1.5f;
        public const float  WetLook     = 4.5f;
        public const float  WadeDepth   = 0.5f;  // water deeper than this at a probe counts as the sea
        public const float  AheadLook   = 2.2f;
        public const float  AheadMin    = 1.3f;

        /// <summary>
        /// Would the beast have seen you? Only within its spot distance, inside
        /// its sight cone, and only if nothing solid is between you when walls
        /// block. <paramref name="dot"/> is the cosine of the angle off the
        /// facing heading. Any NaN reads as not seen.
        /// </summary>
        public static bool Sees(float distance, float dot, bool blocked,
            float spotDistance, float coneDegrees, bool wallsBlock)
        {
            if (float.IsNaN(distance) || float.IsNaN(dot) || float.IsNaN(spotDistance)
                || float.IsNaN(coneDegrees)) return false;
            // The spot distance itself is inclusive.
            if (spotDistance <= 0f || distance > spotDistance) return false;
            // A small epsilon so a dot right on the cone's edge still counts.
            float half = Math.Max(1f, Math.Min(180f, coneDegrees));
            if (dot < (float)Math.Cos(half * Math.PI / 180.0) - 1e-5f) return false;
            return !(wallsBlock && blocked);
        }

        /// <summary>
        /// Within the window after being spotted the beast holds still; after
        /// it, the wander begins. A NaN clock reads as not holding.
        /// </summary>
        public static bool Holding(double now, double spottedAt, float startleSeconds)
        {
            // A non-positive spottedAt means never spotted.
            if (spottedAt <= 0.0 || startleSeconds <= 0f || double.IsNaN(now)) return false;
            double age = now - spottedAt;
            // Up to one second of negative age is tolerated as clock skew between sources.
            return age >= -1.0 && age < startleSeconds;
        }

        /// <summary>
        /// Whether a stationary Golden starts drifting: once it has stood near
        /// for at least <paramref name="afterSeconds"/>.
        /// </summary>
        public static bool ShouldDrift(float nearSeconds, float afterSeconds)
        {
            return afterSeconds > 0f && !float.IsNaN(nearSeconds) && nearSeconds >= afterSeconds;
        }

        /// <summary>
        /// A reporter is only worth a sighting if it is close enough to have
        /// seen the beast.
        /// </summary>
        public static bool AcceptSighting(float reporterDistance, float spotDistance)
        {
            if (float.IsNaN(reporterDistance) || float.IsNaN(spotDistance) || spotDistance <= 0f)
                return false;
            // Example: spot distance 20 accepts reporters up to 20 × 1.5 + 10 = 40 m.
            return reporterDistance <= spotDistance * GoldenRules.WetStep + 10f;
        }

        /// <summary>
        /// The vanish message is shown for a beast that is gone but not dead,
        /// to a player within range.
        /// </summary>
        public static bool ShowVanishMessage(bool enabled, bool wasGone, bool dead,
            float playerDistance, float range)
        {
            return enabled && wasGone && !dead && !float.IsNaN(playerDistance)
                && playerDistance <= range;
        }

        /// <summary>
        /// Display angle of heading k of N, in (-180, 180]: 0 straight ahead.
        /// </summary>
        public static float OffsetDegrees(int k, int n)
        {
            if (n <= 0) return 0f;
            // Example: 8 headings, k 5 gives 225, returned as -135.
            float d = k % n * 360f / n;
            return d > 180f ? d - 360f : d;
        }

        /// <summary>
        /// Picks one of the n headings a probe was taken for. <paramref name="clear"/>
        /// is metres of clear run per heading, NaN where the probe said no.
        /// Headings under the minimum never win; if every heading is refused
        /// the one with the longest clear run is returned.
        /// </summary>
        public static int PickHeading(float[] clear, int previous,
            float look = LookAhead, float minClear = MinClear)
        {
            return PickHeading(clear, previous, false, look, minClear);
        }

        /// <summary>
        /// <paramref name="cornered"/> forbids the heading it came in on and
        /// drops the preference for heading forward; otherwise the previous
        /// heading gets a small bonus so the beast does not flip between ties.
        /// </summary>
        public static int PickHeading(float[] clear, int previous, bool cornered,
            float look = LookAhead, float minClear = MinClear)
        {
            if (clear == null || clear.Length == 0 || look <= 0f) return -1;
            int n = clear.Length;
            int best = -1, longest = 0;
            float bestScore = -1f;
            for (int i = 0; i < n; i++)
            {
                float dist = float.IsNaN(clear[i]) ? 0f : Math.Max(0f, clear[i]);
                // The fallback tracks the heading with the longest clear run, counting refused
                // probes as zero.
                float longestRun = float.IsNaN(clear[longest]) ? 0f : Math.Max(0f, clear[longest]);
                if (dist > longestRun) longest = i;
                if (dist < minClear) continue;        // wall within a body's length: don't start
                // The n > 1 test keeps a single heading selectable even when cornered.
                if (cornered && i == previous && n > 1) continue;   // the dead end's only way out
                float fwd = 0.5f + 0.5f * (float)Math.Cos(OffsetDegrees(i, n) * Math.PI / 180.0);
                float score = cornered
                    ? Math.Min(dist, look) / look
                    : Math.Min(dist, look) / look * (0.35f + 0.65f * fwd);
                if (!cornered && i == previous) score *= 1.15f;
                // A new best must beat the old by more than 1e-4, so the lowest index wins a tie.
                if (score <= bestScore + 1e-4f) continue;
                bestScore = score;
                best = i;
            }
            // Never -1 once there is at least one probe: with no heading passing, the longest run
            // wins even under the minimum.
            return best >= 0 ? best : longest;
        }

        /// <summary>
        /// At a wet boundary, once the hold is over, the beast follows the
        /// shore when the way ahead is wet and the side is dry.
        /// </summary>
        public static bool FollowShore(bool holdOver, bool awayWet, bool sideWet)
        {
            return holdOver && awayWet && !sideWet;
        }

        /// <summary>
        /// How long the beast keeps its heading: the clear run at this speed,
        /// kept between half a second and one and a half; NaN reads as 0.8.
        /// </summary>
        public static float HoldSeconds(float clearMetres, float runSpeed)
        {
            if (float.IsNaN(clearMetres) || float.IsNaN(runSpeed)) return 0.8f;
            // The cap reuses WetStep, 1.5 seconds. Example: 6 m at speed 4 gives 1.05 s.
            return Math.Max(0.5f, Math.Min(WetStep,
                0.7f * Math.Max(0f, clearMetres) / Math.Max(0.5f, runSpeed)));
        }

        /// <summary>
        /// The open run of a heading: the shorter of the obstacle ray and the
        /// dry ground, ignoring whichever could not be measured.
        /// </summary>
        public static float Open(float obstacleClear, float dryClear)
        {
            if (float.IsNaN(obstacleClear)) return float.IsNaN(dryClear) ? 0f : dryClear;
            if (float.IsNaN(dryClear)) return obstacleClear;
            return Math.Min(obstacleClear, dryClear);
        }

        public static bool AboutToHit(float clearAhead, float minClear = AheadMin)
        {
            // An unmeasured distance ahead never reads as about to hit.
            return !float.IsNaN(clearAhead) && clearAhead < minClear;
        }

        /// <summary>
        /// A beast that covered ground slower than <paramref name="minSpeed"/>
        /// over the window is stuck. NaN or no elapsed time never is.
        /// </summary>
        public static bool Stuck(float movedMetres, float seconds, float minSpeed)
        {
            if (float.IsNaN(movedMetres) || float.IsNaN(seconds) || seconds <= 0f) return false;
            return movedMetres / seconds < minSpeed;
        }
    }

    /// <summary>
    /// Watches whether a beast has stayed within <see cref="Radius"/> metres
    /// of one spot for <see cref="Seconds"/>.
    /// </summary>
    public sealed class EscapeWatch
    {
        public const float Seconds = 3f;
        public const float Radius = 2.5f;

        private double _t;
        private float _x, _z;
        private bool _has;

        public void Reset() { _has = false; }

        /// <summary>True once the beast has stayed within <see cref="Radius"/>
        /// metres of where the watch began for the window. Moving farther
        /// restarts the watch at the new spot; a true result clears it. NaN or
        /// time running backwards resets it.</summary>
        public bool Step(double now, float x, float z)
        {
            if (float.IsNaN(x) || float.IsNaN(z) || double.IsNaN(now)) { Reset(); return false; }
            if (!_has) { _has = true; _t = now; _x = x; _z = z; return false; }
            // A timestamp earlier than the start resets the watch rather than shortening the wait.
            if (now < _t) { Reset(); return false; }
            float dx = x - _x, dz = z - _z;
            // Leaving the radius re-anchors at the new spot, so only staying near one spot counts.
            if (dx * dx + dz * dz > Radius * Radius) { _t = now; _x = x; _z = z; return false; }
            if (now - _t < Seconds) return false;
            Reset();
            return true;
        }
    }

    /// <summary>
    /// The own-state twin of <see cref="GoldenRules.Stuck"/>: counts
    /// consecutive slow intervals and reports once there are enough of them.
    /// </summary>
    public sealed class FleeWatch
    {
        public const float Window = 0.25f;
        public const float MinSpeed = 1.5f;
        public const int Strikes = 2;

        private double _t;
        private float _x, _z;
        private bool _has;
        private int _slow;

        public void Reset() { _has = false; _slow = 0; }

        /// <summary>True once the beast has covered less than MinSpeed times
        /// each elapsed second, over <see cref="Strikes"/> intervals in a row of
        /// at least Window each. Robust to NaN and to time running backwards:
        /// either resets the watch.</summary>
        public bool Step(double now, float x, float z)
        {
            if (float.IsNaN(x) || float.IsNaN(z) || double.IsNaN(now)) { Reset(); return false; }
            if (!_has) { _has = true; _t = now; _x = x; _z = z; _slow = 0; return false; }
            double el = now - _t;
            if (el < 0) { Reset(); return false; }
            // Intervals shorter than the window are skipped without moving the anchor, so they
            // merge into the next check.
            if (el < Window - 1e-4) return false;
            float dx = x - _x, dz = z - _z;
            float d = (float)Math.Sqrt(dx * dx + dz * dz);
            _t = now; _x = x; _z = z;
            // A fast interval resets the strike count; only consecutive slow ones add up.
            _slow = GoldenRules.Stuck(d, (float)el, MinSpeed)
                ? _slow + 1 : 0;
            if (_slow < Strikes) return false;
            Reset();
            return true;
        }
    }
}
