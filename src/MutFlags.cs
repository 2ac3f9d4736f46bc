using System.Collections.Generic;

namespace MutagenicWilds
{
    /// <summary>
    /// Mutation ids as stored on a creature ("giant", "glass_cannon", ...) to the flag set the
    /// registry and the hooks test. Warden is stored as "diplomat". Ids with no flag of their own
    /// (an element, "elder", ids of a newer or older build) are ignored.
    /// </summary>
    public static class MutFlags
    {
        private static readonly Dictionary<string, Mut> ById = new Dictionary<string, Mut>
        {
            { "giant", Mut.Giant },
            { "glass_cannon", Mut.GlassCannon },
            { "relentless", Mut.Relentless },
            { "moronic", Mut.Moronic },
            { "vampiric", Mut.Vampiric },
            { "undying", Mut.Undying },
            { "mannequin", Mut.Mannequin },
            { "impregnator", Mut.Impregnator },
            { "rabid", Mut.Rabid },
            { "all_consuming", Mut.AllConsuming },
            { "friendly", Mut.Friendly },
            { "tiny", Mut.Tiny },
            { "diplomat", Mut.Warden },
            { "immortal", Mut.Immortal },
            { "mother", Mut.Mother },
            { "mimic", Mut.Mimic },
            { "drenching", Mut.Drenching },
            { "volatile", Mut.Volatile },
            { "elemental", Mut.Elemental },
            { "radiating", Mut.Radiating },
            { "small", Mut.Small },
            { "large", Mut.Large },
            { "alpha", Mut.Alpha },
            { "golden", Mut.Golden },
            { "shedding", Mut.Shedding },
            { "loyal", Mut.Loyal },
        };

        public static Mut FromIds(IEnumerable<string> ids)
        {
            Mut m = Mut.None;
            if (ids == null) return m;
            foreach (string id in ids)
                if (id != null && ById.TryGetValue(id, out Mut f)) m |= f;
            return m;
        }
    }
}
