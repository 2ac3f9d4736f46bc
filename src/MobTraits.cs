namespace MutagenicWilds
{
    /// <summary>
    /// Five boolean traits, Passive, Hostile, Melee, Elemental and Armed, all false by default.
    /// </summary>
    public struct MobTraits
    {
        public bool Passive;
        public bool Hostile;
        public bool Melee;
        public bool Elemental;
        public bool Armed;
    }
}
