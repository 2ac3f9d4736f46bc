using BepInEx;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace MutagenicWilds
{
    // Age groups: a large enough pack of one prefab is decided once, and at
    // most one of its members may be rolled a calf (1) or an ancient (2);
    // everyone else stays adult (0). Re-applying a rolled age rolls nothing.
    public static class AgeGroups
    {
        const string KAge = "pm_age";
        const string KGroup = "pm_agegrp";
        const string KKidOf = "pm_kidof";

        public static void MarkKid(ZDO z, string adultPrefab, bool youngLook)
        {
            // The adult prefab is stored as its stable hash, which matches across clients.
            z.Set(KKidOf, adultPrefab.GetStableHashCode());   // mimic/golden look it up
            if (youngLook) z.Set(KAge, AgeRules.Calf);
        }

        // Mimic/Golden copy the ADULT a kid imitates, not the kid
        public static int KidOfPrefab(ZDO z) { return z.GetInt(KKidOf, 0); }

        public static int AgeOf(ZDO z) { return z == null ? 0 : z.GetInt(KAge, 0); }

        // Returns 1 to make this mob the calf, 2 for an ancient, else 0.
        public static int Decide(Character c, ZNetView nv, System.Random rng)
        {
            var age = Plugin.Cfg.ageGroups;
            var z = nv.GetZDO();
            int stored = AgeOf(z);   // re-apply must not reroll
            if (stored != AgeRules.None) return stored;
            // A mob whose group flag is already set never starts a new roll.
            if (!age.enabled || z.GetInt(KGroup, 0) == 1) return 0;
            int prefab = z.GetPrefab();
            // the whole neighbourhood is scanned, so mutual exclusion within it
            // holds regardless of which member the loader hits first.
            float r2 = age.radius * age.radius;
            var pack = new List<Character> { c };
            foreach (var other in Character.GetAllCharacters())
            {
                if (other == null || other == c) continue;
                if ((other.transform.position - c.transform.position).sqrMagnitude > r2) continue;
                if (other.IsPlayer() || other.IsTamed() || other.IsDead() || other.IsBoss()) continue;
                var onv = other.GetComponent<ZNetView>();
                if (onv == null || !onv.IsValid()) continue;
                var oz = onv.GetZDO();
                // Members that are already calves are left out of the pack, so they neither count
                // toward groupSize nor get re-rolled.
                if (oz.GetPrefab() != prefab || AgeOf(oz) == AgeRules.Calf) continue;
                pack.Add(other);
            }
            if (pack.Count < age.groupSize) return 0;

            // a decided pack is final: one member decided adult already
            bool decided = false;
            foreach (var other in pack)
                if (other.GetComponent<ZNetView>().GetZDO().GetInt(KGroup, 0) == 1) { decided = true; break; }

            // Every owned member is flagged before any roll, so later members of this pack return
            // early.
            foreach (var other in pack)   // the group is decided once, wholly
            {
                var onv = other.GetComponent<ZNetView>();
                // Only the owner writes the flag; members owned by another peer stay unflagged
                // here.
                if (onv.IsOwner()) onv.GetZDO().Set(KGroup, 1);
            }
            if (decided) return 0;

            // undead keep no calf
            float calf = c.GetFaction() == Character.Faction.Undead ? 0f : age.calfChance;
            float anc = age.ancientChance;
            var faction = c.GetFaction();
            if (faction == Character.Faction.Undead) anc *= age.undeadAncientMultiplier;
            else if (faction == Character.Faction.Demon && !Utils.GetPrefabName(c.gameObject).StartsWith("Surtling"))
                anc *= age.demonAncientMultiplier;

            // The ancient chance is clamped to 0..1 after the multipliers are applied, e.g. 0.4 ×
            // 3 = 1.2 becomes 1.
            int got = AgeRules.Pick(rng.NextDouble(), calf, Mathf.Clamp01(anc));
            if (got == AgeRules.None) return 0;

            // a random owned, unrolled adult of the pack takes the rolled age
            var eligible = pack.Where(m =>
            {
                var onv = m.GetComponent<ZNetView>();
                return onv.IsOwner() && !MutationStore.IsRolled(onv.GetZDO())
                    && AgeOf(onv.GetZDO()) == AgeRules.None && MobClassifier.Eligible(m);
            }).ToList();
            if (eligible.Count == 0) return 0;
            var chosen = eligible[rng.Next(eligible.Count)];
            // When another member is chosen, its age is stored on its ZDO and the caller gets 0;
            // that member picks up the age when it is applied.
            if (chosen == c) return got;   // the loader hits each member anyway
            chosen.GetComponent<ZNetView>().GetZDO().Set(KAge, got);
            return 0;
        }

        // per-age scale/hp/dmg: a calf starts growing, an ancient is scaled
        // by ancientMultiplier.
        public static StatMult Apply(ZDO z, int age, IList<string> ids, StatMult mult)
        {
            if (age == AgeRules.None) return mult;
            // Instead of staying ancient, the stored age is reset to adult and no stats change.
            if (age == AgeRules.Ancient && (ids.Contains("vampiric") || ids.Contains("immortal")))
            {
                z.Set(KAge, AgeRules.None);   // vampiric and immortal mobs reject ancient
                return mult;
            }
            z.Set(KAge, age);
            if (age == AgeRules.Calf) StatMods.StartGrowing(z);
            else
            {
                float mul = Plugin.Cfg.ageGroups.ancientMultiplier;
                mult.size *= mul; mult.hp *= mul; mult.dmg *= mul;
            }
            return mult;
        }

        public static string Word(ZDO z)
        {
            int a = AgeOf(z);
            // A calf only gets its word while it is still growing; adults and grown calves show
            // the word for their age (possibly empty).
            return a != AgeRules.Calf || StatMods.IsGrowing(z) ? AgeRules.Word(a) : "";
        }
    }
}
