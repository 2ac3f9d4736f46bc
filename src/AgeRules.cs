namespace MutagenicWilds;

/// <summary>The vigors' age tiers: a roll picks calf, ancient or neither, and each
/// tier has its localized word.</summary>
public static class AgeRules
{
    public const int None = 0;
    public const int Calf = 1;
    public const int Ancient = 2;

    /// <summary>
    /// Calf takes the first calfChance of the roll and ancient the next ancientChance. If the two
    /// chances sum past 1, a roll in [0, 1) never lands on None.
    /// </summary>
    public static int Pick(double roll, float calfChance, float ancientChance)
    {
        if (roll < calfChance) return Calf;
        if (roll < calfChance + ancientChance) return Ancient;
        return None;
    }

    public static string Word(int age) => age switch
    {
        Ancient => Loc.T("age_aged"),
        Calf => Loc.T("age_young"),
        _ => ""
    };
}
