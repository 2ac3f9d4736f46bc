namespace MutagenicWilds
{
    /// <summary>
    /// Whether drops scale their amount with the beast's level.
    ///</summary>
    public static class LootRules
    {
        public static bool ScalesAmount(bool levelMultiplier, bool onePerPlayer,
                                        bool levelMultiplierNotAmount)
        {
            // Either of the other two switches turns amount scaling off.
            return levelMultiplier && !onePerPlayer && !levelMultiplierNotAmount;
        }
    }
}
