using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace MutagenicWilds;

/// <summary>
/// The Mutation Compendium: a book the player carries. While it is carried, the mutations the scan finds
/// are announced, and using it opens the compendium window.
///
/// Built as a copy of a vanilla item that already sits in every item database, so the game knows how to
/// carry, hold, name, stack and place it without any of that being written by hand. It copies LeatherScraps,
/// a plain stackable nothing. Its icon is drawn rather than reused, and its model is recoloured.
/// </summary>
public static class CompendiumItem
{
    public const string Name = "pm_MutationCompendium";
    public const string Alias = "mw_book";
    /// <summary>The copy source. A plain stackable nothing that already exists in every item database, so
    /// the base game knows how to drop, carry, name, stack and put it away without being taught any of it,
    /// and there is nothing about leather scraps that belongs in this mod, so the choice costs nothing.</summary>
    public const string Donor = "LeatherScraps";

    /// <summary>The display name, from the translation file.</summary>
    public static readonly string Title = Loc.Token("item_compendium");

    private static readonly Color Cover = new(0.42f, 0.10f, 0.14f);

    /// <summary>The item's prefab, built once.</summary>
    private static GameObject _go;
    private static Recipe _recipe;

    /// <summary>This item, recognised by its display name.</summary>
    public static bool IsCompendium(ItemDrop.ItemData it) =>
        it != null && it.m_shared != null && it.m_shared.m_name == Title;

    /// <summary>
    /// Adds the item and its workbench recipe to the item database, then refreshes the database's lookups.
    /// </summary>
    public static void Ensure(ObjectDB db)
    {
        // An empty item list means the database is not filled yet, so there is nothing to copy
        // from; a later call adds the item.
        if (db == null || db.m_items == null || db.m_items.Count == 0) return;
        try
        {
            // The prefab is built once and reused for every database, so a second ObjectDB gets
            // the same object and not a second copy.
            if (_go == null) Build(db);
            if (_go == null) return;
            // Contains keeps repeated calls from adding the prefab twice.
            if (!db.m_items.Contains(_go)) db.m_items.Add(_go);
            EnsureRecipe(db);
            // The registers are refreshed last, after both the item and the recipe are in place,
            // so the name lookups include them; when the method is not found this step is skipped.
            var reg = AccessTools.Method(typeof(ObjectDB), "UpdateRegisters");
            if (reg != null) reg.Invoke(db, null);
        }
        catch (Exception e) { Plugin.Log.LogWarning("Mutation Compendium could not be set up: " + e); }
    }

    /// <summary>
    /// The item itself: a copy of leather scraps, renamed, given its own icon and recoloured so it
    /// doesn't look like scraps.
    /// </summary>
    private static void Build(ObjectDB db)
    {
        // Without the donor nothing is built, and _go stays null so every later Ensure tries
        // again.
        var src = PregnancyItems.Find(db, Donor);
        if (src == null) { Plugin.Log.LogWarning("Mutation Compendium: the item to copy (" + Donor + ") was not found, so it is not added"); return; }
        var go = PregnancyItems.Clone(src, Name);
        var drop = go.GetComponent<ItemDrop>();
        // A copy with no ItemDrop can not be an item, so it is destroyed rather than left in the
        // scene.
        if (drop == null) { Object.Destroy(go); return; }
        var sh = drop.m_itemData.m_shared;
        sh.m_name = Title;
        sh.m_description = Loc.Token("item_compendium_desc");
        // A stack size of one keeps each book its own inventory slot.
        sh.m_maxStackSize = 1;
        sh.m_weight = 1f;
        drop.m_itemData.m_stack = 1;
        // A failed icon leaves the donor's icon on the copy, so the item still shows something.
        try { sh.m_icons = new[] { MakeIcon() }; }
        catch (Exception e) { Plugin.Log.LogInfo("Compendium icon skipped (" + e.Message + "), the copied icon is used"); }
        Tint(go, Cover, 0.8f);
        _go = go;
    }

    /// <summary>
    /// The book, drawn rather than reused: the scraps icon is a scrap of leather, and a scrap of
    /// leather is not what this is.
    /// </summary>
    private static Sprite MakeIcon()
    {
        var bytes = BookIconArt.Render(128, 3);
        // The render is read as RGBA bytes, four per pixel; at 128 by 128 that is 65,536 pixels
        // from 262,144 bytes.
        var pixels = new Color32[128 * 128];
        for (int i = 0; i < pixels.Length; i++)
            pixels[i] = new Color32(bytes[i * 4], bytes[i * 4 + 1], bytes[i * 4 + 2], bytes[i * 4 + 3]);
        var tex = new Texture2D(128, 128, TextureFormat.RGBA32, false);
        tex.SetPixels32(pixels);
        tex.filterMode = FilterMode.Bilinear;
        tex.wrapMode = TextureWrapMode.Clamp;
        tex.Apply();
        // A pixels-per-unit of 128 makes the 128-pixel sprite one unit across, pivoted at its
        // centre.
        return Sprite.Create(tex, new Rect(0, 0, 128, 128), new Vector2(0.5f, 0.5f), 128);
    }

