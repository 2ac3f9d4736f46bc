using UnityEngine;

namespace MutagenicWilds
{
    /// <summary>
    /// Life and death as the mod's effects need to see it, a step ahead of the game: a creature
    /// whose health reached 0 counts as dead before the game's own death check marks it.
    /// </summary>
    public static class Vital
    {
        /// <summary>Null, destroyed, marked dead, or at or below 0 health.</summary>
        public static bool Dead(Character c)
        {
            return c == null || c.IsDead() || c.GetHealth() <= 0f;
        }

        /// <summary>
        /// Whether a lethal blow would not kill c: an Ancient Vampire (Immortal) that is not being
        /// killed by an Allblack blow (marked, or the hit now being handled is one), or an Undying
        /// whose comeback is not used up yet.
        /// </summary>
        public static bool SurvivesLethal(Character c)
        {
            if (c == null) return false;
            if (ImmortalRules.IsImmortal(c))
                return !ImmortalRules.Marked.Contains(c) && !ImmortalRules.CurrentHitIsAllblack;
            ZNetView nv = c.GetComponent<ZNetView>();
            if (nv == null || !nv.IsValid()) return false;
            ZDO z = nv.GetZDO();
            return MutationStore.Has(z, "undying") && z.GetInt(UndyingEffect.KUsed, 0) != 1;
        }
    }
}
