/*
 * Runs the mutation plug-in beside other plug-ins' assemblies and through its public API.
 * StartWith reloads the host with the extra assemblies and sets _others, so that Dispose unloads
 * them afterwards. ResetBridges runs both before the load and after the unload because the bridge
 * classes keep their per-run lookups in static fields. LootRollsOfABoar spawns a boar, mutates it,
 * kills it and waits, then counts the loot items near the corpse. The API test reads stored ids,
 * pins mutations on a fresh creature and checks the OnMutationsApplied event.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using EpicLoot;
using EquipmentAndQuickSlots;
using UnityEngine;
using Xunit;
using Slots = EquipmentAndQuickSlots.API;

namespace MutagenicWilds.Tests;

/// <summary>The other plug-ins, loaded beside this one, and the public API.</summary>
public class PluginsTests : IDisposable
{
    /// <summary>
    /// Only StartWith sets this, so Dispose leaves the host alone after tests that used a plain
    /// Host.Boot.
    /// </summary>
    private bool _others;

    // A fresh game with other plug-ins beside this one, as the example's plug-ins folder does.
    private Player StartWith(params Type[] others)
    {
        _others = true;
        // The bridges are cleared before loading, so they look up the newly loaded plug-ins afresh
        // instead of keeping an earlier run's answer.
        ResetBridges();
        Host.Load(null, others.Select(t => t.Assembly).ToArray());
        Player p = GameWorld.Start();
        Host.Frames(2);
        return p;
    }

    // What a new run of the game starts without: the lookups the bridges make once per run.
    private static void ResetBridges()
    {
        // This flag sits on the loot helper, not on the three bridge types, so it is reset by
        // hand; the loot test turns it on.
        EpicLootDropsHelper.InstantDropsEnabled = false;
        foreach (Type t in new[] { typeof(EpicLootCompat), typeof(EaqsCompat), typeof(CompatLatePatch) })
            foreach (FieldInfo f in t.GetFields(BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public))
                if (!f.IsLiteral && !f.IsInitOnly) f.SetValue(null, f.FieldType.IsValueType ? Activator.CreateInstance(f.FieldType) : null);
    }

    // Later tests get a plain start again: Host.Boot reloads, as Host.Root has changed.
    public void Dispose()
    {
        if (!_others) return;
        Host.Unload();
        ResetBridges();
    }

    // Kills a Boar with the given mutations at x and lets its corpse spawn its loot; returns the
    // loot plug-in's drops around it.
    private static int LootRollsOfABoar(float x, params string[] ids)
    {
        // Each call uses its own x (20, -20, 0), so the 4-unit radius below counts only this
        // corpse's drops and never another boar's.
        Character boar = Host.Spawn("Boar", new Vector3(x, 0f, 0f));
        Assert.True(API.ApplyMutations(boar, ids, false), API.LastError);
        Host.Frames(2);
        // The position is read before the kill, so the count is centred on where the boar died.
        Vector3 at = boar.transform.position;
        Host.Hit(boar, 1000f);
        Host.Seconds(8.5f);
        return UnityEngine.Object.FindObjectsOfType<ItemDrop>().Count(d => d.name.StartsWith(EpicLootDropsHelper.LootItem)
            && Vector3.Distance(d.transform.position, at) < 4f);
    }

    [Fact]
    public void TheLootPlugInRollsAsOftenAsTheLootMultiplierSays()
    {
        // Without the loot plug-in loaded, even a giant yields no loot items.
        Host.Boot();
        Assert.Equal(0, LootRollsOfABoar(20f, "giant"));
        int mark = Host.Mark();
        // The mark taken just before loading makes LogSince return only the messages from this
        // load.
        StartWith(typeof(EpicLootPlugin));
        string[] log = Host.LogSince(mark);
        Assert.Contains("[Info: Mutagenic Wilds] Epic Loot compatibility: found EpicLoot.EpicLootDropsHelper", log);
        Assert.Contains(log, l => l.Contains("Compatibility: Epic Loot 0.10.7 found."));
        // Bind returns the existing entry, so this sets the live multiplier: a giant then gives 3
        // rolls and a plain boar 1.
        Host.Config.Bind("Mutation - Giant", "Loot multiplier", 1.5f).Value = 3f;
        Assert.Equal(3, LootRollsOfABoar(20f, "giant"));
        Assert.Equal(1, LootRollsOfABoar(-20f));
        EpicLootDropsHelper.InstantDropsEnabled = true;
        // Turning on instant drops does not change the count; a giant still gives 3.
        Assert.Equal(3, LootRollsOfABoar(0f, "giant"));
    }

    [Fact]
    public void TheQuickSlotPlugInKeepsTheCompendiumsSlot()
    {
        int mark = Host.Mark();
        Player me = StartWith(typeof(EquipmentSlotsPlugin));
        Assert.Contains("[Info: Mutagenic Wilds] Compatibility: Equipment and Quick Slots found; the Mutation Compendium has a slot of its own (hotkey K).", Host.LogSince(mark));
        Host.Run("mw_book give");
        ItemDrop.ItemData book = me.GetInventory().GetAllItems().Single(CompendiumItem.IsCompendium);
        // The book maps to the bridge's slot, wood maps to no slot, and switching the setting off
        // removes the book's slot without a reload.
        Assert.Equal(EaqsCompat.SlotId, Slots.GetSlotFor(book));
        Assert.Null(Slots.GetSlotFor(ObjectDB.instance.GetItemPrefab("Wood").GetComponent<ItemDrop>().m_itemData));
        Plugin.CompendiumSlot.Value = false;
        Assert.Null(Slots.GetSlotFor(book));
    }

    [Fact]
    public void TheApiReadsAndPinsMutations()
    {
        Host.Boot();
        Character rolled = Host.Spawn("Boar", new Vector3(0f, 0f, 10f));
        Host.Seconds(2);
        // GetMutations returns the stored comma list with empty entries dropped.
        Assert.Equal(Host.Zdo(rolled).GetString("pm_mut").Split(',', StringSplitOptions.RemoveEmptyEntries), API.GetMutations(rolled));
        // This boar has already rolled during the two seconds above, so pinning is refused and
        // LastError explains why.
        Assert.False(API.ApplyMutations(rolled, new[] { "giant" }, false));
        Assert.Equal("the creature is already rolled (call this in the frame it appears)", API.LastError);

        var applied = new List<string>();
        Action<Character, string[]> seen = (c, ids) => applied.Add(c.name + ":" + string.Join(",", ids));
        API.OnMutationsApplied += seen;
        Character pinned = Host.Spawn("Boar", new Vector3(3f, 0f, 10f));
        // The ids go in mixed case and out of order; they come back lower-case and sorted, and the
        // event fires once with those ids.
        bool ok = API.ApplyMutations(pinned, new[] { "Vampiric", "giant" }, false);
        // The handler is removed before the asserts, so the spawn on the last lines adds nothing
        // to the list.
        API.OnMutationsApplied -= seen;
        Assert.True(ok);
        Assert.Equal(new[] { "giant", "vampiric" }, API.GetMutations(pinned));
        Assert.True(API.HasMutation(pinned, "vampiric"));
        Assert.Equal(new[] { "Boar(Clone):giant,vampiric" }, applied);
        // A fresh boar still refuses an unknown id, so the name check is separate from the rolled
        // check.
        Assert.False(API.ApplyMutations(Host.Spawn("Boar", new Vector3(6f, 0f, 10f)), new[] { "nosuch" }, false));
        Assert.Equal("unknown or switched-off mutation 'nosuch'", API.LastError);
    }
}
