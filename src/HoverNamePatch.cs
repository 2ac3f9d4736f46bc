/*
 * Rewrites the name that Character.GetHoverName returns, building it from the creature's ZDO on
 * every call. Checks run in order and the first match wins: a hidden mimic shows a chest name, an
 * oozer shows its stored name plus a reviving word, and a loyal creature with a given name shows
 * that name. Otherwise a young creature's name is swapped for its adult name, and an age word, a
 * mutation prefix and an eaten-meals suffix are added. Colour tags are added only while
 * NameColor.InHud is above zero. Caches keyed by the eaten string and by prefab are dropped
 * through ClearCaches.
 */
using System;
using System.Collections.Generic;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace MutagenicWilds
{
    // Renders names on demand, so the display is imposed rather than written (a
    // saved character name would inherit everything).
    [HarmonyPatch(typeof(Character), "GetHoverName")]
    internal static class HoverNamePatch
    {
        /// <summary>
        /// Keyed by the raw pm_eaten string; plain names and the HUD's meal count are kept in
        /// separate tables because their suffixes differ.
        /// </summary>
        private static readonly Dictionary<string, string> AtePlain = new Dictionary<string, string>();
        private static readonly Dictionary<string, string> AteHud = new Dictionary<string, string>();
        /// <summary>
        /// Prefab hash to localised adult name; an empty string marks a prefab that has no grown
        /// form.
        /// </summary>
        private static readonly Dictionary<int, string> YoungOf = new Dictionary<int, string>();
        private static bool _warned;

        // Drops all cached name parts.
        public static void ClearCaches()
        {
            AtePlain.Clear();
            AteHud.Clear();
            YoungOf.Clear();
        }

        /// <summary>
        /// Any exception leaves the name as it was, and only the first one is logged.
        /// </summary>
        private static void Postfix(Character __instance, ref string __result)
        {
            try
            {
                Apply(__instance, ref __result);
            }
            catch (Exception e)
            {
                if (!_warned)
                {
                    _warned = true;
                    Plugin.Log.LogWarning("Creature name could not be built: " + e.Message);
                }
            }
        }

        private static string AteSuffix(ZDO z, bool hud)
        {
            string csv = z.GetString("pm_eaten", "");
            // No eaten record means no suffix and no cache entry.
            if (csv.Length == 0) return "";
            var cache = hud ? AteHud : AtePlain;
            string hit;
            if (cache.TryGetValue(csv, out hit)) return hit;
            var meals = AllConsumingEffect.Meals(z);
            string suffix = "";
            if (meals.Count > 0)
            {
                // The HUD shows only the number of meals, while the plain name lists each meal by
                // name.
                if (hud) suffix = " " + Loc.T("hover_ate_count", meals.Count.ToString());
                else
                {
                    var names = new List<string>();
                    for (int i = 0; i < meals.Count; i++) names.Add(meals[i].name);
                    suffix = " " + Loc.T("hover_ate", string.Join(", ", names.ToArray()));
                }
            }
            // Clear before the map of distinct lists grows without bound.
            if (cache.Count > 128) cache.Clear();
            cache[csv] = suffix;
            return suffix;
        }

        public static string AdultNameOfYoung(Character c, ZDO z)
        {
            int prefab = z.GetPrefab();
            string adult;
            if (!YoungOf.TryGetValue(prefab, out adult))
            {
                adult = "";
                var growup = c.GetComponent<Growup>();
                if (growup != null && growup.m_grownPrefab != null)
                {
                    var gc = growup.m_grownPrefab.GetComponent<Character>();
                    if (gc != null && Localization.instance != null)
                        adult = Localization.instance.Localize(gc.m_name);
                }
                // Pre-load the localised name changes later, so cache once we have a table.
                if (adult.Length > 0 || Localization.instance != null) YoungOf[prefab] = adult;
            }
            return adult.Length > 0 ? adult : null;
        }

        private static void Apply(Character __instance, ref string __result)
        {
            var nv = __instance.GetComponent<ZNetView>();
            // Without a valid network view the vanilla name is returned unchanged.
            if (nv == null || !nv.IsValid()) return;
            ZDO z = nv.GetZDO();

            if (MimicEffect.IsHidden(__instance))
            {
                __result = MimicEffect.ChestName();
                return;
            }

            if (UndyingEffect.IsOozer(z))
            {
                // Shows the state in place of the name; coloured only in the HUD.
                __result = z.GetString("pm_oz_name", __result) + " "
                    + Loc.T("hover_reviving");
                if (NameColor.InHud > 0)
                    __result = NameColor.Wrap(__result, MutationConfig.ExodiaCountOfList(UndyingEffect.ParentIds(z)));
                return;
            }

            if (MutationStore.IsLoyal(z))
            {
                string given = CompanionCommand.GivenName(z);
                if (given.Length > 0)
                {
                    __result = NameColor.InHud > 0 ? NameColor.Wrap(given, MutationStore.Counted(z)) : given;
                    return;
                }
            }

            string grown = AdultNameOfYoung(__instance, z);
            if (grown != null)
            {
                string young = Localization.instance != null
                    ? Localization.instance.Localize(__instance.m_name) : __instance.m_name;
                // Only the first ordinal match of the localised young name is replaced; if it
                // isn't found, the name is kept.
                int at = young.Length > 0 ? __result.IndexOf(young, StringComparison.Ordinal) : -1;
                if (at >= 0) __result = __result.Substring(0, at) + grown + __result.Substring(at + young.Length);
            }

            // The bare name's word count sets how many words the mutation prefix may use.
            string bare = grown ?? (Localization.instance != null
                ? Localization.instance.Localize(__instance.m_name) : __instance.m_name);
            string prefix = MutationStore.DisplayPrefix(z,
                MutationNamer.BudgetFor(MutationNamer.Words(bare)));
            string age = AgeGroups.Word(z);
            // A young creature with a grown form but no age word gets the Calf word.
            if (grown != null && age.Length == 0) age = AgeRules.Word(AgeRules.Calf);
            if (prefix.Length == 0)
            {
                // Without a mutation prefix only the age word is added.
                if (age.Length > 0) __result = age + " " + __result;
                return;
            }

            // The age word joins only a prefix of a single word.
            if (age.Length > 0 && MutationNamer.Words(prefix) <= 1) prefix = age + " " + prefix;
            bool hud = NameColor.InHud > 0;
            // Immortal ones show the prefix alone.
            string named = MutationStore.Has(z, "immortal") ? prefix : prefix + " " + __result;
            if (hud)
            {
                // Colour is applied before the meal suffix, so the suffix stays uncoloured.
                named = NameColor.Wrap(named, MutationStore.Counted(z));
            }
            if (MutationStore.Has(z, "all_consuming")) named += AteSuffix(z, hud);
            __result = named;
        }
    }
}
