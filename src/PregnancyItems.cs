using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace MutagenicWilds
{
    /// <summary>
    /// The two fertility potions, added to the game at startup instead of shipping
    /// as asset bundles. Copying Mead / Mead Base at runtime uses the game's own
    /// shaders, icons and effects, which cannot mismatch.
    ///
    /// Shape: a "Mead Base" that ferments into a potion, after the vanilla meads
    /// that grant a temporary buff.
    ///
    /// Crafting: each base has a cauldron recipe copied from the vanilla Mead Base
    /// recipe. Ingredients are read from config when the recipe is first built.
    ///
    /// The copies live on a hidden, DontDestroyOnLoad holder GameObject.
    /// </summary>
    public static class PregnancyItems
    {
        public const string BaseName = "pm_MeadBaseMorningAfter";
        public const string PotionName = "pm_ChildfreePotion";
        public const string FrenzyBaseName = "pm_MeadBasePillowTalk";
        public const string FrenzyPotionName = "pm_FreyjasFrenzy";

        private static readonly Pair[] Pairs = new[]
        {
            new Pair
            {
                Label = "Childfree Potion",
                BaseName = BaseName, PotionName = PotionName,
                BaseTitle = Loc.Token("item_meadbase_childfree"),
                BaseText = Loc.Token("item_meadbase_childfree_desc"),
                BaseSub = Loc.Token("item_meadbase_childfree_sub"),
                PotionTitle = Loc.Token("item_childfree"),
                PotionText = Loc.Token("item_childfree_desc"),
                PotionSub = Loc.Token("item_childfree_sub"),
                BaseDonors = new[] { "MeadBaseHealthMinor" },
                PotionDonors = new[] { "MeadHealthMinor" },
                BaseTint = new Color(1f, 0.55f, 0.80f),     // bubblegum pink
                PotionTint = new Color(0.45f, 0.90f, 0.85f),// clean aqua
                Effect = () => SE_Childfree.Template,
                Ingredients = () => Plugin.MeadIngredients != null ? Plugin.MeadIngredients.Value : "Honey:8,Dandelion:4",
                DefaultIngredients = "Honey:8,Dandelion:4"
            },
            new Pair
            {
                Label = "Freyja's Frenzy",
                BaseName = FrenzyBaseName, PotionName = FrenzyPotionName,
                BaseTitle = Loc.Token("item_meadbase_frenzy"),
                BaseText = Loc.Token("item_meadbase_frenzy_desc"),
                BaseSub = Loc.Token("item_meadbase_frenzy_sub"),
                PotionTitle = Loc.Token("item_frenzy"),
                PotionText = Loc.Token("item_frenzy_desc"),
                PotionSub = Loc.Token("item_frenzy_sub"),
                BaseDonors = new[] { "MeadBaseStaminaMinor", "MeadBaseHealthMinor" },
                PotionDonors = new[] { "MeadStaminaMinor", "MeadHealthMinor" },
                BaseTint = new Color(1f, 0.35f, 0.50f),     // crimson pink
                PotionTint = new Color(1f, 0.25f, 0.40f),   // crimson
                Effect = () => SE_Frenzy.Template,
                Ingredients = () => Plugin.FrenzyIngredients != null ? Plugin.FrenzyIngredients.Value : "Honey:10,Cloudberry:6,Thistle:4",
                DefaultIngredients = "Honey:10,Cloudberry:6,Thistle:4"
            }
        };

        // Hidden parent for the copied items, so they stay inactive and survive scene loads.
        private static GameObject _holder;

        internal static GameObject Holder()
        {
            // One holder is shared for the whole session. A destroyed holder compares equal to
            // null and is rebuilt.
            if (_holder != null) return _holder;
            _holder = new GameObject("MutagenicWilds_PrefabHolder");
            // The holder is made inactive before any copies are parented to it, so the copied
            // prefabs never wake up or run their scripts in the scene.
            _holder.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(_holder);
            return _holder;
        }

        /// <summary>
        /// Build the status effect templates and entries, item prefabs and
        /// crafting recipes. Once an item and its recipe exist both are kept
        /// and only re-added to the database when missing.
        /// </summary>
        public static void Ensure(ObjectDB db)
        {
            // Nothing is done until the game has filled its item list, because the donor meads can
            // only be found after that.
            if (db == null || db.m_items == null || db.m_items.Count == 0) return;
            if (db.m_StatusEffects == null) return;
            try
            {
                // Status effects are built first because each potion takes its effect template
                // from them, via p.Effect().
                EnsureStatusEffects(db);
                foreach (var p in Pairs) EnsureItems(db, p);
            }
            catch (Exception e) { Plugin.Log.LogWarning("Pregnancy items could not be set up: " + e); }
        }

        internal static GameObject Find(ObjectDB db, string name)
        {
            return db.m_items.FirstOrDefault(g => g != null && g.name == name);
        }

        private static void EnsureStatusEffects(ObjectDB db)
        {
            var list = db.m_StatusEffects;

            if (SE_Pregnant.Template == null)
            {
                var se = SE_Pregnant.Create();
                // The pregnancy icon is a pink-tinted copy of the "Rested" icon. If that status is
                // missing, the effect keeps whatever icon Create gave it.
                var donor = list.FirstOrDefault(s => s != null && s.name == "Rested");
                if (donor != null && donor.m_icon != null)
                {
                    try { se.m_icon = Tinted(donor.m_icon, new Color(0.95f, 0.45f, 0.7f)); }
                    catch (Exception e) { se.m_icon = donor.m_icon; Plugin.Log.LogWarning("Pregnant: could not recolour the icon: " + e.Message); }
                }
                SE_Pregnant.Template = se;
            }

            if (SE_PrepartumSickness.Template == null)
            {
                var se = SE_PrepartumSickness.Create();
                // Borrow the icon of the game's "Slimed" status. If it cannot be
                // found, fall back to another slime-ish status, then the puke
                // status, and only then Poison.
                var src = list.FirstOrDefault(s => s != null && s.name == "Slimed")
                          ?? list.FirstOrDefault(s => s != null && s.m_icon != null
                                 && s.name.IndexOf("slime", StringComparison.OrdinalIgnoreCase) >= 0)
                          ?? list.OfType<SE_Puke>().FirstOrDefault()
                          ?? list.FirstOrDefault(s => s != null && s.name == "Poison");
                if (src != null && src.m_icon != null) se.m_icon = src.m_icon; // no icon = no icon
                // This logs only when the chosen source is not slime-named, meaning the puke or
                // Poison fallback was used.
                if (src != null && src.name.IndexOf("slime", StringComparison.OrdinalIgnoreCase) < 0)
                    Plugin.Log.LogInfo("Nausea: no Slimed status found, using the icon of '" + src.name + "'");
                SE_PrepartumSickness.Template = se;
            }

            if (SE_Childfree.Template == null) SE_Childfree.Template = SE_Childfree.Create();
            if (SE_Frenzy.Template == null) SE_Frenzy.Template = SE_Frenzy.Create();

            Add(list, SE_Pregnant.Template);
            Add(list, SE_PrepartumSickness.Template);
            Add(list, SE_Childfree.Template);
            Add(list, SE_Frenzy.Template);
        }

        private static void Add(List<StatusEffect> list, StatusEffect se)
        {
            // Entries are matched by reference and also by name, so a second effect with an
            // existing name is never added.
            if (se != null && !list.Contains(se) && !list.Any(s => s != null && s.name == se.name)) list.Add(se);
        }

        private static GameObject FindAny(ObjectDB db, string[] names)
        {
            foreach (var n in names)
            {
                var g = Find(db, n);
                if (g != null) return g;
            }
            return null;
        }

        private static void EnsureItems(ObjectDB db, Pair p)
        {
            // The copies are made only once per Pair. Later calls skip this block and only re-add
            // the cached objects to a fresh database.
            if (p.BaseGO == null || p.PotionGO == null)
            {
                var baseDonor = FindAny(db, p.BaseDonors);
                var potionDonor = FindAny(db, p.PotionDonors);
                if (baseDonor == null || potionDonor == null)
                {
                    // The warning is logged only once per Pair, even though Ensure may run again
                    // on every database load.
                    if (!p.WarnedDonor)
                    {
                        p.WarnedDonor = true;
                        Plugin.Log.LogWarning(p.Label + ": the vanilla Mead / Mead Base to copy were not found, so the items are not added");
                    }
                    return;
                }

                // Both copies are created only after both donors are found, so a Pair never ends
                // up half built.
                p.BaseGO = Clone(baseDonor, p.BaseName);
                p.PotionGO = Clone(potionDonor, p.PotionName);

                var bd = p.BaseGO.GetComponent<ItemDrop>();
                var pd = p.PotionGO.GetComponent<ItemDrop>();
                bd.m_itemData.m_shared.m_name = p.BaseTitle;
                bd.m_itemData.m_shared.m_description = p.BaseText;
                pd.m_itemData.m_shared.m_name = p.PotionTitle;
                pd.m_itemData.m_shared.m_description = p.PotionText;
                // The subtitle sits in the inventory list right next to the name.
                bd.m_itemData.m_shared.m_subtitle = p.BaseSub;
                pd.m_itemData.m_shared.m_subtitle = p.PotionSub;

                // The Base drops the copied Mead Base's buff, the flavour effect is
                // the potion's.
                bd.m_itemData.m_shared.m_consumeStatusEffect = null;
                var eff = p.Effect();
                pd.m_itemData.m_shared.m_consumeStatusEffect = eff;
                // The base's tooltip is appended from the potion, so it shows the potion's effect.
                bd.m_itemData.m_shared.m_appendToolTip = pd; // tooltip lists the potion's effect

                Recolour(bd, p.BaseTint);
                Recolour(pd, p.PotionTint);

                // Borrow the potion's own icon for its flavour status effect.
                if (eff != null && pd.m_itemData.m_shared.m_icons != null && pd.m_itemData.m_shared.m_icons.Length > 0)
                    eff.m_icon = pd.m_itemData.m_shared.m_icons[0];
            }

            if (!db.m_items.Contains(p.BaseGO)) db.m_items.Add(p.BaseGO);
            if (!db.m_items.Contains(p.PotionGO)) db.m_items.Add(p.PotionGO);
            EnsureRecipe(db, p);

            // UpdateRegisters is looked up by name, so if it does not exist nothing is called and
            // no error is raised.
            var upd = AccessTools.Method(typeof(ObjectDB), "UpdateRegisters");
            if (upd != null) upd.Invoke(db, null);
        }

        internal static GameObject Clone(GameObject donor, string name)
        {
            // The copy is parented under the inactive holder, so it stays inactive and survives
            // scene loads along with it.
            var go = UnityEngine.Object.Instantiate(donor, Holder().transform);
            go.name = name;
            // Vanilla items often carry a subtitle string that shows under the
            // title in the inventory list. Ours should show none.
            try
            {
                var drop = go.GetComponent<ItemDrop>();
                if (drop != null && drop.m_itemData != null && drop.m_itemData.m_shared != null)
                    drop.m_itemData.m_shared.m_subtitle = "";
            }
            catch (Exception e) { Safe.Err("Item copy subtitle", e); }
            return go;
        }

        // ----- crafting recipes -----

        private static void EnsureRecipe(ObjectDB db, Pair p)
        {
            if (db.m_recipes == null) return;

            var title = Loc.Plain(p.BaseTitle);
            if (p.Recipe == null)
            {
                // Station (cauldron) and level are copied from the vanilla Mead Base
                // recipe, so both bases list next to the vanilla meads without any
                // extra wiring.
                var donor = db.m_recipes.FirstOrDefault(r => r != null && r.m_item != null
                    && r.m_item.name == "MeadBaseHealthMinor");
                if (donor == null || donor.m_craftingStation == null)
                {
                    Plugin.Log.LogWarning(title + ": no cauldron recipe to copy, so it can't be crafted");
                    return;
                }

                var reqs = new List<Piece.Requirement>();
                // Parsing follows "Item:count,Item:count". Empty names are skipped, and a missing,
                // unparseable or non-positive count becomes 1. For example, "Honey:x,Thistle"
                // gives Honey 1 and Thistle 1.
                foreach (var part in (p.Ingredients() ?? p.DefaultIngredients).Split(','))
                {
                    var kv = part.Split(':');
                    var itemName = kv[0].Trim();
                    if (itemName.Length == 0) continue;
                    int amount;
                    if (kv.Length < 2 || !int.TryParse(kv[1].Trim(), out amount) || amount <= 0) amount = 1;
                    var g = Find(db, itemName);
                    var drop = g != null ? g.GetComponent<ItemDrop>() : null;
                    if (drop == null)
                    {
                        Plugin.Log.LogWarning(title + ": ingredient '" + itemName + "' is not an item in this game, skipped");
                        continue;
                    }
                    reqs.Add(new Piece.Requirement { m_resItem = drop, m_amount = amount, m_recover = true });
                }
                // A recipe with no requirements is never created, and p.Recipe stays null so the
                // next call tries again.
                if (reqs.Count == 0)
                {
                    Plugin.Log.LogWarning(title + ": no valid ingredients, so it can't be crafted");
                    return;
                }

                var r = ScriptableObject.CreateInstance<Recipe>();
                r.name = "Recipe_" + p.BaseName;
                r.m_item = p.BaseGO.GetComponent<ItemDrop>();
                r.m_amount = 1;
                r.m_enabled = true;
                r.m_craftingStation = donor.m_craftingStation;
                r.m_minStationLevel = donor.m_minStationLevel;
                r.m_resources = reqs.ToArray();
                p.Recipe = r;
            }

            if (!db.m_recipes.Contains(p.Recipe)) db.m_recipes.Add(p.Recipe);
        }

        /// <summary>Items the game builds its network prefab list from.</summary>
        public static void RegisterPrefabs(ZNetScene scene)
        {
            // The game may build the scene's prefab list before ObjectDB has created these items,
            // so they are built here if they are still missing.
            if (Pairs.Any(p => p.BaseGO == null || p.PotionGO == null) && ObjectDB.instance != null)
                Ensure(ObjectDB.instance);

            var named = AccessTools.Field(typeof(ZNetScene), "m_namedPrefabs");
            var map = named != null ? named.GetValue(scene) as Dictionary<int, GameObject> : null;

            foreach (var p in Pairs)
            {
                if (p.BaseGO == null || p.PotionGO == null) continue;
                foreach (var go in new[] { p.BaseGO, p.PotionGO })
                    if (!scene.m_prefabs.Contains(go)) scene.m_prefabs.Add(go);

                // The hash map is filled only when it already has entries. An empty map is assumed
                // to be filled later from m_prefabs.
                if (map != null && map.Count > 0)
                    foreach (var go in new[] { p.BaseGO, p.PotionGO })
                    {
                        // Lookups go by the stable hash of the object name, so the name set in
                        // Clone must stay unchanged.
                        int hash = go.name.GetStableHashCode();
                        if (!map.ContainsKey(hash)) map[hash] = go;
                    }

                // Teach every fermenter prefab: Mead Base -> Potion.
                var from = p.BaseGO.GetComponent<ItemDrop>();
                var to = p.PotionGO.GetComponent<ItemDrop>();
                int taught = 0;
                foreach (var go in scene.m_prefabs)
                {
                    var f = go != null ? go.GetComponent<Fermenter>() : null;
                    if (f == null || f.m_conversion == null) continue;
                    // avoid adding twice on repeat calls
                    if (f.m_conversion.Any(c => c != null && c.m_from == from)) continue;
                    f.m_conversion.Add(new Fermenter.ItemConversion
                    {
                        m_from = from,
                        m_to = to,
                        m_producedItems = 6
                    });
                    taught++;
                }
                Plugin.Log.LogInfo(p.Label + ": registered, " + taught + " fermenter(s) taught the Mead Base conversion");
            }
        }

        /// <summary>
        /// Keep the donor's silhouette and tint it. The silhouette is what tells
        /// you this is a drink, a flat recolour loses that.
        /// </summary>
        private static void Recolour(ItemDrop drop, Color tint)
        {
            var shared = drop.m_itemData.m_shared;
            // With no icon, the copied icon list is left as it is.
            if (shared.m_icons == null || shared.m_icons.Length == 0 || shared.m_icons[0] == null) return;
            try { shared.m_icons = new[] { Tinted(shared.m_icons[0], tint) }; }
            catch (Exception e) { Plugin.Log.LogInfo("Icon recolour skipped (" + e.Message + "), the copied icon is used"); }
        }

        internal static Sprite Tinted(Sprite src, Color tint, bool silverEdge = false)
        {
            var rect = src.textureRect;
            // These are the sprite's own pixels within a possibly shared atlas. Casting to int
            // truncates fractional rects.
            int w = (int)rect.width, h = (int)rect.height;

            // Game textures are usually not readable, so read through a blit.
            var texture = src.texture;
            var rt = RenderTexture.GetTemporary(texture.width, texture.height, 0, RenderTextureFormat.ARGB32,
                                               RenderTextureReadWrite.Linear);
            var previous = RenderTexture.active;
            try
            {
                Graphics.Blit(texture, rt);
                RenderTexture.active = rt;

                var read = new Texture2D(w, h, TextureFormat.RGBA32, false);
                // ReadPixels reads from RenderTexture.active, which is why rt has to be made
                // active first.
                read.ReadPixels(new Rect(rect.x, rect.y, w, h), 0, 0);

                var pixels = read.GetPixels32();
                for (int i = 0; i < pixels.Length; i++)
                {
                    // Perceived brightness uses weights that sum to 1, so lum ranges from 0 to 1.
                    float lum = (0.3f * pixels[i].r + 0.59f * pixels[i].g + 0.11f * pixels[i].b) / 255f;
                    if (silverEdge)
                    {
                        // Chrome edge: keep a silver line and tint only the
                        // insides. See IconRules.DarkTint.
                        float ro, go, bo;
                        IconRules.DarkTint(lum, tint.r, tint.g, tint.b, out ro, out go, out bo);
                        pixels[i] = new Color32((byte)(ro * 255f), (byte)(go * 255f), (byte)(bo * 255f), pixels[i].a);
                    }
                    else
                    {
                        // Multiply rather than set the colour outright, so the drink
                        // itself stays visible and the icon reads as a potion.
                        pixels[i] = new Color32(
                            (byte)Mathf.Clamp(lum * tint.r * 1.5f * 255f, 0f, 255f),
                            (byte)Mathf.Clamp(lum * tint.g * 1.5f * 255f, 0f, 255f),
                            (byte)Mathf.Clamp(lum * tint.b * 1.5f * 255f, 0f, 255f),
                            pixels[i].a);
                    }
                }

                read.SetPixels32(pixels);
                read.Apply();
                return Sprite.Create(read, new Rect(0, 0, w, h), new Vector2(0.5f, 0.5f), src.pixelsPerUnit);
            }
            finally
            {
                // The previous active render target is restored even if reading fails, so other
                // rendering is not left drawing into rt.
                RenderTexture.active = previous;
                RenderTexture.ReleaseTemporary(rt);
            }
        }

        private sealed class Pair
        {
            public string Label;
            public string BaseName, PotionName;
            public string BaseTitle, BaseText, BaseSub;
            public string PotionTitle, PotionText, PotionSub;
            public string[] BaseDonors, PotionDonors;
            public Color BaseTint, PotionTint;
            public Func<StatusEffect> Effect;
            // Crafting (cauldron), config-read at recipe build: "Item:count,Item:count".
            public Func<string> Ingredients;
            public string DefaultIngredients;
            public GameObject BaseGO, PotionGO;
            public Recipe Recipe;
            public bool WarnedDonor;
        }
    }
}
