/*
 * A Flags enum, so several mutations combine into one int by bitwise OR and are tested with masks;
 * each named value is a single distinct bit from 0 to 26.
 */
using System;

namespace MutagenicWilds
{
    [Flags]
    public enum Mut
    {
        None = 0,
        Giant = 1 << 0,
        GlassCannon = 1 << 1,
        /// <summary>
        /// Bit 2 (value 4) is skipped, and no member uses it.
        /// </summary>
        Relentless = 1 << 3,
        Moronic = 1 << 4,
        Vampiric = 1 << 5,
        Undying = 1 << 6,
        Mannequin = 1 << 7,
        Impregnator = 1 << 8,
        Rabid = 1 << 9,
        AllConsuming = 1 << 10,
        Friendly = 1 << 11,
        Tiny = 1 << 12,
        Warden = 1 << 13,
        Immortal = 1 << 14,
        Mother = 1 << 15,
        Mimic = 1 << 16,
        Drenching = 1 << 17,
        Volatile = 1 << 18,
        Elemental = 1 << 19,
        Radiating = 1 << 20,
        Small = 1 << 21,
        Large = 1 << 22,
        Alpha = 1 << 23,
        Golden = 1 << 24,
        Shedding = 1 << 25,
        /// <summary>
        /// The highest bit, 1 &lt;&lt; 26 = 67108864, still fits within a signed int.
        /// </summary>
        Loyal = 1 << 26
    }
}
