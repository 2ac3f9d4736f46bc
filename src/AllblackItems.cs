/*
 * Adds six items to the game by cloning vanilla prefabs found in ObjectDB: a blood, a bar and four
 * weapons. Ensure builds every missing clone, adds it and its recipe to ObjectDB, then calls
 * UpdateRegisters through reflection. RegisterPrefabs adds the same objects to ZNetScene and
 * teaches furnaces to smelt the blood into the bar. The static Defs list is shared state: each Def
 * caches its built object and recipe, so later calls reuse them and only re-add what is missing.
 * Weapon damage is moved to plain damage and their tooltips are relabelled, and AddDrop rolls a
 * configured chance to add blood to a drop list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace MutagenicWilds
{
    public static class AllblackItems
    {
        /// <summary>
        /// Prefab names, used by Get to find a Def; an ingredient string may name BarName directly.
        /// </summary>
        public const string BloodName  = "pm_AllblackBlood";
        public const string BarName    = "pm_Allblack";
        public const string ArrowName  = "pm_ArrowAllblack";
        public const string BoltName   = "pm_BoltAllblack";
        public const string SwordName  = "pm_SwordAllblack";
        public const string SpearName  = "pm_SpearAllblack";

        /// <summary>
        /// Display names, set as each clone's shared m_name; IsAllblackWeapon compares against
        /// these, so the damage change and the tooltip patch both depend on them.
        /// </summary>
        public static readonly string BloodTitle  = Loc.Token("item_allblack_blood");
        public static readonly string BarTitle    = Loc.Token("item_allblack");
        public static readonly string ArrowTitle  = Loc.Token("item_allblack_arrow");
        public static readonly string BoltTitle   = Loc.Token("item_allblack_bolt");
        public static readonly string SwordTitle  = Loc.Token("item_allblack_sword");
        public static readonly string SpearTitle  = Loc.Token("item_allblack_spear");

        /// <summary>
        /// Dark tint used for icons and for model material colours.
        /// </summary>
        private static readonly Color Black = new Color(0.16f, 0.16f, 0.20f);

        /// <summary>
        /// A null entry, such as one not yet bound, gives the built-in default string.
        /// </summary>
        private static string Cfg(ConfigEntry<string> e, string fallback)
            => e == null ? fallback : e.Value;

        /// <summary>
        /// Static description of one item plus the prefab and recipe built from it, cached once
        /// made.
        /// </summary>
        private class Def
        {
            public string name, title, description;
            /// <summary>
            /// Tried in order; the first one found in ObjectDB is cloned.
            /// </summary>
            public string[] donors;
            /// <summary>
            /// Units made per craft; blood and bar leave it at 0 and have no ingredients, so they
            /// get no recipe.
            /// </summary>
            public int craftAmount;
            /// <summary>
            /// A function, so the config is read when the recipe is built; format is
            /// comma-separated "Name:amount" pairs.
            /// </summary>
            public Func<string> ingredients;
            public GameObject go;
            public Recipe recipe;
        }

        private static readonly List<Def> Defs = new List<Def>
        {
            new Def
            {
                name = BloodName, title = BloodTitle,
                donors = new[] { "SilverOre" },
                description = Loc.Token("item_allblack_blood_desc"),
            },
            new Def
            {
                name = BarName, title = BarTitle,
                donors = new[] { "Silver" },
                description = Loc.Token("item_allblack_desc"),
            },
            new Def
            {
                name = ArrowName, title = ArrowTitle,
                donors = new[] { "ArrowSilver", "ArrowFrost", "ArrowObsidian" },
                craftAmount = 10,
                ingredients = () => Cfg(Plugin.AllblackArrowIngredients, "Allblack:1,Coins:50,Feathers:6"),
                description = Loc.Token("item_allblack_weapon_desc"),
            },
            new Def
            {
                name = BoltName, title = BoltTitle,
                donors = new[] { "BoltBlackmetal", "BoltCarapace", "BoltIron", "BoltBone" },
                craftAmount = 10,
                ingredients = () => Cfg(Plugin.AllblackBoltIngredients, "Allblack:1,Coins:50,Feathers:6"),
                description = Loc.Token("item_allblack_weapon_desc"),
            },
            new Def
            {
                name = SwordName, title = SwordTitle,
                donors = new[] { "SwordSilver" },
                craftAmount = 1,
                ingredients = () => Cfg(Plugin.AllblackSwordIngredients, "Allblack:20,Coins:300,ElderBark:20"),
                description = Loc.Token("item_allblack_weapon_desc"),
            },
            new Def
            {
                name = SpearName, title = SpearTitle,
                donors = new[] { "SpearWolfFang", "SpearCarapace" },
                craftAmount = 1,
                ingredients = () => Cfg(Plugin.AllblackSpearIngredients, "Allblack:15,Coins:250,ElderBark:15"),
                description = Loc.Token("item_allblack_spear_desc"),
            },
        };

        public static GameObject Blood { get { return Get(BloodName); } }

        /// <summary>
        /// Linear search; null for an unknown name or for an item not yet built.
        /// </summary>
        private static GameObject Get(string name)
        {
            var d = Defs.FirstOrDefault(x => x.name == name);
            return d == null ? null : d.go;
        }

        // The four weapons get damage typed Allblack.
        public static bool IsAllblackWeapon(string sharedName)
        {
            // Matches on display titles rather than prefab names, because the title is what the
            // item's shared data carries.
            return sharedName == ArrowTitle || sharedName == BoltTitle
                || sharedName == SwordTitle || sharedName == SpearTitle;
        }

        public static void Ensure(ObjectDB db)
        {
            // An empty item list means the database is not filled yet; nothing is built, so a
            // later call can try again.
            if (db == null || db.m_items == null || db.m_items.Count == 0) return;
            try
            {
                // All items are built before any recipe is made, so weapon recipes can find the
                // bar whatever the list order.
                foreach (var d in Defs)
                {
                    if (d.go == null) Build(db, d);
                }
                foreach (var d in Defs)
                {
                    if (d.go == null) continue;
                    // Contains keeps repeated calls from adding the same prefab twice.
                    if (!db.m_items.Contains(d.go)) db.m_items.Add(d.go);
                    EnsureRecipe(db, d);
                }
                // Looked up by reflection and skipped when absent, so ObjectDB's own registers
                // take in the added items.
                var m = AccessTools.Method(typeof(ObjectDB), "UpdateRegisters");
                if (m != null) m.Invoke(db, null);
            }
            catch (Exception e)
            {
                // Any exception stops the remaining steps; items already built keep their cached
                // object.
                Plugin.Log.LogWarning("Allblack items could not be set up: " + e);
            }
        }

        // Weighs as much as a bloodbag, 0.5 if that is not found.
        private static float BloodWeight(ObjectDB db)
        {
            try
            {
                // Looked up by prefab name in ObjectDB.
                var bag = PregnancyItems.Find(db, "Bloodbag");
                var di = bag == null ? null : bag.GetComponent<ItemDrop>();
                // A weight of zero or less is ignored and the fallback used.
                if (di != null && di.m_itemData.m_shared.m_weight > 0f)
                    return di.m_itemData.m_shared.m_weight;
            }
            catch (Exception) { }
            return 0.5f;
        }

        /// <summary>
        /// One flag for all Defs, so only the first missing donor is logged.
        /// </summary>
        private static bool _warned;

        private static void Build(ObjectDB db, Def d)
        {
            GameObject donor = null;
            foreach (var n in d.donors)
            {
                // First found wins, e.g. bolts use BoltBlackmetal if present, else BoltCarapace,
                // then BoltIron, then BoltBone.
                donor = PregnancyItems.Find(db, n);
                if (donor != null) break;
            }
            if (donor == null)
            {
                if (!_warned)
                {
                    _warned = true;
                    Plugin.Log.LogWarning("Allblack: the vanilla item to copy for " + Loc.Plain(d.title) +
                        " (" + string.Join("/", d.donors) + ") was not found, so it is not added");
                }
                // d.go stays null, so the next Ensure tries again.
                return;
            }

            var go = PregnancyItems.Clone(donor, d.name);
            var item = go.GetComponent<ItemDrop>();
            // A clone without ItemDrop is destroyed and the item is not added.
            if (item == null) { UnityEngine.Object.Destroy(go); return; }

            item.m_itemData.m_shared.m_name = d.title;
            item.m_itemData.m_shared.m_description = d.description;

            // Dark tinted icon
            var sh = item.m_itemData.m_shared;
            if (sh.m_icons != null && sh.m_icons.Length > 0 && sh.m_icons[0] != null)
            {
                try
                {
                    // A new array is filled and assigned, replacing the clone's icon array rather
                    // than editing its entries; null icons stay null.
                    var tinted = new Sprite[sh.m_icons.Length];
                    for (int i = 0; i < tinted.Length; i++)
                        tinted[i] = sh.m_icons[i] != null ? PregnancyItems.Tinted(sh.m_icons[i], Black, silverEdge: true) : null;
                    sh.m_icons = tinted;
                }
                catch (Exception e)
                {
                    // On failure the copied icons stay in place.
                    Plugin.Log.LogInfo("Allblack icon recolour skipped (" + e.Message + "), the copied icon is used");
                }
            }

            if (IsAllblackWeapon(d.title)) ToAllblackDamage(sh);

            // Only the blood takes the bloodbag weight; the others keep their donor's weight.
            if (d.name == BloodName) sh.m_weight = BloodWeight(db);
            Blacken(go);

            d.go = go;
        }

        // Move a weapon's damage to the Allblack type.
        private static void ToAllblackDamage(ItemDrop.ItemData.SharedData sh)
        {
            try
            {
                // Works on a local copy and writes it back, for base damage here and per-level
                // damage below.
                var dmg = sh.m_damages;
                // Second argument is the total less spirit and plain damage; e.g. total 60, spirit
                // 20, damage 10 calls FromDonor(20, 30), and its result is added to m_damage.
                dmg.m_damage += AllblackRules.FromDonor(dmg.m_spirit,
                    dmg.GetTotalDamage() - dmg.m_spirit - dmg.m_damage);
                dmg.m_spirit = 0f;
                sh.m_damages = dmg;

                // Same conversion for the damage added per upgrade level.
                var perLevel = sh.m_damagesPerLevel;
                perLevel.m_damage += AllblackRules.FromDonor(perLevel.m_spirit,
                    perLevel.GetTotalDamage() - perLevel.m_spirit - perLevel.m_damage);
                perLevel.m_spirit = 0f;
                sh.m_damagesPerLevel = perLevel;
            }
            catch (Exception e)
            {
                // An exception after the base damage is written leaves that change in place with
                // per-level damage untouched.
                Plugin.Log.LogInfo("Allblack damage type skipped (" + e.Message + ")");
            }
        }

        // Darken a model.
        internal static void Blacken(GameObject go, float amount = 0.85f)
        {
            // amount is the Lerp factor toward Black; the default 0.85 moves each colour 85% of
            // the way.
            try
            {
                foreach (var r in go.GetComponentsInChildren<Renderer>(true))
                {
                    var mats = r.sharedMaterials;
                    for (int i = 0; i < mats.Length; i++)
                    {
                        if (mats[i] == null) continue;
                        // A new Material copy is edited, so the donor prefab's shared materials
                        // keep their look.
                        var m = new Material(mats[i]);
                        if (m.HasProperty("_Color"))
                            m.SetColor("_Color", Color.Lerp(m.GetColor("_Color"), Black, amount));
                        // Emission and metal gloss are only replaced above 0.5; e.g. amount 0.3
                        // only moves _Color 30% toward Black.
                        if (amount > 0.5f && m.HasProperty("_EmissionColor"))
                            m.SetColor("_EmissionColor", Color.black);
                        if (amount > 0.5f && m.HasProperty("_MetalGlossColor"))
                            m.SetColor("_MetalGlossColor", Black);
                        mats[i] = m;
                    }
                    // sharedMaterials hands back an array copy, so the edited array has to be
                    // assigned back.
                    r.sharedMaterials = mats;
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogInfo("Allblack model recolour skipped (" + e.Message + ")");
            }
        }

        private static void EnsureRecipe(ObjectDB db, Def d)
        {
            // Blood and bar have no ingredients and return here without a recipe.
            if (db.m_recipes == null || d.ingredients == null) return;

            // The recipe is built once and cached; later calls only re-add it to the list.
            if (d.recipe == null)
            {
                var item = d.go.GetComponent<ItemDrop>();

                // Station and level from the recipe of the item we copied.
                string donorName = null;
                // Repeats Build's donor search in the same order, to learn which donor was cloned.
                foreach (var n in d.donors)
                    if (PregnancyItems.Find(db, n) != null) { donorName = n; break; }
                // A null donorName matches no recipe.
                var donor = db.m_recipes.FirstOrDefault(r => r != null && r.m_item != null
                    && r.m_item.name == donorName);

                // Without a donor recipe and station the item exists but has no recipe.
                if (donor == null || donor.m_craftingStation == null)
                {
                    Plugin.Log.LogWarning("Allblack: no recipe to copy the crafting station from for " +
                        Loc.Plain(d.title) + ", so it can't be crafted");
                    return;
                }

                var reqs = new List<Piece.Requirement>();
                // E.g. "Allblack:1,Coins:50,Feathers:6" gives three requirements: bar x1, Coins
                // x50, Feathers x6.
                foreach (var pair in d.ingredients().Split(','))
                {
                    var bits = pair.Split(':');
                    var name = bits[0].Trim();
                    if (name.Length == 0) continue;
                    int amt;
                    // A missing, non-numeric, zero or negative amount becomes 1; e.g. "Coins" or
                    // "Coins:-3" both give 1.
                    if (bits.Length < 2 || !int.TryParse(bits[1].Trim(), out amt) || amt <= 0) amt = 1;

                    // "Allblack" is the finished bar.
                    var src = (name == BarName || name == "Allblack")
                        ? Get(BarName) : PregnancyItems.Find(db, name);
                    // The bar resolves to null if it was not built, and is then skipped like an
                    // unknown name.
                    var res = src != null ? src.GetComponent<ItemDrop>() : null;
                    if (res == null)
                    {
                        Plugin.Log.LogWarning(Loc.Plain(d.title) + ": ingredient '" + name +
                            "' is not an item in this game, skipped");
                        // An unknown name is dropped and the remaining ingredients are kept.
                        continue;
                    }
                    reqs.Add(new Piece.Requirement { m_resItem = res, m_amount = amt, m_recover = true });
                }

                // With every ingredient rejected no recipe is made, and it is tried again on the
                // next Ensure.
                if (reqs.Count == 0)
                {
                    Plugin.Log.LogWarning(Loc.Plain(d.title) + ": no valid ingredients, so it can't be crafted");
                    return;
                }

                var recipe = ScriptableObject.CreateInstance<Recipe>();
                recipe.name = "Recipe_" + d.name;
                recipe.m_item = item;
                // E.g. 10 arrows or bolts per craft, 1 sword or spear.
                recipe.m_amount = d.craftAmount;
                recipe.m_enabled = true;
                // Station and minimum level are copied from the donor's recipe.
                recipe.m_craftingStation = donor.m_craftingStation;
                recipe.m_minStationLevel = donor.m_minStationLevel;
                recipe.m_resources = reqs.ToArray();
                d.recipe = recipe;
            }
            // Contains keeps repeated calls from adding the cached recipe twice.
            if (!db.m_recipes.Contains(d.recipe)) db.m_recipes.Add(d.recipe);
        }

        // Register the prefabs with ZNetScene, then teach every furnace
        // to smelt the blood into the bar.
        public static void RegisterPrefabs(ZNetScene scene)
        {
            // If the items were not built yet, builds them now from the current ObjectDB.
            if (Defs.Any(d => d.go == null) && ObjectDB.instance != null) Ensure(ObjectDB.instance);

            // m_namedPrefabs is read through reflection; it stays null if the field is not found.
            var named = AccessTools.Field(typeof(ZNetScene), "m_namedPrefabs") != null
                ? AccessTools.Field(typeof(ZNetScene), "m_namedPrefabs").GetValue(scene)
                    as Dictionary<int, GameObject>
                : null;

            foreach (var d in Defs)
            {
                if (d.go == null) continue;
                if (!scene.m_prefabs.Contains(d.go)) scene.m_prefabs.Add(d.go);
                // An empty dictionary is left alone; only one that is already filled gets the new
                // entries.
                if (named != null && named.Count > 0)
                {
                    // Keyed by the stable hash of the prefab name; an existing entry under that
                    // hash is not overwritten.
                    int hash = d.go.name.GetStableHashCode();
                    if (!named.ContainsKey(hash)) named[hash] = d.go;
                }
            }

            var blood = Get(BloodName);
            var bar = Get(BarName);
            var from = blood != null ? blood.GetComponent<ItemDrop>() : null;
            var to = bar != null ? bar.GetComponent<ItemDrop>() : null;
            // Both blood and bar must exist, or no smelter is changed.
            if (from == null || to == null) return;

            int done = 0;
            foreach (var prefab in scene.m_prefabs)
            {
                var smelter = prefab != null ? prefab.GetComponent<Smelter>() : null;
                if (smelter == null || smelter.m_conversion == null) continue;
                // Smelters that already take the blood are skipped, so repeated calls add no
                // duplicate conversion.
                if (smelter.m_conversion.Any(c => c != null && c.m_from == from)) continue;

                // Furnaces only: silver is in every one, kilns are not.
                bool isFurnace = smelter.m_conversion.Any(c => c != null && c.m_from != null
                    && c.m_from.name == "SilverOre");
                if (!isFurnace) continue;

                // Adds a conversion from blood to bar to this furnace's list.
                smelter.m_conversion.Add(new Smelter.ItemConversion { m_from = from, m_to = to });
                done++;
            }
            // Logs how many smelters were changed on this call; 0 when all were already taught.
            Plugin.Log.LogInfo("Allblack: items registered, " + done + " smelter(s) taught Allblack Blood -> Allblack");
        }

        public static void AddDrop(List<KeyValuePair<GameObject, int>> drops)
        {
            // Null until the blood has been built, in which case nothing is added.
            var blood = Blood;
            var cfg = Plugin.Cfg.allblack;
            if (blood == null || cfg.dropAmount <= 0) return;
            // Random.value is compared with dropChance; e.g. 0.25 adds blood in about a quarter of
            // calls, and 0 never does.
            if (UnityEngine.Random.value >= cfg.dropChance) return;
            drops.Add(new KeyValuePair<GameObject, int>(blood, cfg.dropAmount));
        }
    }

    // Weapon tooltips show the Allblack damage type.
    [HarmonyPatch]
    internal static class AllblackTooltipPatch
    {
        /// <summary>
        /// Resolves a GetTooltip overload through PatchUtil.Overload with the count 6 and the flag
        /// true.
        /// </summary>
        private static System.Reflection.MethodBase TargetMethod()
        {
            return PatchUtil.Overload(typeof(ItemDrop.ItemData), "GetTooltip", 6, true);
        }

        /// <summary>
        /// When no overload is found the patch is not applied.
        /// </summary>
        private static bool Prepare() { return TargetMethod() != null; }

        /// <summary>
        /// __0 is the patched method's first argument, the item data; __result is the tooltip text
        /// it built.
        /// </summary>
        private static void Postfix(ItemDrop.ItemData __0, ref string __result)
        {
            try
            {
                if (__0 == null || __0.m_shared == null || __result == null) return;
                // Only the four weapons, matched by their display title, are relabelled.
                if (!AllblackItems.IsAllblackWeapon(__0.m_shared.m_name)) return;
                // Every occurrence of the damage token is replaced; a tooltip without it is
                // returned unchanged.
                __result = __result.Replace("$inventory_damage:", Loc.T("allblack_damage"));
            }
            catch (Exception e) { Safe.Err(e); }
        }
    }
}
