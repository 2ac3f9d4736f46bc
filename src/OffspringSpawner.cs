using System;
using System.Collections.Generic;
using UnityEngine;

namespace MutagenicWilds
{
    // One offspring creature, the instant its gestation ends.
    //
    // Rolled as a fresh set of mutations. A friendly child of a mother kept by a player
    // follows that player and carries the host's name.
    public static class OffspringSpawner
    {
        /// <summary>
        /// The normal gestation, as used when Frenzy is not active.
        /// </summary>
        public static long GestationTicks() => GestationTicks(false);

        // Frenzy carries a fast gestation of its own. A clock that was already running on a
        // normal stack is pulled in to match if Frenzy makes it sooner — it never stretches
        // one out, so being hit once more while frenzied is never a setback.
        public static long GestationTicks(bool frenzy) => TimeSpan.FromSeconds(
            frenzy ? SE_Frenzy.Gestation : Plugin.Cfg.EffectFloat("impregnator", "gestationSec", 50f)).Ticks;

        /// <summary>
        /// A missing dictionary or key counts as a multiplier of 1.
        /// </summary>
        static float Mul(Dictionary<string, float> d, string key)
        {
            return d != null && d.TryGetValue(key, out float v) ? v : 1f;
        }

        /// <summary>
        /// Caches misses too: an adult with no young form is stored as null, so the prefab scan
        /// runs at most once per adult name.
        /// </summary>
        static readonly Dictionary<string, GameObject> _calves = new Dictionary<string, GameObject>();

        // The young form of this adult, if the game has one: the creature prefab whose
        // Growup m_grownPrefab is the adult.
        public static GameObject CalfOf(string adultPrefab)
        {
            if (_calves.TryGetValue(adultPrefab, out GameObject calf)) return calf;
            calf = null;
            // Needs ZNetScene.instance to be set; there is no null check here.
            foreach (GameObject go in ZNetScene.instance.m_prefabs)
            {
                if (go == null) continue;
                Growup g = go.GetComponent<Growup>();
                if (g == null || g.m_grownPrefab == null) continue;
                // Only a prefab that is itself a creature counts, so a Growup on something else is
                // not taken as a calf.
                if (g.m_grownPrefab.name == adultPrefab && go.GetComponent<Character>() != null)
                { calf = go; break; }
            }
            _calves[adultPrefab] = calf;
            return calf;
        }

