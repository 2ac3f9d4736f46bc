using System;
using System.Collections.Generic;

namespace MutagenicWilds;

/// <summary>
/// What the whole glow system chooses, with none of Unity in sight so the tests run
/// under plain dotnet test: which animals to tend, which look to play and when, how
/// bright a mother glows before a birth, how long to wait between puffs.
/// </summary>
public static class AmbientRules
{
    // What a pair of eyes plays at: which light and which drift.
    public const int Hearts = 0;
    public const int Mist = 1;
    public const int Drips = 2;
    public const int Wisp = 3;
    public const int Stars = 4;
    public const int Dust = 5;
    public const int Embers = 6;

    public const float IdleRange = 30f;
    public const float IndicatorRange = 40f;
    public const float HeartsRange = 14f;
    public const float TurnSeconds = 6f;
    public const float MotherLead = 5f;

    /// <summary>How close an animal must be for a look to be worth playing: hearts
    /// have a shorter range than every other look.</summary>
    public static float RangeOf(int look) => look == Hearts ? HeartsRange : IdleRange;

    /// <summary>The indices of the candidates worth tending, nearest first, at most most.
    /// Ties go to the earlier index so the answer never depends on a sort's whim.</summary>
    public static List<int> Budget(IList<float> distance, int most, float range)
    {
        var chosen = new List<int>();
        if (distance == null || most <= 0) return chosen;
        for (int i = 0; i < distance.Count; i++)
        {
            if (float.IsNaN(distance[i]) || distance[i] > range) continue;
            chosen.Add(i);
        }
        chosen.Sort((a, b) =>
        {
            int byDistance = distance[a].CompareTo(distance[b]);
            return byDistance != 0 ? byDistance : a.CompareTo(b);
        });
        if (chosen.Count > most) chosen.RemoveRange(most, chosen.Count - most);
        return chosen;
    }

    /// <summary>Which variant to play now, cycling through a group's variants every turn
    /// seconds and offset by the group's seed so neighbours do not blink together.
    /// Deterministic from time, so two clients looking at the same world agree on it.</summary>
    public static int Turn(IList<int> looks, double time, int seed)
    {
        if (looks == null || looks.Count == 0) return -1;
        if (looks.Count == 1) return looks[0];
        // The seed shifts the window index, so two groups with different seeds can show different
        // looks in the same window. Every 6 seconds the index advances by one. Negative time is
        // treated as zero.
        long window = (long)Math.Floor(Math.Max(0d, time) / TurnSeconds) + Math.Abs((long)seed);
        // Window is non-negative, so the modulo stays in range. The exception is a seed of
        // long.MinValue, whose Math.Abs throws.
        return looks[(int)(window % looks.Count)];
    }

    /// <summary>The wait between two takes, for a variant puffing every so often: that
    /// value spread ±40%, so neighbours playing the same one never time it alike. A
    /// non-positive rate is nothing at all there to puff. The roll arrives rather than
    /// being reached for, so the spread is testable.</summary>
    public static float Gap(float every, float roll)
    {
        // Written as !(every > 0) so a NaN rate also yields the "never" answer of float.MaxValue.
        if (!(every > 0f)) return float.MaxValue;
        if (float.IsNaN(roll)) roll = 0.5f;
        // Roll 0 gives 0.6 times every and roll 1 gives 1.4 times. A NaN roll takes the midpoint,
        // exactly every.
        return every * (0.6f + 0.8f * Math.Max(0f, Math.Min(1f, roll)));
    }

    /// <summary>How much of the puff rates an animal gets: its level-of-detail share,
    /// elementals halved so a glade full of crystals still reads as a place rather
    /// than a cloud.</summary>
    public static float RateScale(float lodShare, bool elemental)
        => Math.Max(0f, Math.Min(1f, lodShare)) * (elemental ? 0.5f : 1f);

    /// <summary>The brightness the mother's emitter earns for a birth due in
    /// secondsToBirth: dark until lead seconds are left, then deepening linearly
    /// to full at zero.</summary>
    public static float MotherGlow(float secondsToBirth, float lead)
    {
        if (float.IsNaN(secondsToBirth) || !(lead > 0f)) return 0f;
        if (secondsToBirth > lead) return 0f;
        if (secondsToBirth <= 0f) return 1f;
        // The ramp jumps from 0 to 0.35 as the lead is crossed. With lead 5 and 2.5 seconds left,
        // glow is 0.35 + 0.65 * 0.5 = 0.675.
        return 0.35f + 0.65f * (1f - secondsToBirth / lead);
    }

    /// <summary>The breathing's intensity at a glow.</summary>
    public static float MotherPulse(float glow)
        => 0.8f + 1.8f * Math.Max(0f, Math.Min(1f, glow));

    /// <summary>The glow a volatile's own lantern earns: a faint waking light always, then
    /// the charge built over its wind-up, up to full.</summary>
    public static float VolatileGlow(bool charging, float fraction)
    {
        if (!charging) return 0.2f;
        if (float.IsNaN(fraction)) fraction = 0f;
        return 0.2f + 0.8f * Math.Max(0f, Math.Min(1f, fraction));
    }

    /// <summary>How fast a volatile throws embers: a slow flicker at its waking glow, a
    /// busier cloud at full charge.</summary>
    public static float EmberRate(float glow)
        => 1.2f + 8f * Math.Max(0f, Math.Min(1f, (glow - 0.2f) / 0.8f));

    /// <summary>Seconds until the nearest birth, 1e7 ticks to the second, with "nothing"
    /// answered as float.MaxValue so the lead ramp reads it unchanged.</summary>
    public static float SecondsToBirth(IList<long> dues, long nowTicks)
    {
        if (dues == null || dues.Count == 0) return float.MaxValue;
        long soonest = long.MaxValue;
        for (int i = 0; i < dues.Count; i++) if (dues[i] < soonest) soonest = dues[i];
        // A due already past gives a negative value, which the glow treats as full.
        double seconds = (soonest - nowTicks) / 1e7;
        // Gaps above 1e9 seconds fold into float.MaxValue, the same "nothing" answer as an empty
        // list.
        return seconds > 1e9 ? float.MaxValue : (float)seconds;
    }

    /// <summary>The count a host is on now against the last one it composed for. Only
    /// stepping forward counts as born.</summary>
    public static bool Born(int last, int now) => last >= 0 && now > last;

    /// <summary>Whether an event signal is to be shown: only kinds 0 and 1 count, it must
    /// be within 80 of the player, and at least minGap must have passed since the last.</summary>
    public static bool AcceptEvent(int kind, float distanceToPlayer, double now, double lastAt, float minGap)
    {
        if (kind < 0 || kind > 1) return false;
        if (float.IsNaN(distanceToPlayer) || float.IsInfinity(distanceToPlayer)) return false;
        if (distanceToPlayer > 80f) return false;
        // A NaN now or lastAt fails this comparison, so the event is rejected.
        return now - lastAt >= minGap;
    }
}
