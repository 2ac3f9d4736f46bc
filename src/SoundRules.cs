using System;
using UnityEngine;

namespace MutagenicWilds;

/// <summary>The warning sounds of the volatiles and the flash mage, and the keeping of
/// their volumes within a band.</summary>
public static class SoundRules
{
    public const float FlashSoundGap = 0.45f;
    public const float WarnSoundGap = 0.12f;
    public const float FlashGain = 0.6f;
    public const float BlastGain = 1.4f;
    public const float TickNear = 4f;
    public const float MaxReach = 45f;

    // A larger creature's blast is audible from further away.
    public static float BlastNear(float scale) => 12f * Loud(scale);

    public static float TickGain(float intensity)
    {
        // Ticks run from 0.6 up to 1.0. NaN counts as the quietest.
        return FlashGain + 0.4f * Math.Max(0f, Math.Min(1f, float.IsNaN(intensity) ? 0f : intensity));
    }

    /// <summary>What a spark lands at for how hard it broke.</summary>
    public static float SparkGain(float intensity)
    {
        return 0.3f + 1.1f * Math.Max(0f, Math.Min(1f, intensity));
    }

    /// <summary>What the charging spark sings at, climbing over its charge period from a
    /// soft windup to a full one.</summary>
    public static float SparkGain(float elapsed, float period)
    {
        // A period under one second is read as one, which keeps the division away from zero.
        period = Math.Max(1f, period);
        float k = Math.Max(0f, Math.Min(1f, elapsed / period));
        return 0.25f + 0.35f * k;
    }

    /// <summary>How far a source carries: its own range capped at MaxReach (MaxReach when it
    /// has none), but never less than a little past near.</summary>
    public static float Reach(float own, float near)
        => Math.Max(own <= 0f || float.IsNaN(own) ? MaxReach : Math.Min(own, MaxReach), near + 1f);

    public static float Loud(float scale)
    {
        if (float.IsNaN(scale) || scale <= 0f) return 1f;
        // Scale 8 gives 8^0.3, about 1.87, capped to 1.25. The floor is 0.6.
        return Math.Max(FlashGain, Math.Min(1.25f, (float)Math.Pow(scale, 0.3)));
    }

    /// <summary>How much louder a burst of simultaneous warnings sounds than one: a single
    /// flash is unchanged, and a neighbourhood answering together swells without approaching
    /// a shout, as each doubling of the crowd adds a little instead of doubling the volume.</summary>
    public static float CrowdGain(int flashes)
    {
        if (flashes <= 1) return 1f;
        // Two flashes give 1.25, four give 1.5, and eight or more reach the 1.8 cap.
        return Math.Min(1.8f, 1f + 0.25f * (float)(Math.Log(flashes) / Math.Log(2)));
    }

    public static float Gain(float volume, float factor)
        => Math.Max(0f, Math.Min(1f, volume * factor));
}
