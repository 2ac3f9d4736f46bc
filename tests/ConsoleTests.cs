/*
 * Drives each mw_ console command in a booted game and checks three things: the text it answers
 * with, the log lines it writes and the world it leaves behind. Every test calls Host.Boot first,
 * so each one starts from a fresh world with the player at the spawn point. Lines splits a reply
 * that spans several lines. Creatures gathers the non-player characters that the spawn commands
 * leave behind, so counts cover only what a test made.
 */
using System.Linq;
using System.Text.RegularExpressions;
using MutagenicWilds;
using UnityEngine;
using Xunit;

namespace MutagenicWilds.Tests;

/// <summary>The console commands, typed into the game's console after a plain start.</summary>
public class ConsoleTests
{
    /// <summary>
    /// Splits on '\n' alone. The length check in the list test relies on the reply having no
    /// trailing newline, since Split would then add an empty last entry.
    /// </summary>
    private static string[] Lines(string line) => Host.Run(line).Split('\n');

    /// <summary>
    /// A destroyed Unity object compares equal to null, so the null check drops creatures removed
    /// earlier in the test. Leaving out the player keeps every count to spawned creatures.
    /// </summary>
    private static Character[] Creatures() => Character.GetAllCharacters().Where(c => c != null && !c.IsPlayer()).ToArray();

    [Fact]
    public void CommandsAreRegisteredWhenTheWorldLoads()
    {
        // The mark is taken before the boot, so the log search sees only what this boot wrote and
        // a registration line from an earlier test cannot satisfy it.
        int mark = Host.Mark();
        Host.Boot();
        // The pattern accepts either registration path and either outcome, so it passes whether
        // the commands were added on this load or were found already in place.
        Assert.Contains(Host.LogSince(mark), l => Regex.IsMatch(l,
            @"Debug commands \((world load|InitTerminal)\): (registered|already there), console knows \d+ commands, mw_list present: True"));
        // Reads the terminal's static commands table by reflection. This confirms that each name
        // is really registered, not only that the log line claimed it.
        var table = (System.Collections.IDictionary)HarmonyLib.AccessTools.Field(typeof(Terminal), "commands").GetValue(null);
        foreach (string cmd in new[] { "mw_list", "mw_spawn", "mw_food", "mw_clear", "mw_blast", "mw_book", "mw_fx", "mw_sound", "mw_stats", "mw_scan" })
            Assert.True(table.Contains(cmd), cmd);
    }

    [Fact]
    public void ListPrintsEveryMutationWithWeightAndLabel()
    {
        Host.Boot();
        string[] lines = Lines("mw_list");
        Assert.Equal("Mutation ids (weight):", lines[0]);
        // The reply is one header plus one line per id, hence Count + 1. Each line is two spaces,
        // the id, the weight in brackets and the label, which for diplomat reads Warden.
        Assert.Equal(Plugin.Cfg.OrderedIds.Count() + 1, lines.Length);
        Assert.Contains("  giant  (6)  Giant", lines);
        Assert.Contains("  diplomat  (8)  Warden", lines);
    }

    [Fact]
    public void SpawnMakesTheAskedCreaturesOrSaysWhatIsWrong()
    {
        Host.Boot();
        // After the prefab come the mutation id, the level and the count: "vampiric 2 3" gives
        // three boars at level 2, each carrying only vampiric.
        Assert.Equal("spawned 3 x Boar (vampiric)", Host.Run("mw_spawn Boar vampiric 2 3"));
        Character[] boars = Creatures();
        Assert.Equal(3, boars.Length);
        Assert.All(boars, b => Assert.Equal(2, b.GetLevel()));
        Assert.All(boars, b => Assert.Equal(new[] { "vampiric" }, API.GetMutations(b)));
        // Neither error reply spawns anything, which the final count of three confirms.
        Assert.Equal("mw_spawn: unknown or disabled mutation 'nosuch' (mw_list shows the ids)", Host.Run("mw_spawn Boar nosuch"));
        Assert.Equal("mw_spawn: no creature prefab called 'Nosuch'", Host.Run("mw_spawn Nosuch"));
        Assert.Equal(3, Creatures().Length);
    }

    [Fact]
    public void FoodNamesTheBreedingFood()
    {
        Host.Boot();
        Assert.Equal("Boar (biomes 1): Raspberry, Blueberries, Carrot", Host.Run("mw_food Boar"));
    }

    [Fact]
    public void ClearRemovesNearbyWildCreaturesWithoutDropsAndTheDropsLying()
    {
        Player me = Host.Boot();
        Host.Run("mw_spawn Boar giant");
        // dist=50 places the plain boar beyond the 40 m radius, so only the giant near the player
        // is removed and one creature remains.
        Host.Run("mw_spawn Boar plain 1 1 dist=50");
        // A loose Wood item beside the player is the single drop that the second reply line
        // counts.
        Object.Instantiate(ObjectDB.instance.GetItemPrefab("Wood"), me.transform.position + Vector3.right, Quaternion.identity);
        string[] said = Lines("mw_clear");
        Assert.Equal("removed 1 creature(s) within 40m (no drops; tames, Loyals, bosses and traders are left alone)", said[0]);
        Assert.Equal("Removed item drops: 1", said[1]);
        // One frame passes so the destroyed boar is gone before counting. The game's own
        // removedrops then finds nothing, showing that mw_clear already took the drops.
        Host.Frames(1);
        Assert.Single(Creatures());
        Assert.Equal("Removed item drops: 0", Host.Run("removedrops"));
    }