    /// <summary>The model is the donor's, so it is recoloured to read as what the item is.</summary>
    private static void Tint(GameObject go, Color c, float amount)
    {
        try
        {
            foreach (var r in go.GetComponentsInChildren<Renderer>(true))
            {
                var mats = r.sharedMaterials;
                for (int i = 0; i < mats.Length; i++)
                {
                    if (mats[i] == null) continue;
                    // Each material is copied before it is changed, so the donor's shared
                    // materials, and every leather scrap drawn with them, keep their colour.
                    var m = new Material(mats[i]);
                    // At 0.8 the result is 80% Cover and 20% of the original colour.
                    if (m.HasProperty("_Color")) m.SetColor("_Color", Color.Lerp(m.GetColor("_Color"), c, amount));
                    mats[i] = m;
                }
                r.sharedMaterials = mats;
            }
        }
        catch (Exception e) { Plugin.Log.LogInfo("Compendium model recolour skipped (" + e.Message + ")"); }
    }

    /// <summary>
    /// Makes the workbench recipe, once. The station is taken from a recipe the game already has at the
    /// workbench. The ingredients come from the config (Plugin.CompendiumIngredients), and are looked up by
    /// name rather than by item reference, so a cost line naming something this install has no item for is
    /// skipped rather than becoming a null the craft menu trips over.
    /// </summary>
    private static void EnsureRecipe(ObjectDB db)
    {
        if (db.m_recipes == null) return;
        // The recipe is built once; later databases only get it added.
        if (_recipe == null)
        {
            var station = db.m_recipes.Where(r => r != null && r.m_craftingStation != null && r.m_craftingStation.name == "piece_workbench")
                .Select(r => r.m_craftingStation).FirstOrDefault();
            if (station == null) { Plugin.Log.LogWarning("Mutation Compendium: no workbench recipe to copy the crafting station from, so it can't be crafted"); return; }
            var reqs = new List<Piece.Requirement>();
            // Each entry is "Name:Count"; a missing, non-numeric, zero or negative count reads as
            // 1, and an empty name is skipped.
            foreach (var part in (Plugin.CompendiumIngredients != null ? Plugin.CompendiumIngredients.Value : "Wood:5,Resin:5,LeatherScraps:2").Split(','))
            {
                var p = part.Split(':');
                var itemName = p[0].Trim();
                if (itemName.Length == 0) continue;
                int n; if (p.Length < 2 || !int.TryParse(p[1].Trim(), out n) || n <= 0) n = 1;
                var go = PregnancyItems.Find(db, itemName);
                var drop = go != null ? go.GetComponent<ItemDrop>() : null;
        if (drop == null) { Plugin.Log.LogWarning("Mutation Compendium: ingredient '" + itemName + "' is not an item in this game, skipped"); continue; }
                reqs.Add(new Piece.Requirement { m_resItem = drop, m_amount = n, m_recover = true });
            }
            // A recipe with no ingredients would be free, so none is made and the item can only be
            // given.
            if (reqs.Count == 0) { Plugin.Log.LogWarning("Mutation Compendium: no valid ingredients, so it can't be crafted"); return; }
            var r = ScriptableObject.CreateInstance<Recipe>();
            r.name = "Recipe_" + Name;
            r.m_item = _go.GetComponent<ItemDrop>();
            r.m_amount = 1;
            r.m_enabled = true;
            r.m_craftingStation = station;
            r.m_minStationLevel = 1;
            r.m_resources = reqs.ToArray();
            _recipe = r;
            Plugin.Log.LogInfo("Mutation Compendium recipe: " + string.Join(", ", reqs.Select(x => x.m_amount + " " + x.m_resItem.name).ToArray()));
        }
        // Added on every call, since a fresh database does not have it.
        if (!db.m_recipes.Contains(_recipe)) db.m_recipes.Add(_recipe);
    }

    /// <summary>
    /// Registers the item with the scene, so a carried or dropped copy resolves to its prefab.
    /// </summary>
    public static void RegisterPrefabs(ZNetScene scene)
    {
        // The scene may register before the database is ready, so the item is built here if it can
        // be.
        if (_go == null && ObjectDB.instance != null) Ensure(ObjectDB.instance);
        if (_go == null) return;
        if (!scene.m_prefabs.Contains(_go)) scene.m_prefabs.Add(_go);
        // Registered by hash as well, so a load, a saved item or a drop that asks for the hash finds it.
        var named = AccessTools.Field(typeof(ZNetScene), "m_namedPrefabs")?.GetValue(scene) as Dictionary<int, GameObject>;
        // An empty dictionary is not yet filled by the scene, and is left alone.
        if (named != null && named.Count > 0)
        {
            int h = _go.name.GetStableHashCode(); if (!named.ContainsKey(h)) named[h] = _go;
            // Both hashes point at the same prefab; an entry that already exists is never
            // overwritten.
            int ha = Alias.GetStableHashCode(); if (!named.ContainsKey(ha)) named[ha] = _go; // the old prefab name, for a save from before the rename
        }
    }

    /// <summary>
    /// Places the item in the player's inventory. True on success.
    /// </summary>
    public static bool Give(Player p)
    {
        try
        {
            if (_go == null && ObjectDB.instance != null) Ensure(ObjectDB.instance);
            var drop = _go != null ? _go.GetComponent<ItemDrop>() : null;
            var inv  = p != null ? p.GetInventory() : null;
            if (drop == null || inv == null) return false;
            // A clone is added, so the prefab's own item data is never placed in an inventory.
            return inv.AddItem(drop.m_itemData.Clone());
        }
        catch (Exception e) { Plugin.Log.LogWarning("Compendium give failed: " + e.Message); return false; }
    }

    /// <summary>Whether the player is carrying the item.</summary>
    public static bool HasBook(Player p)
    {
        var inv = p != null ? p.GetInventory() : null;
        return inv != null && inv.GetAllItems().Any(IsCompendium);
    }
}
