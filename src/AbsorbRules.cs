using System;
using BepInEx.Configuration;

namespace MutagenicWilds;

public static class AbsorbRules
{
    /// <summary>
    /// Gain is the victim's stat times the ratio, negatives read as zero. It is capped at capOfOwn
    /// times the absorber's own base only when both are positive. Stat 40, ratio 0.5, base 10, cap
    /// 1.5 gives 15, not 20.
    /// </summary>
    public static float Gain(float victimStat, float ratio, float ownBase, float capOfOwn)
    {
        float gain = Math.Max(0f, victimStat) * Math.Max(0f, ratio);
        if (capOfOwn > 0f && ownBase > 0f) gain = Math.Min(gain, ownBase * capOfOwn);
        return gain;
    }

    public static bool Digesting(double now, double lastMeal, float digestSeconds)
    {
        // A missing meal time (zero or less) or no digest period means not digesting. NaN now is
        // refused here, because a NaN comparison would otherwise answer false anyway.
        if (double.IsNaN(now) || lastMeal <= 0 || digestSeconds <= 0) return false;
        double since = now - lastMeal;
        // A meal stamped in the future (since below zero) does not count as digesting.
        return since >= 0 && since < digestSeconds;
    }

    /// <summary>
    /// Only a player at full health counts, within 0.01 of max and above 1 point.
    /// </summary>
    public static bool SparesFullHealth(bool victimIsPlayer, float health, float maxHealth, bool ruleOn)
        => ruleOn && victimIsPlayer && health > 1f && health >= maxHealth - 0.01f;

    // The joke killing blow on a spared player: enough on top of the blow
    // to reach the share of their health, and no more. A share of one or
    // more, or of zero or less, adds nothing.
    public static float GlassCannonTopUp(float maxHealth, float share, float weaponDamage)
    {
        if (share >= 1f || share <= 0f) return 0f;
        return Math.Max(0f, maxHealth * share - Math.Max(0f, weaponDamage));
    }

    // The share in force here, from the biome's key. A value outside
    // (0, 1) leaves the full blow in place.
    public static float GlassCannonShare(MutationConfig cfg, string biome)
    {
        float share = cfg.EffectFloat("glass_cannon", "blow" + biome, 1f);
        return share <= 0f || share >= 1f ? 1f : share;
    }

    // The bite of a rabid strike: the tunable share of the victim's own
    // maximum health, between the floor and the ceiling.
    public static float RabidBite(float maxHealth, float share, float min, float max)
    {
        // Share 0.1 of 300 health bites 30. A ceiling of 20 cuts it to 20. The floor applies last,
        // so it wins over the ceiling when the two cross.
        float bite = Math.Max(0f, maxHealth) * Math.Max(0f, share);
        if (max > 0f) bite = Math.Min(bite, max);
        return Math.Max(bite, Math.Max(0f, min));
    }
}
