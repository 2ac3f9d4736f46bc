using System;

namespace MutagenicWilds
{
    /// <summary>Pure decision rules for Rabid.</summary>
    public static class RabidRules
    {
        /// <summary>May Rabid's swing actually connect? The reach is widened by
        /// <paramref name="grace"/>, and the height gap may exceed the range by
        /// <paramref name="maxHeightGap"/>.</summary>
        public static bool BiteLands(float distance, float heightGap, float range,
            float grace = 1.3f, float maxHeightGap = 1.5f)
        {
            if (float.IsNaN(distance) || float.IsNaN(heightGap) || float.IsNaN(range) || range <= 0f) return false;
            // A grace below 1 is raised to 1, so the reach is never shorter than the range. Range
            // 2 gives a reach of 2.6 and an allowed height gap of 3.5.
            return distance <= range * Math.Max(1f, grace)
                && Math.Abs(heightGap) <= range + maxHeightGap;
        }

        /// <summary>A rabid creature whose chase ran past this much unseen time gives
        /// the fight up. A relentless one never does, nor does anything when the
        /// limit is 0 or less.</summary>
        public static bool LosesInterest(float unseenSeconds, float loseAfter, bool relentless)
        {
            // A NaN time counts as still in touch, so it never ends the chase.
            if (relentless || loseAfter <= 0f || float.IsNaN(unseenSeconds)) return false;
            return unseenSeconds >= loseAfter;
        }
    }

    /// <summary>
    /// How long Rabid can chase before it must rest. Running time counts against a
    /// charge that recovers at half rate while not running; once it is spent the
    /// creature is winded for the rest time.
    /// </summary>
    public sealed class ChaseStamina
    {
        double _ranFor, _last, _windedUntil;
        bool _has;
        public void Reset() { _ranFor = 0; _windedUntil = 0; _has = false; }

        public bool CanRun(double now, bool wantsRun, float charge, float rest)
        {
            if (double.IsNaN(now)) return true;
            // A charge of zero or less turns stamina off and clears progress, but leaves any
            // current winded time in place.
            if (charge <= 0f) { _ranFor = 0; _has = false; return true; }
            double dt = _has ? now - _last : 0d;
            // A stopped clock (a save, a loading screen) is not elapsed running,
            // a long gap recovers and resets like a fresh chase.
            if (dt < 0d || dt > 1.0) dt = wantsRun ? 0d : dt;
            _last = now; _has = true;
            // The clock is updated before the winded check, so the time spent winded is not
            // counted later.
            if (now < _windedUntil) return false;
            if (!wantsRun)
            {
                // Rest recovers at half speed: 0.4 s at rest removes 0.2 s of running.
                _ranFor = dt >= 1.0 ? 0 : Math.Max(0d, _ranFor - dt * 0.5);
                return true;
            }
            // Cap the counted slice, so a stall cannot bank several charges of running.
            _ranFor += Math.Max(0d, Math.Min(dt, 0.25));
            if (_ranFor >= charge)
            {
                // Rest is floored at zero; with no rest, running is allowed again right away,
                // starting from an empty count.
                _windedUntil = now + Math.Max(0f, rest);
                _ranFor = 0;
                return rest <= 0f;
            }
            return true;
        }
    }
}
