using System;

namespace MutagenicWilds;

public static class BlastRules
{
    /// <summary>What a blast reaches a creature's own health as.</summary>
    public static float AfterArmour(float damage, float armour)
    {
        if (float.IsNaN(damage) || damage <= 0f) return 0f;
        if (float.IsNaN(armour) || armour <= 0f) return damage;
        // Under half the blow, armour subtracts; from there on it scales the blow down.
        if (armour < damage / 2f) return damage - armour;
        // Damage 10 against armour 10 yields 100 / 40 = 2.5.
        return damage * damage / (4f * armour);
    }

    /// <summary>The blast that strips at most maxHealthShare of a victim's health:
    /// only its armour resists it.</summary>
    public static float ForVictim(float blast, float maxHealth, float armour, float maxHealthShare)
    {
        if (float.IsNaN(blast) || blast <= 0f) return 0f;
        if (maxHealthShare <= 0f || float.IsNaN(maxHealthShare) ||
            float.IsNaN(maxHealth) || maxHealth <= 0f) return blast;
        float target = Math.Min(1f, maxHealthShare) * maxHealth;
        // A blast already under the cap passes untouched.
        if (AfterArmour(blast, armour) <= target) return blast;
        return BeforeArmour(target, armour);
    }

    /// <summary>The inverse: what hits a creature's armour like dealt hits health.
    /// Exhausts both branches of the case above.</summary>
    public static float BeforeArmour(float dealt, float armour)
    {
        if (float.IsNaN(dealt) || dealt <= 0f) return 0f;
        if (float.IsNaN(armour) || armour <= 0f) return dealt;
        // Inverse of the scaled branch: solving d*d/(4a) = dealt gives d = 2*sqrt(a*dealt). At
        // dealt = armour, both branches give 2*armour.
        if (dealt < armour) return 2f * (float)Math.Sqrt(armour * dealt);
        return dealt + armour;
    }
}