        public static void Spawn(Vector3 pos, PregnancyEntry e, ZDO mother)
        {
            MutationConfig cfg = Plugin.Cfg;
            // Called with no scene, the birth is dropped and the stack is still consumed by the
            // caller.
            if (ZNetScene.instance == null) return;
            GameObject prefab = ZNetScene.instance.GetPrefab(e.prefab);
            if (prefab == null)
            {
                Plugin.Log.LogWarning("Offspring prefab not found: " + e.prefab);
                return;
            }
            string biome = Heightmap.FindBiome(pos).ToString();
            // A fresh roll, not the parent's seed.
            System.Random rng = new System.Random(MutationRoller.MixSeed(Guid.NewGuid().GetHashCode()));

            Character parent = prefab.GetComponent<Character>();
            if (parent == null)
            {
                Plugin.Log.LogWarning("Offspring prefab is not a creature: " + e.prefab);
                return;
            }
            // The child's mutations are rolled from the parent's, plus a companion bonus
            // when the mother has a host player.
            MobTraits traits = MobClassifier.Classify(parent);
            List<string> ids = MutationRoller.RollOffspring(cfg, traits, e.ids, biome, rng);
            long owner = CompanionEffect.HostPlayerId(mother);
            // The bonus is rolled only when owner is not zero, so a wild mother's child gets no
            // companion bonus.
            MutationRoller.AddCompanionBonus(cfg, traits, ids, rng, owner != 0);
            // No owner: a friendly child drops rabid.
            if (owner == 0 && ids.Contains("friendly")) ids.Remove("rabid");

            // Only a friendly child of a hosted mother gets an owner; that owner also decides
            // whether a vanilla calf is used.
            long ownerForChildren = owner != 0 && ids.Contains("friendly") ? owner : 0;
            GameObject calf = CompanionRules.VanillaCalf(
                cfg.offspring.useVanillaCalves, ids.Contains("friendly"), ids.Contains("mannequin"), ownerForChildren)
                ? CalfOf(e.prefab) : null;
            GameObject spawn = calf ?? prefab;

            // Land beside the mother.
            float a = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
            // Offset 1.5 m in a random direction and 0.3 m up, so the child does not spawn inside
            // the mother.
            pos += new Vector3(Mathf.Cos(a) * 1.5f, 0.3f, Mathf.Sin(a) * 1.5f);
            GameObject go = UnityEngine.Object.Instantiate(spawn, pos,
                Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
            ZNetView nv = go.GetComponent<ZNetView>();
            Character child = go.GetComponent<Character>();
            // A prefab without a valid network view or Character cannot hold mutations, so the
            // instance is destroyed.
            if (nv == null || !nv.IsValid() || child == null) { UnityEngine.Object.Destroy(go); return; }

            ZDO z = nv.GetZDO();
            MutationStore.Assign(z, ids, StatMods.FromIds(cfg, ids));
            if (mother != null)
                ElementalEffect.Inherit(z, ids, ElementalEffect.Of(mother));
            if (calf == null) StatMods.StartGrowing(z); // a calf grows up through Growup instead
            if (owner != 0 && ids.Contains("friendly"))
            {
                CompanionEffect.SetOwner(z, owner, CompanionEffect.HostPlayerName(mother));
                // The level is copied only for owned friendly children; wild children keep the
                // prefab's level.
                if (e.level > 1) child.SetLevel(e.level); // the parent's level
            }
        }

        // A child bred at home — two parents, or a companion of the host's with
        // one. Same fusion as a wild birth, but with nothing of a wild parent's to carry.
        public static void SpawnBred(Vector3 pos, string prefabName, IList<string> ids,
            bool elder, long ownerId, string ownerName, int level = 1, bool motherKid = false, string element = "")
        {
            MutationConfig cfg = Plugin.Cfg;
            if (ZNetScene.instance == null) return;
            GameObject proto = ZNetScene.instance.GetPrefab(prefabName);
            if (proto == null)
            {
                Plugin.Log.LogWarning("Offspring prefab not found: " + prefabName);
                return;
            }
            // Same calf rule as Spawn, but the caller supplies the owner directly.
            GameObject calf = CompanionRules.VanillaCalf(
                cfg.offspring.useVanillaCalves, ids.Contains("friendly"), ids.Contains("mannequin"), ownerId)
                ? CalfOf(prefabName) : null;
            GameObject spawn = calf ?? proto;
            float a = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
            pos += new Vector3(Mathf.Cos(a) * 1.5f, 0.3f, Mathf.Sin(a) * 1.5f);
            GameObject go = UnityEngine.Object.Instantiate(spawn, pos,
                Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
            ZNetView nv = go.GetComponent<ZNetView>();
            Character child = go.GetComponent<Character>();
            if (nv == null || !nv.IsValid() || child == null) { UnityEngine.Object.Destroy(go); return; }

            // Friendly children inherit the level before the mutations are assigned.
            if (level > 1 && ownerId != 0 && ids.Contains("friendly")) child.SetLevel(level);

            ZDO z = nv.GetZDO();
            MutationStore.Assign(z, ids, StatMods.FromIds(cfg, ids), elder);
            ElementalEffect.Inherit(z, ids, element);
            if (calf == null) StatMods.StartGrowing(z);
            if (ownerId != 0 && ids.Contains("friendly"))
                CompanionEffect.SetOwner(z, ownerId, ownerName);
            // Also told whether Growup or StatMods handles the growing, as calf == null.
            if (motherKid)
                AgeGroups.MarkKid(z, prefabName, calf == null);
        }
    }
}
