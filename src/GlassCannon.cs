using System.Collections.Generic;
using UnityEngine;

namespace MutagenicWilds
{
    public static class GlassCannonEffect
    {
        /// <summary>
        /// Tool tier that marks a hit as one of the mod's own effect hits. It travels on the
        /// ordinary 16-bit toolTier, which survives a ZPackage round trip.
        /// </summary>
        public const short EffectMarker = 779;

        /// <summary>
        /// True for the mod's own marked hits and for damage over time (burning, freezing,
        /// poison and smoke), none of which should trigger the one-touch kill.
        /// </summary>
        public static bool IsEffectHit(HitData hit)
        {
            if (hit == null) return false;
            // The marker is checked before the hit type, so a marked hit of any type counts as an
            // effect hit.
            if (hit.m_toolTier == EffectMarker) return true;
            switch (hit.m_hitType)
            {
                case HitData.HitType.Burning:
                case HitData.HitType.Freezing:
                case HitData.HitType.Poisoned:
                case HitData.HitType.Smoke:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// The part of a hit beyond its plain m_damage value.
        /// </summary>
        public static float WeaponDamage(HitData.DamageTypes d) => d.GetTotalDamage() - d.m_damage;

        /// <summary>
        /// One touch kills. A player victim instead takes the share configured for the biome
        /// it stands in; a victim at full health may be spared at 1 HP.
        /// </summary>
        public static void Boost(Character victim, HitData hit)
        {
            if (victim.IsDead()) return;
            if (IsEffectHit(hit)) return;
            // Bosses are only one-shot when the configuration allows it.
            if (victim.IsBoss() && Plugin.Cfg.EffectFloat("glass_cannon", "oneShotBosses", 0f) < 0.5f) return;
            float weapon = WeaponDamage(hit.m_damage);
            // Hits carrying next to nothing beyond m_damage do not count as a real weapon touch.
            if (weapon <= 0.01f) return;
            if (victim.IsPlayer())
            {
                // The share is read from the biome the player stands in.
                float share = AbsorbRules.GlassCannonShare(Plugin.Cfg,
                    Heightmap.FindBiome(victim.transform.position).ToString());
                // A share of 1 or more makes a player take the full one-touch kill like any other
                // victim.
                if (share < 1f)
                {
                    hit.m_damage.m_damage += AbsorbRules.GlassCannonTopUp(
                        victim.GetMaxHealth(), share, weapon);
                    // Returns so the top-up replaces the kill amount rather than adding to it.
                    return;
                }
            }
            // More than any pool can hold: three times the maximum health plus a margin.
            float amount = victim.GetMaxHealth() * 3f + 1000f;
            if (AbsorbRules.SparesFullHealth(victim.IsPlayer(), victim.GetHealth(), victim.GetMaxHealth(),
                Plugin.Cfg.EffectFloat("glass_cannon", "spareFullHealth", 1f) > 0.5f))
            {
                // The whole damage set is replaced, so every other damage type on the hit is
                // dropped and only enough to leave 1 HP remains.
                hit.m_damage = new HitData.DamageTypes
                {
                    m_damage = Mathf.Max(0f, victim.GetHealth() - 1f),
                    // Poison put on the hit must not carry past the last point either.
                    m_poison = 0f,
                };
                Spared.Add(victim);
            }
            else
            {
                hit.m_damage.m_damage += amount;
            }
        }

        /// <summary>
        /// Keeps spared victims until they heal above 1.5 HP or die; Ignores drops them then.
        /// </summary>
        static readonly HashSet<Character> Spared = new HashSet<Character>();

        /// <summary>
        /// True when the victim has already taken its one spare touch and is standing at
        /// 1 HP, and the incoming hit is an effect hit that would otherwise finish it.
        /// </summary>
        public static bool Ignores(Character victim, HitData hit)
        {
            if (Spared.Count == 0 || victim == null) return false;
            // Healing past 1.5 HP or dying ends the spare, so a later effect hit lands normally.
            if (victim.IsDead() || victim.GetHealth() > 1.5f)
            {
                Spared.Remove(victim);
                return false;
            }
            return Spared.Contains(victim) && IsEffectHit(hit);
        }
    }

    /// <summary>
    /// A glass-cannon attacker's hits cannot be blocked: Humanoid.BlockAttack reports
    /// them as not blocked.
    /// </summary>
    [HarmonyLib.HarmonyPatch]
    static class GlassCannonBlockPatch
    {
        static System.Reflection.MethodBase TargetMethod() =>
            HarmonyLib.AccessTools.DeclaredMethod(typeof(Humanoid), "BlockAttack");

        // Declining here lets the mod still load where the method does not exist.
        static bool Prepare() => TargetMethod() != null;

        // __args[0] is the HitData, so the attacker can be read without naming the
        // parameter.
        static bool Prefix(object[] __args, ref bool __result)
        {
            // Nothing to check while no mutated creature is registered.
            if (MobRegistry.ByChar.Count == 0 || __args == null || __args.Length < 1) return true;
            var hit = __args[0] as HitData;
            var src = hit != null ? hit.GetAttacker() : null;
            if (src == null || !MobRegistry.TryGet(src, out var own) || !own.Has(Mut.GlassCannon)) return true;
            // Skipping the original with a false result makes the hit count as not blocked.
            __result = false;
            return false;
        }
    }
}
