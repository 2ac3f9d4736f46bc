namespace MutagenicWilds
{
    /// <summary>A found compendium page: its one-time key and the compendium ids it names.</summary>
    public sealed class CompendiumFind
    {
        /// <summary>the one-time key</summary>
        public string unique;

        /// <summary>compendium id(s) the find names</summary>
        public string[] ids;
    }
}
