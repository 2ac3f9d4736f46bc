/*
 * Picks, for a Moronic mob, the nearest living non-player creature of its own faction and keeps
 * its AI aimed at it. Pick stores the choice in the shared TargetBook and reuses it while it stays
 * valid. Tick reads that booking and overwrites any other target the MonsterAI holds, so Tick
 * relies on Pick having booked something. Forget drops a mob's booking.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace MutagenicWilds
{
    // A Moronic mob turns on the nearest creature of its own faction.
    public static class MoronicEffect
    {
        public const float BlowDamage = 1f;
        public static readonly TargetBook Targets = new TargetBook();

        public static void Forget(MobEntry e)
        {
            Targets.Forget(e.c);
        }

        private static bool Valid(Character t) => t != null && !Vital.Dead(t) && !t.IsPlayer();

        // Keeps the booked target while it is valid; otherwise searches at most once a second.
        public static Character Pick(MobEntry e)
        {
            Character booked = Targets.Get(e.c);
            if (Valid(booked)) return booked;
            Targets.Forget(e.c);
            // Searches are throttled per mob: once a target is lost or none was found, the next
            // search waits until one second after the last one.
            if (Time.time < e.nextMoronicSearch) return null;
            e.nextMoronicSearch = Time.time + 1f;

            MutationConfig cfg = Plugin.Cfg;
            float radius = cfg.EffectFloat("moronic", "searchRadius", 40f);
            bool excludeTamed = cfg.EffectFloat("moronic", "excludeTamed", 1f) > 0.5f;
            // Only creatures strictly closer than the radius count. With radius 40 the bar starts
            // at 1600, and each nearer candidate lowers it; on a tie, the creature found first is
            // kept.
            float best = radius * radius;
            Character pick = null;
            List<Character> all = Character.GetAllCharacters();
            Vector3 pos = e.c.transform.position;
            Character.Faction faction = e.c.GetFaction();
            for (int i = 0; i < all.Count; i++)
            {
                Character other = all[i];
                if (other == null || other == e.c || other.IsPlayer() || Vital.Dead(other)) continue;
                if (MannequinEffect.Ignored(other)) continue;
                if (excludeTamed && other.IsTamed()) continue;
                if (other.GetFaction() != faction) continue;
                // Mutated creatures marked as companions are never picked.
                if (MobRegistry.TryGet(other, out MobEntry entry) && entry.IsCompanion) continue;
                float d = (other.transform.position - pos).sqrMagnitude;
                if (d < best)
                {
                    best = d;
                    pick = other;
                }
            }
            if (pick == null) return null;
            Targets.Set(e.c, pick);
            return pick;
        }

        // Any target other than the booked one is replaced by it.
        public static void Tick(MobEntry e)
        {
            MonsterAI ai = e.ai as MonsterAI;
            if (ai == null) return;
            Character booked = Targets.Get(e.c);
            Character current = AiAccess.Target(ai);
            // When nothing is booked, an existing target is replaced by null, which clears it. A
            // mob with no target is left as it is.
            if (current != null && current != booked)
                AiAccess.SetTarget(ai, booked);
            AiAccess.ClearStatic(ai);
        }
    }
}
