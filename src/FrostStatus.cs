using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace MutagenicWilds
{
    /// <summary>
    /// A Frost status of this mod's own, copied field for field from the
    /// game's Frost, so its slow and its clearing play as they would for
    /// vanilla frost while the game's own entry is left alone.
    /// </summary>
    public class SE_PmFrost : SE_Frost
    {
        // resistant and immune characters are not slowed
        public override void ModifySpeed(float baseSpeed, ref float speed, Character character, Vector3 dir)
        {
            if (character == null) return;
            var mod = character.GetDamageModifiers().m_frost;
            // Every other modifier, including weak and normal, is slowed.
            if (mod == HitData.DamageModifier.Immune
                || mod == HitData.DamageModifier.SlightlyResistant
                || mod == HitData.DamageModifier.VeryResistant
                || mod == HitData.DamageModifier.Resistant) return;

            // the slow is scaled by the game's multiplier for the modifier,
            // capped so speed keeps the configured floor, and shares out over
            // the effect's time as FrostRules decides.
            float mult = 1f;
            if (m_frostSlowMultipliers != null)
                foreach (var r in m_frostSlowMultipliers)
                    if (r.m_modifier == mod) { mult = r.m_multiplier; break; }
            // A multiplier of zero or less means no slow, and it also keeps the division below
            // away from zero.
            if (mult <= 0f) return;

            float floor = Mathf.Clamp(Plugin.Cfg != null
                ? Plugin.Cfg.EffectFloat("elemental", "slowFloor", 0.7f) : 0.7f, 0.1f, 1f);
            // Example: with a floor of 0.7, a multiplier of 1 gives 0.3, 0.5 gives 0 after the
            // clamp, and 2 gives 0.65; the slow is never more than 0.9.
            float max = Mathf.Clamp(1f - floor / mult, 0f, 0.9f);
            float hold = Plugin.Cfg != null
                ? Plugin.Cfg.EffectFloat("elemental", "slowHoldSeconds", FrostRules.HoldSeconds) : FrostRules.HoldSeconds;
            // A ttl of zero or less is treated as 5 seconds.
            max *= FrostRules.SlowShare(m_time, m_ttl > 0f ? m_ttl : FrostRules.TotalSeconds, hold);

            // Speed never drops below zero.
            speed = speed - baseSpeed * max;
            if (speed < 0f) speed = 0f;
        }

    }

    public static class PmFrost
    {
        public const string Id = "SE_MutagenicWilds_Frost";
        public static readonly int Hash = Id.GetStableHashCode();
        static readonly int GameFrost = "Frost".GetStableHashCode();

        // per-instance state that the copy must not take over from the
        // game's Frost: the hash, the character, the timers, the effect
        // instances and the new-effect latch.
        static readonly HashSet<string> Skip = new HashSet<string>
        {
            "m_nameHash", "m_character", "m_time",
            "m_startEffectInstances", "m_msgTimer", "m_isNew"
        };

        static SE_PmFrost _template;

        public static void Ensure(ObjectDB db)
        {
            // adds the copy to the ObjectDB's status list once. Checked by
            // name too, so an entry of that name already there is not added
            // a second time.
            try
            {
                // An empty list means the ObjectDB is not filled yet; the next call tries again.
                if (db == null || db.m_StatusEffects == null || db.m_StatusEffects.Count == 0) return;
                if (_template != null && db.m_StatusEffects.Contains(_template)) return;
                if (_template == null)
                {
                    var game = db.m_StatusEffects.FirstOrDefault(
                        s => s != null && s.GetType() == typeof(SE_Frost) && s.NameHash() == GameFrost) as SE_Frost;
                    if (game == null)
                    {
                        Plugin.Log.LogWarning("Frost status: the game's Frost was not found to copy");
                        return;
                    }
                    var t = ScriptableObject.CreateInstance<SE_PmFrost>();
                    // StatusEffect's own fields first, then SE_Frost's
                    Copy(game, t, typeof(StatusEffect));
                    Copy(game, t, typeof(SE_Frost));
                    // The name is set so that the check by name below finds this entry.
                    t.name = Id;
                    _template = t;
                }
                if (!db.m_StatusEffects.Any(s => s != null && s.name == Id))
                    db.m_StatusEffects.Add(_template);
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning("Frost status could not be set up: " + e);
            }
        }

        static void Copy(object from, object to, System.Type level)
        {
            foreach (var f in level.GetFields(System.Reflection.BindingFlags.Instance
                | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic
                | System.Reflection.BindingFlags.DeclaredOnly))
            {
                // per-instance state and readonly fields are not copied
                if (Skip.Contains(f.Name) || f.IsInitOnly) continue;
                // Reference values are shared with the game's Frost, not duplicated.
                f.SetValue(to, f.GetValue(from));
            }
        }

        // The game's Frost instances whose damage FrostAddDamagePatch held
        // back. DropGameFrost removes such an effect from a character and
        // forgets them.
        internal static void Note(SE_Frost f) { if (!Skipped.Contains(f)) Skipped.Add(f); }

        public static void DropGameFrost(SEMan se)
        {
            if (se == null || Skipped.Count == 0) return;
            var g = se.GetStatusEffect(GameFrost);
            // The game's Frost is removed only when it is one of the instances that were noted;
            // the list is cleared either way.
            if (g != null && Skipped.Contains(g as SE_Frost)) se.RemoveStatusEffect(g, true);
            Skipped.Clear();
        }

        static readonly List<SE_Frost> Skipped = new List<SE_Frost>();
    }

    /// <summary>
    /// While an elemental frost hit is applied, damage added to the game's own
    /// Frost is held back and noted, so only this mod's copy carries the hit.
    /// </summary>
    [HarmonyPatch(typeof(SE_Frost), nameof(SE_Frost.AddDamage))]
    internal static class FrostAddDamagePatch
    {
        static bool Prefix(SE_Frost __instance)
        {
            try
            {
                // Outside an elemental frost hit, the game's own AddDamage runs as usual.
                if (!ElementalEffect.FrostHit || __instance == null) return true;
                if (__instance is SE_PmFrost || Plugin.Cfg == null) return true;
                PmFrost.Note(__instance);
                // Returning false skips the game's AddDamage for this instance.
                return false;
            }
            catch (System.Exception e) { Safe.Err("Frost add damage", e); return true; }
        }
    }
}
