using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace MutagenicWilds;

/// <summary>
/// The player's compendium: which mutations they have found. Kept on the player's profile, so it belongs
/// to the character rather than the world.
///
/// The scan is the only thing that writes to it. It walks the live mobs, once a second, and records anything
/// that is rolled, inside sight and close enough, so finding something through a wall is not how this gets
/// a count. A creature is only counted once however long it stays in range, because the book is what was
/// discovered and not a tally of looks at things.
/// </summary>
public static class CompendiumStore
{
    private static CompendiumBook _book;
    private static Player _owner;
    /// <summary>
    /// What the scan has already recorded this session, so it does not re-resolve and re-name the same
    /// creatures once a second for as long as one of them stays in range. Keyed by the character.
    /// </summary>
    public static readonly HashSet<Character> Noted = new HashSet<Character>();

    /// <summary>The book, read from the player's profile the first time it is asked for after a login.</summary>
    public static CompendiumBook Get(Player p)
    {
        if (p == null) return new CompendiumBook();
        // The book is read again when the player changes, so two characters never share one.
        if (_book == null || !ReferenceEquals(_owner, p))
        {
            _book = CompendiumBook.Parse(p.m_customData != null && p.m_customData.TryGetValue(Key, out var s) ? s : "");
            _owner = p;
            if (Plugin.Cfg != null) _book.Prune(Plugin.Cfg);
            // The scan's memory of who it has already read is per character as well, so a second character
            // on this machine starts with an empty set and its in-range creatures are read again.
            Noted.Clear();
        }
        return _book;
    }

    /// <summary>
    /// Writes the book back to the profile, so it is the same after a respawn and a logout.
    /// A player without custom data is left alone.
    /// </summary>
    public static void Save(Player p)
    {
        if (p == null || _book == null) return;
        // No custom data means no profile to write into, so nothing is written.
        if (p.m_customData == null) return; // another player's record on a client, not ours to write into
        p.m_customData[Key] = _book.Serialize();
    }

    /// <summary>The key the profile is stored under.</summary>
    private const string Key = "pm_compendium";

    /// <summary>
    /// Whether the line between the player and the creature is clear. Ground, rock, planks and the like
    /// block it, the rest of the physics layers are ignored, and so are triggers. The mask is built by name,
    /// so it does not depend on the numeric layer indices, and a failure to test reads as being in the open,
    /// which is the looser of the two answers.
    /// </summary>
    private static int _sightMask = -1;
    private static bool InSight(Player p, Character c)
    {
        try
        {
            // The mask is built on first use and kept; -1 marks it as not built yet.
            if (_sightMask < 0)
                _sightMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "viewblock", "vehicle");
            return !Physics.Linecast(p.GetEyePoint(), c.GetCenterPoint(), _sightMask, QueryTriggerInteraction.Ignore);
        }
        catch (Exception) { return true; }
    }

    /// <summary>
    /// One pass of the scan, on the local player only. Cheap when nothing is in range: the mob registry is
    /// a dictionary, and the distance is checked before anything is resolved.
    /// </summary>
    public static void Scan(Player p)
    {
        // An empty registry means nothing to scan, so the book is not even loaded.
        if (p == null || Plugin.Cfg == null || MobRegistry.ByChar.Count == 0) return;
        float range = Plugin.CompendiumRange != null ? Plugin.CompendiumRange.Value : 25f;
        // Squared distances are compared, so no square root is taken per mob.
        float r2 = range * range;
        var book = Get(p);
        var cfg = Plugin.Cfg;
        List<CompendiumFind> found = null; // the individual mutations this pass found, for the message
        bool newExodia = false;    // an Exodia recorded this pass, which is announced first
        var here = p.transform.position;
        // Characters that are gone are only trimmed here; the pass is at most once a second, so this costs
        // nothing and keeps the set to the characters that are still there to be read.
        if (Noted.Count > 256) Noted.RemoveWhere(n => n == null);
        foreach (var kv in MobRegistry.ByChar)
        {
            var ch = kv.Key; var e = kv.Value;
            if (ch == null || ch.IsDead() || e.nv == null || !e.nv.IsValid()) continue;
            // Already read; the answer can not have changed.
            if (Noted.Contains(ch)) continue;
            // Distance is the cheapest test and runs before sight and record reads.
            if ((ch.transform.position - here).sqrMagnitude > r2) continue;
            if (MimicEffect.IsHidden(ch)) continue; // not counted until it is known what it is
            if (!InSight(p, ch)) continue;
            // An unrolled creature is not marked, so it is looked at again once it has been
            // rolled.
            if (!MutationStore.IsRolled(e.nv.GetZDO())) continue;
            // Marked before the checks below, so a creature with no ids or an unknown mutation is
            // not read again either.
            Noted.Add(ch);
            var ids = MutationStore.ViewIds(e.nv.GetZDO());
            if (ids.Count == 0) continue;
            // Only creatures whose mutations this mod knows (or loyal) are counted.
            if (ids.Any(i => i != "loyal" && !cfg.mutations.ContainsKey(i))) continue;
            FirstFinds.Saw(ids);
            var fresh = book.Record(ids);
            if (CompendiumBook.IsExodia(ids))
            {
                // The character's own name, which is what was fought, with the world it was found in.
                string cName = Localization.instance != null ? Localization.instance.Localize(ch.m_name) : ch.m_name;
                if (book.RecordExodia(ExodiaLog.KeyOf(e.nv.GetZDO()), ids, cName, ZNet.instance != null ? ZNet.instance.GetWorldName() : "", ExodiaLog.Now()))
                    newExodia = true;
            }
            // An Exodia can be new while its mutations are all known already, so it counts without
            // any fresh find.
            if (fresh.Count == 0) continue;
            found ??= new List<CompendiumFind>();
            found.AddRange(fresh);
        }
        // Nothing new means nothing is saved or said.
        if (!newExodia && (found == null || found.Count == 0)) return;
        Save(p);
        if (!CompendiumItem.HasBook(p)) return; // the count is kept either way, it just isn't announced
        var names = found == null ? new List<string>()
            : found.Select(f => CompendiumRules.FindName(NameBook.View(cfg), f)).Distinct().ToList();
        // Inserted first, so the message names it even when there are no other finds.
        if (newExodia) names.Insert(0, Loc.T("msg_an_exodia")); // said up front so the rest reads as attribution
        string first = CompendiumRules.ShortName(names[0], 26);
        // With more than one name, the first is shown and the rest are given as a count: three
        // names read as the first plus 2.
        string text = names.Count > 1 ? Loc.T("msg_compendium_more", first, (names.Count - 1).ToString()) : Loc.T("msg_compendium", first);
        p.Message(MessageHud.MessageType.TopLeft, text);
    }
}

