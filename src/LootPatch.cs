using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace MutagenicWilds
{
    // Scales a tracked creature's loot via a postfix on CharacterDrop.GenerateDropList.
    [HarmonyPatch(typeof(CharacterDrop), "GenerateDropList")]
    static class LootPatch
    {
        // Drops that should not be scaled, they hold their base amount while the rolls around them grow.
        private static readonly HashSet<GameObject> _fixed = new HashSet<GameObject>();
        /// <summary>
        /// Null when the game's drop type lacks the field; such drops are then treated as not
        /// setting it.
        /// </summary>
        private static readonly AccessTools.FieldRef<CharacterDrop.Drop, bool> NotAmount = NotAmountRef();

        static AccessTools.FieldRef<CharacterDrop.Drop, bool> NotAmountRef()
        {
            try
            {
                return AccessTools.Field(typeof(CharacterDrop.Drop), "m_levelMultiplierNotAmount") != null
                    ? AccessTools.FieldRefAccess<CharacterDrop.Drop, bool>("m_levelMultiplierNotAmount")
                    : null;
            }
            catch (System.Exception) { return null; }
        }

        static bool ScalesAmount(CharacterDrop.Drop d)
        {
            return LootRules.ScalesAmount(d.m_levelMultiplier, d.m_onePerPlayer,
                NotAmount != null && NotAmount(d));
        }

        /// <summary>
        /// The returned set is a shared static, cleared on every call and valid only until the next
        /// call.
        /// </summary>
        static HashSet<GameObject> FixedDrops(CharacterDrop cd)
        {
            _fixed.Clear();
            try
            {
                if (cd == null || cd.m_drops == null) return _fixed;
                for (int i = 0; i < cd.m_drops.Count; i++)
                {
                    var d = cd.m_drops[i];
                    if (d != null && d.m_prefab != null && !ScalesAmount(d)) _fixed.Add(d.m_prefab);
                }
                // The second pass removes any prefab that also has a scaling entry, so a prefab
                // listed both ways is scaled.
                for (int i = 0; i < cd.m_drops.Count; i++)
                {
                    var d = cd.m_drops[i];
                    if (d != null && d.m_prefab != null && ScalesAmount(d)) _fixed.Remove(d.m_prefab);
                }
            }
            catch (System.Exception ex) { Safe.Err("Loot fixed drops", ex); _fixed.Clear(); }
            return _fixed;
        }

        /// <summary>
        /// Runs before that mod's postfix, so it sees the already scaled list.
        /// </summary>
        [HarmonyBefore(new[] { "randyknapp.mods.epicloot" })]
        static void Postfix(CharacterDrop __instance,
            ref List<KeyValuePair<GameObject, int>> __result)
        {
            if (__result == null) return;
            var nv = __instance.GetComponent<ZNetView>();
            if (nv == null || !nv.IsValid()) return;
            var z = nv.GetZDO();

            // An oozing body gives nothing.
            if (UndyingEffect.IsOozer(z)) { __result.Clear(); return; }

            // A young creature's drops are also scaled by the young multiplier.
            bool young = YoungByMod(z);
            // Creatures with no mutations and not young keep the game's drops.
            if (MutationStore.Count(z) == 0 && !young) return;

            Scale(__instance, z, __result, young);

            // An untamed elder adds its drop, unless it is harmless and harmless elders are not set to drop it.
            if (MutationStore.IsElder(z) && !IsTamedOrLoyal(__instance, z) &&
                (Plugin.Cfg.allblack.harmlessElderDrops ||
                 !MutationStore.Has(z, "friendly") &&
                 !MutationStore.Has(z, "mannequin") &&
                 !MutationStore.Has(z, "moronic")))
                AllblackItems.AddDrop(__result);

            // A golden creature adds its own loot.
            if (MutationStore.Has(z, "golden"))
                GoldenEffect.AddLoot(__result, z, __instance.transform.position);
        }

        // The multiplier that scaling applies, for anything that needs to know it first.
        public static float MultiplierFor(ZDO z)
        {
            // Must follow the same steps as Postfix and Scale, or the reported multiplier differs
            // from the applied one.
            if (UndyingEffect.IsOozer(z)) return 0f;
            bool young = YoungByMod(z);
            if (MutationStore.Count(z) == 0 && !young) return 1f;
            float m = Plugin.Cfg.LootMultiplier(MutationStore.GetIds(z),
                z.GetBool("tamed", false) || CompanionEffect.OwnerId(z) != 0L,
                AllConsumingEffect.MealsEaten(z));
            // The young multiplier is floored at 0, so a negative setting removes all drops rather
            // than going negative.
            return young ? m * Mathf.Max(0f, Plugin.Cfg.loot.youngMultiplier) : m;
        }

        // Tamed, or owned as a companion.
        static bool IsTamedOrLoyal(CharacterDrop cd, ZDO z)
        {
            var ch = cd.GetComponent<Character>();
            return (ch != null && ch.IsTamed())
                || CompanionEffect.OwnerId(z) != 0L;
        }

        // Young by the game's age groups, or still growing.
        static bool YoungByMod(ZDO z)
        {
            return AgeGroups.KidOfPrefab(z) != 0 || AgeGroups.AgeOf(z) == 1 ||
                StatMods.IsGrowing(z);
        }

        // Each extra item is a roll against the decimal part.
        static void Scale(CharacterDrop drop, ZDO z,
            List<KeyValuePair<GameObject, int>> drops, bool young)
        {
            if (drops.Count == 0) return;
            var ids = MutationStore.GetIds(z);
            float m = Plugin.Cfg.LootMultiplier(ids, IsTamedOrLoyal(drop, z),
                AllConsumingEffect.MealsEaten(z));
            if (young) m *= Mathf.Max(0f, Plugin.Cfg.loot.youngMultiplier);

            // A multiplier of about 1 changes nothing, so the random rolls are skipped.
            if (Mathf.Approximately(m, 1f)) return;

            var fixedDrops = Plugin.Cfg.loot.scaleFixedDrops ? null : FixedDrops(drop);

            // Walks backwards so RemoveAt does not shift entries still to visit.
            for (int i = drops.Count - 1; i >= 0; i--)
            {
                var kv = drops[i];
                if (fixedDrops != null && kv.Key != null && fixedDrops.Contains(kv.Key)) continue;
                float exact = kv.Value * m;
                int   whole = Mathf.FloorToInt(exact);
                if (Random.value < (exact - whole)) whole += 1;   // 1.33 -> 1, or 2 one time in three

                // A multiplier below 1 can round a stack to 0; that entry is removed. For example,
                // 1 × 0.4 drops nothing 60% of the time.
                if (whole <= 0) drops.RemoveAt(i);
                else            drops[i] = new KeyValuePair<GameObject, int>(kv.Key, whole);
            }
        }
    }
}