    [Fact]
    public void BlastArmsTheNearestVolatileWhichGoesOffInFiveSeconds()
    {
        Host.Boot();
        Host.Run("mw_spawn Boar volatile");
        Host.Seconds(2);
        int mark = Host.Mark();
        // Arming takes the nearest volatile creature. The six seconds that follow cover the
        // five-second fuse, so the blast line is in the log by the time it is searched.
        Assert.Matches(@"^mw_blast: Boar \d+\.\d m away will go off in 5 s with a blast of 60 \(reach \d+\.\d m\)", Host.Run("mw_blast"));
        Host.Seconds(6);
        Assert.Contains(Host.LogSince(mark), l => l.Contains("Volatile: Boar blast 60.0 at"));
    }

    [Fact]
    public void BookGivesRevealsWipesAndOpens()
    {
        Player me = Host.Boot();
        // give puts the book in the inventory, reveal fills the record, reset empties it and a
        // bare mw_book opens the window. Closing it at the end leaves later tests with no open
        // window.
        Assert.StartsWith("Compendium: a new Mutation Compendium is in your inventory", Host.Run("mw_book give"));
        Assert.True(CompendiumItem.HasBook(me));
        Assert.Matches(@"^Compendium: everything revealed, all mutations, pairs and combos \(\d+ entries\)$", Host.Run("mw_book reveal"));
        Assert.True(CompendiumStore.Get(me).Count > 0);
        Assert.Equal("Compendium: record wiped", Host.Run("mw_book reset"));
        Assert.Equal(0, CompendiumStore.Get(me).Count);
        Host.Run("mw_book");
        Assert.True(CompendiumWindow.IsOpen);
        CompendiumWindow.Close();
    }

    [Fact]
    public void FxListsAndPlaysEffectPrefabs()
    {
        Host.Boot();
        string[] lines = Lines("mw_fx list blob");
        // The count in the header is checked against the reply itself: it must equal the number of
        // lines after the header.
        Assert.Equal((lines.Length - 1) + " prefabs contain 'blob':", lines[0]);
        Assert.All(lines.Skip(1), l => Assert.Contains("blob", l.ToLowerInvariant()));
        Assert.Contains("  vfx_blob_death", lines);
        Assert.Equal("playing vfx_blob_death", Host.Run("mw_fx play vfx_blob_death"));
        Assert.Equal("no effect prefab called 'nosuch'", Host.Run("mw_fx play nosuch"));
    }

    [Fact]
    public void SoundPlaysTheModsCuesFromTheCreaturesOwnSounds()
    {
        Host.Boot();
        int mark = Host.Mark();
        // Each cue borrows an existing creature sound: undying uses the oozer's splash, and mimic
        // uses the call of the prefab named. The log then shows which sfx prefab was picked, and
        // only its prefix is checked.
        Assert.Equal("undying: playing the Oozer's own splash", Host.Run("mw_sound undying"));
        Assert.Equal("mimic reveal: playing the Wolf's own call", Host.Run("mw_sound mimic Wolf"));
        Assert.Equal("mw_sound: no creature prefab called 'Nosuch'", Host.Run("mw_sound mimic Nosuch"));
        string[] log = Host.LogSince(mark);
        Assert.Contains(log, l => l.Contains("Sound cue 'undying to oozer (BlobElite)': plays sfx_blobelite_"));
        Assert.Contains(log, l => l.Contains("Sound cue 'mimic reveal (Wolf)': plays sfx_wolf_"));
    }

    [Fact]
    public void StatsCountsTheLoadedMutatedCreatures()
    {
        Host.Boot();
        Host.Run("mw_spawn Boar vampiric 1 2 dist=20");
        Host.Run("mw_spawn Boar diplomat 1 1 dist=8");
        Host.Seconds(1);
        string[] lines = Lines("mw_stats");
        // Two vampiric boars and one diplomat make three mutated creatures, which fits the
        // by-mutation line below: Vampiric 2, Warden 1.
        Assert.Equal("Mutagenic Wilds 0.9.4: 3 mutated creature(s) loaded, 0 companion(s), 1 diplomat(s)", lines[0]);
        Assert.Equal("  by mutation: Vampiric 2, Warden 1", lines[1]);
        Assert.Contains(lines, l => l.StartsWith("  effect messages: "));
    }

    [Fact]
    public void ScanListsMutatedCreaturesAndCountsUnrolledOnes()
    {
        Player me = Host.Boot();
        Host.Run("mw_spawn Boar vampiric,giant");
        // A boar placed with Host.Spawn gets none of mw_spawn's preset mutations, so the scan
        // counts it as not rolled yet. Ids in the scan line are sorted.
        Host.Spawn("Boar", me.transform.position + new Vector3(6f, 0f, 0f));
        string[] lines = Lines("mw_scan");
        Assert.Matches(@"^  Boar  \d+m  \[giant, vampiric\]  ""(Elder )?Vampiric""$", lines[0]);
        Assert.Equal("2 creatures within 40m: 1 mutated, 1 not rolled yet", lines[1]);
    }
}