/// <summary>
/// Recording, once a second, for the local player.
/// </summary>
[HarmonyPatch(typeof(Player), "Update")]
internal static class CompendiumScanPatch
{
    static float _next;
    static void Postfix(Player __instance)
    {
        try
        {
            if (!ReferenceEquals(__instance, Player.m_localPlayer)) return;
            // Time.time pacing keeps scan and message to at most one pass per second, whatever the
            // frame rate.
            if (Time.time < _next) return;
            _next = Time.time + 1f;
            CompendiumStore.Scan(__instance);
            // Once a second as well, right after the scan that feeds it.
            FirstFinds.Tick(__instance);
        }
        catch (Exception e) { Safe.Err(e); }
    }
}

/// <summary>
/// Opening the window from the item.
/// </summary>
[HarmonyPatch(typeof(Humanoid), "UseItem")]
internal static class CompendiumUsePatch
{
    /// <summary>Intercepts the compendium's Use before the game resolves it, and opens the book instead.</summary>
    static bool Prefix(Humanoid __instance, ItemDrop.ItemData item)
    {
        try
        {
            if (item == null || !CompendiumItem.IsCompendium(item)) return true;
            var p = __instance as Player;
            // A use by anyone other than the local player is swallowed, so the book is never
            // consumed.
            if (p == null || !ReferenceEquals(p, Player.m_localPlayer)) return false;
            // The inventory is closed first, so the window is not opened under it.
            if (InventoryGui.instance != null && InventoryGui.IsVisible()) InventoryGui.instance.Hide();
            CompendiumWindow.Open();
            return false; // handled, the item is not consumed
        }
        catch (Exception e) { Plugin.Log.LogWarning("Compendium open failed: " + e.Message); return true; }
    }
}

/// <summary>
/// Escape closes the window rather than opening the game menu under it. The game asks <see cref="Menu"/>
/// whether it is showing, so that answer is overridden while the window is up.
/// </summary>
[HarmonyPatch(typeof(Menu), nameof(Menu.IsVisible))]
internal static class CompendiumMenuPatch
{
    /// <summary>Reports the menu as open while the window is showing, so Esc closes the window first
    /// rather than also opening the pause menu behind it.</summary>
    private static void Postfix(ref bool __result)
    {
        if (CompendiumWindow.IsOpen) __result = true;
    }
}

/// <summary>
/// The window keeps the cursor while it is open.
/// </summary>
[HarmonyPatch(typeof(GameCamera), "UpdateMouseCapture")]
internal static class CompendiumCursorPatch
{
    /// <summary>Keeps the cursor released (not recaptured for mouselook) while the window is open.</summary>
    private static bool Prefix()
    {
        // Returning false skips the game's own cursor capture while the window is open.
        if (!CompendiumWindow.IsOpen) return true;
        CompendiumWindow.ShowCursor();
        return false;
    }
}
