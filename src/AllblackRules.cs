namespace MutagenicWilds;

/// <summary>Spirit and the supers' power, as the pure half. <c>Resolve</c> says how
/// strong a blow is against one would-be victim: players take it unchanged, beasts
/// only when weak, and then multiplied by the weakness multiplier. <c>FromDonor</c>
/// says how much spirit one death gives: all of it when there is any, otherwise half
/// the other total.</summary>
public static class AllblackRules
{
    public static float Resolve(float amount, bool victimIsPlayer, bool victimIsWeak, float weaknessMultiplier)
    {
        if (amount <= 0f || victimIsPlayer) return amount;
        if (!victimIsWeak) return 0f;
        return amount * weaknessMultiplier;
    }

    /// <summary>
    /// Spirit at or below 0.01 counts as none, so a rounding residue does not block the fallback to
    /// half the other total.
    /// </summary>
    public static float FromDonor(float spirit, float otherTotal) => spirit > 0.01f ? spirit : otherTotal * 0.5f;
}
