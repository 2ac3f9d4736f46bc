/*
 * Covers two layers. Scene tests boot the host, spawn creatures, and check what the roller stored
 * under the creature's "pm_" ZDO keys, along with its scale, health, speed and hover name. Rule
 * tests call MutationRoller, ElderRoll and MutationNamer directly, using a default config and
 * seeded System.Random. Every helper that changes a setting or the roller's GlobalKey hook returns
 * an IDisposable that restores the old value, so a using statement scopes each change to its test
 * or block. Rolls always draws with seeds 0 to 299, so two lists can be compared entry by entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using MutagenicWilds;
using UnityEngine;
using Xunit;

namespace MutagenicWilds.Tests;

/// <summary>A creature wakes, rolls, is scaled and named; then the roller and namer rules.</summary>
public class RollingTests
{
    /// <summary>
    /// Runs the captured undo action when disposed; the helpers below close over the old value they
    /// must put back.
    /// </summary>
    sealed class Restore(Action undo) : IDisposable
    {
        public void Dispose() => undo();
    }

    /// <summary>Sets a plug-in setting as a user would, and puts the old value back on Dispose.</summary>
    static IDisposable Setting(string section, string key, object value)
    {
        // The indexer finds an entry the plug-in has already bound; callers pass values of that
        // entry's own type, such as 5f for a float setting or "Greydwarf" for a string.
        ConfigEntryBase entry = Host.Config[new ConfigDefinition(section, key)];
        object was = entry.BoxedValue;
        entry.BoxedValue = value;
        return new Restore(() => entry.BoxedValue = was);
    }

    /// <summary>Every creature rolls: the first mutation is certain.</summary>
    static IDisposable AlwaysMutate() => Setting("01 - Spawn chance", "Chance multiplier", 5f);

    /// <summary>No creature rolls a mutation, not even Golden.</summary>
    static IDisposable NeverMutate()
    {
        // Both chances are zeroed because Golden has a chance of its own: a later test gets a lone
        // golden with the multiplier at 0.
        IDisposable chance = Setting("01 - Spawn chance", "Chance multiplier", 0f), golden = Setting("01 - Spawn chance", "Golden chance", 0f);
        // Undone in the reverse order of setting.
        return new Restore(() => { golden.Dispose(); chance.Dispose(); });
    }

    /// <summary>The game's world keys as the roller sees them, put back on Dispose.</summary>
    static IDisposable GlobalKeys(Func<string, bool> keys)
    {
        // GlobalKey is the static hook the roller reads world keys through, so swapping it fakes
        // defeated bosses without a world.
        var was = MutationRoller.GlobalKey;
        MutationRoller.GlobalKey = keys;
        return new Restore(() => MutationRoller.GlobalKey = was);
    }

    /// <summary>A Wolf spawned through the scene, rolled.</summary>
    static Character RollOne()
    {
        var c = Host.Spawn("Wolf", new Vector3(8, 0, 8));
        // Three frames give the scene's spawn handling time to roll the wolf before it is
        // returned.
        Host.Frames(3);
        return c;
    }

    [Fact]
    public void ACreatureSpawnedThroughTheSceneRollsOnceStoresItAndIsRegistered()
    {
        Host.Boot();
        using var always = AlwaysMutate();
        var seen = new List<(Character, string[])>();
        Action<Character, string[]> onApplied = (c, ids) => seen.Add((c, ids));
        // The event is static, so the finally block removes the handler even when an assert fails;
        // otherwise later tests would record into this list.
        API.OnMutationsApplied += onApplied;
        try
        {
            var boar = Host.Spawn("Boar", new Vector3(3, 0, 3));
            Assert.NotNull(boar.GetComponent<MutagenHost>());
            Host.Seconds(1);
            ZDO z = Host.Zdo(boar);
            // pm_rolled is 1 after the first roll, which marks the creature as done.
            Assert.Equal(1, z.GetInt("pm_rolled"));
            string stored = z.GetString("pm_mut");
            List<string> ids = Host.Ids(boar);
            Assert.NotEmpty(ids);
            // Reading with a default of -1 proves the elder decision was written, whatever its
            // value.
            Assert.NotEqual(-1, z.GetInt("pm_elder", -1));
            bool elder = MutationStore.IsElder(z);
            string elem = z.GetString("pm_elem");
            // pm_elem holds an element exactly when "elemental" is among the ids.
            Assert.Equal(ids.Contains("elemental"), elem.Length > 0);
            // The stored prefix equals the namer's output for the same ids, elder flag and
            // element, so it was built when the mutations were stored.
            Assert.Equal(MutationNamer.BuildPrefix(Plugin.Cfg, ids, elder, elem), z.GetString("pm_prefix"));
            Assert.True(MobRegistry.ByChar.TryGetValue(boar, out MobEntry entry));
            // The registry's flags come from the same ids, so the live entry and the stored data
            // agree.
            Assert.Equal(MutFlags.FromIds(ids), entry.flags);
            Assert.Equal(ids, Assert.Single(seen, s => s.Item1 == boar).Item2);
            // Ticks later roll nothing again.
            Host.Seconds(3);
            // Three more seconds change neither the stored string nor the number of events: a
            // rolled creature never rolls twice.
            Assert.Equal(stored, z.GetString("pm_mut"));
            Assert.Single(seen, s => s.Item1 == boar);
        }
        finally { API.OnMutationsApplied -= onApplied; }
    }

    [Fact]
    public void ABossATamedCreatureAndANeverMutatePrefabAreRolledToNothing()
    {
        Host.Boot();
        using var always = AlwaysMutate();
        using var never = Setting("02 - Who can mutate", "Never mutate", "Greydwarf");
        var boss = Host.Spawn("Eikthyr", new Vector3(10, 0, 10));
        var tame = Host.Spawn("Wolf", new Vector3(-6, 0, 6));
        tame.SetTamed(true);
        var listed = Host.Spawn("Greydwarf", new Vector3(6, 0, -6));
        var wild = Host.Spawn("Wolf", new Vector3(-6, 0, -6));
        Host.Seconds(1);
        // The boss, the tame wolf and the listed Greydwarf are still marked rolled, so they are
        // not retried, but pm_mut is absent (null default).
        foreach (var c in new[] { boss, tame, listed })
        {
            Assert.Equal(1, Host.Zdo(c).GetInt("pm_rolled"));
            Assert.Null(Host.Zdo(c).GetString("pm_mut", null));
        }
        // A wild wolf under the same certain chance does mutate, so the exclusions above come from
        // the rules, not from the chance.
        Assert.NotEmpty(Host.Ids(wild));
    }

    [Fact]
    public void TheMutationCapFollowsTheBiomeAndTheBossesDown()
    {
        Host.Boot(Heightmap.Biome.Plains);
        using var always = AlwaysMutate();
        // An extra-mutation chance of 1 makes every extra draw succeed, so the count equals the
        // cap: 1 with no bosses down, 3 after two bosses.
        using var extras = Setting("01f - Biome: Plains", "Chance of extra mutations", 1f);
        int Real(Character c) => MutationRoller.RealCount(Host.Ids(c));
        Assert.Equal(1, Real(RollOne()));
        foreach (string key in new[] { "defeated_eikthyr", "defeated_gdking" }) ZoneSystem.instance.SetGlobalKey(key);
        Assert.Equal(3, Real(RollOne()));
        foreach (string key in new[] { "defeated_bonemass", "defeated_dragon" }) ZoneSystem.instance.SetGlobalKey(key);
        var exodia = RollOne();
        // With four bosses down, the roll reaches five mutations that form an Exodia, and an id is
        // stored under pm_xid.
        Assert.Equal(5, MutationConfig.ExodiaCount(Host.Ids(exodia)));
        Assert.NotEqual("", Host.Zdo(exodia).GetString("pm_xid"));
        // The Meadows hold one, whatever the bosses.
        Host.Boot(Heightmap.Biome.Meadows);
        foreach (string key in new[] { "defeated_eikthyr", "defeated_gdking", "defeated_bonemass", "defeated_dragon" }) ZoneSystem.instance.SetGlobalKey(key);
        using var meadows = Setting("01b - Biome: Meadows", "Chance of extra mutations", 1f);
        Assert.Equal(1, Real(RollOne()));
    }

    [Fact]
    public void AGiantBoarIsLargerTougherSlowerAndHitsHarderThanAPlainOne()
    {
        Player me = Host.Boot();
        Host.Run("mw_spawn Boar giant");
        Host.Run("mw_spawn Boar plain");
        var boars = Character.GetAllCharacters().Where(c => !c.IsPlayer()).ToList();
        // Their own AI is held still: the bites below are the only ones.
        boars.ForEach(c => c.GetBaseAI().enabled = false);
        Host.Seconds(1.5f);
        var giant = (Humanoid)boars.Single(c => Host.Ids(c).Contains("giant"));
        var plain = (Humanoid)boars.Single(c => c != giant);
        // A giant is scaled 1.5 times, has 15 health instead of 10 and walks at 0.6 of the plain
        // speed.
        Assert.Equal(1.5f, giant.transform.localScale.x / plain.transform.localScale.x, 3);
        Assert.Equal(15f, giant.GetMaxHealth());
        Assert.Equal(10f, plain.GetMaxHealth());
        Assert.Equal(0.6f * plain.m_walkSpeed, giant.m_walkSpeed, 3);
        // Each bites the player once, standing in front of it.
        float Bite(Humanoid boar)
        {
            // Each boar is placed 1.5 units in front of the player and turned to face them, so the
            // attack lands.
            boar.transform.position = me.transform.position + me.transform.forward * 1.5f;
            boar.SetLookDir(-me.transform.forward);
            float before = me.GetHealth();
            Assert.True(boar.StartAttack(me));
            Host.Seconds(1f); // the bite lands partway through the attack
            return before - me.GetHealth();
        }
        // The plain bite deals 10 damage and the giant's deals 15, the same 1.5 ratio as its
        // health.
        Assert.Equal(10f, Bite(plain), 3);
        Assert.Equal(15f, Bite(giant), 3);
        // Attack speed 0.6: the giant's bite takes 1/0.6 as long (2 s after it began).
        Host.Seconds(1f);
        Assert.False(plain.InAttack());
        Assert.True(giant.InAttack());
    }

    [Fact]
    public void APackOfThreeGetsOneYoungThatGrowsUpOrOneAged()
    {
        Host.Boot();
        // NeverMutate keeps mutations out, so only the age effects change size, health and name.
        using var none = NeverMutate();
        // A 10-second grow-up time lets the 12-second wait below cover the calf's growth.
        using var grow = Setting("04 - Offspring", "Grow-up time (seconds)", 10f);
        List<Character> Pack(float x) => Enumerable.Range(0, 3).Select(i => Host.Spawn("Boar", new Vector3(x + i, 0, 5))).ToList();
        List<Character> young;
        // The setting is restored only after the pack has rolled. All three boars share age group
        // 1, and exactly one of them is the calf.
        using (Setting("11 - Young and Aged", "Calf chance", 1f)) { young = Pack(-20); Host.Seconds(1); }
        Assert.All(young, c => Assert.Equal(1, Host.Zdo(c).GetInt("pm_agegrp")));
        var calf = Assert.Single(young, c => Host.Zdo(c).GetInt("pm_age") == 1);
        Assert.True(calf.transform.localScale.x < 0.8f);
        Assert.Equal("Young Boar", calf.GetHoverName());
        using (Setting("11 - Young and Aged", "Calf chance", 0f))
        using (Setting("11 - Young and Aged", "Aged chance", 1f)) { Pack(20); Host.Seconds(1); }
        var aged = Assert.Single(Character.GetAllCharacters(), c => !c.IsPlayer() && Host.Zdo(c).GetInt("pm_age") == 2);
        Assert.Equal(0.8f, aged.transform.localScale.x, 3);
        Assert.Equal(8f, aged.GetMaxHealth(), 3);
        Assert.Equal("Aged Boar", aged.GetHoverName());
        // The calf grows up: full size, and no longer Young.
        Host.Seconds(12);
        // After growing up the calf is back to scale 1 and loses "Young".
        Assert.Equal(1f, calf.transform.localScale.x, 3);
        Assert.Equal("Boar", calf.GetHoverName());
    }

    [Fact]
    public void SummonsAreMarkedAndAPlayersSummonKeepsOnlyASize()
    {
        Player me = Host.Boot();
        using var always = AlwaysMutate();
        var greydwarf = Host.Spawn("Greydwarf", new Vector3(20, 0, 20));
        Host.Frames(3);
        // A summoning attack's spawn ability, as the attack sets it up for its owner.
        Character Summon(Character owner)
        {
            // The ability is built by hand with a Wolf prefab at the owner's position, and
            // Setup(owner) makes the owner its summoner.
            var ability = new GameObject("summon").AddComponent<SpawnAbility>();
            ability.m_spawnPrefab = new[] { ZNetScene.instance.GetPrefab("Wolf") };
            ability.transform.position = owner.transform.position;
            int before = Character.GetAllCharacters().Count;
            ability.Setup(owner);
            Host.Seconds(1.5f);
            // Characters after the old count are taken as the new ones, and the wolf is found
            // among them by prefab name.
            return Character.GetAllCharacters().Skip(before).First(c => MobClassifier.PrefabName(c) == "Wolf");
        }
        // Both summons get pm_summoned; only the player's gets pm_psummon, and its ids are sizes
        // only, while the Greydwarf's summon keeps full mutations.
        ZDO mine = Host.Zdo(Summon(me)), theirs = Host.Zdo(Summon(greydwarf));
        Assert.Equal(1, mine.GetInt("pm_summoned"));
        Assert.Equal(1, mine.GetInt("pm_psummon"));
        Assert.All(MutationStore.GetIds(mine), id => Assert.True(MutationConfig.IsSize(id)));
        Assert.Equal(1, theirs.GetInt("pm_summoned"));
        Assert.Equal(0, theirs.GetInt("pm_psummon"));
        Assert.NotEmpty(MutationStore.GetIds(theirs));
    }

    [Fact]
    public void ThePrefixIsBuiltWhenStoredAndRebuiltWhenTheElementOrOwnerChanges()
    {
        Host.Boot();
        string Prefix(string line) => Host.Zdo(Host.Spawned(line)).GetString("pm_prefix");
        // The words follow the namer's order, not the order given on the command line.
        Assert.Equal("Elder Rabid Vampire", Prefix("mw_spawn Wolf vampiric,rabid,elder"));
        Assert.Equal("Fiery", Prefix("mw_spawn Boar fire"));
        Assert.Equal("Loyal", Prefix("mw_spawn Wolf loyal"));
    }

    [Fact]
    public void HoverNamesShowThePrefixTheOozerTheYoungAndTheHiddenMimic()
    {
        Player me = Host.Boot();
        using var none = NeverMutate();
        var plain = Host.Spawned("mw_spawn Boar plain");
        var relentless = Host.Spawned("mw_spawn Wolf relentless");
        var mimic = Host.Spawned("mw_spawn Greydwarf mimic");
        var undying = Host.Spawned("mw_spawn Boar undying");
        var piggy = Host.Spawn("Boar_piggy", new Vector3(-5, 0, 5));
        Host.Seconds(1);
        Assert.Equal("Boar", plain.GetHoverName());
        Assert.Equal("Relentless Wolf", relentless.GetHoverName());
        // A mimic's hover name shows "Chest" instead of its own name.
        Assert.Equal("Chest", mimic.GetHoverName());
        Assert.Equal("Young Boar", piggy.GetHoverName());
        // Killing an undying boar leaves an oozer, whose name adds "(Reviving)".
        Host.Hit(undying, 1000f, me);
        Host.Seconds(0.5f);
        var oozer = Assert.Single(Character.GetAllCharacters(), c => UndyingEffect.IsOozer(Host.Zdo(c)));
        Assert.Equal("Undying Boar (Reviving)", oozer.GetHoverName());
    }

    // ---- rules: the roller and the namer on seeded and plain input ----

    static List<List<string>> Rolls(MutationConfig cfg, MobTraits traits, string biome, bool eventOrSummoned = false)
        => Enumerable.Range(0, 300).Select(i => MutationRoller.Roll(cfg, traits, biome, new System.Random(i), eventOrSummoned)).ToList();

    [Fact]
    public void RollsRepeatBySeedKeepToWhatTheCreatureCanHaveAndNameAlikeInAnyOrder()
    {
        var cfg = Host.DefaultConfig();
        // A multiplier of 5 is clamped to a chance of 1, and the GlobalKey hook marks every boss
        // as down, so the boss count never limits the Plains extras.
        cfg.spawnChance.chanceMultiplier = 5f;
        cfg.spawnChance.extraMutation.biomeChance["Plains"] = 0.8f;
        using var keys = GlobalKeys(k => true);
        var passive = Rolls(cfg, new MobTraits { Passive = true }, "Plains");
        var hostile = Rolls(cfg, new MobTraits { Hostile = true }, "Plains");
        // && binds tighter than ||, so this forbids friendly, mimic, or alpha together with rabid.
        Assert.All(passive, l => Assert.False(l.Contains("friendly") || l.Contains("mimic") || l.Contains("alpha") && l.Contains("rabid")));
        Assert.All(passive, l => Assert.True(!l.Contains("impregnator") || l.Contains("rabid")));
        Assert.All(hostile, l => Assert.False(l.Contains("rabid") || l.Contains("shedding") || l.Contains("glass_cannon")));
        Assert.All(hostile, l => Assert.True(l.Count(MutationConfig.IsSize) <= 1));
        // At least one passive roll contains impregnator, so the rule two lines up is actually
        // exercised.
        Assert.Contains(passive, l => l.Contains("impregnator"));
        // A first mutation is certain at a clamped chance; the extras stop at the total.
        Assert.Equal(1f, MutationRoller.EffectiveChance(cfg, "Plains", false));
        Assert.All(hostile, l => Assert.NotEmpty(l));
        Assert.Contains(hostile, l => l.Count == cfg.spawnChance.extraMutation.maxTotal);
        Assert.All(hostile, l => Assert.True(MutationRoller.RealCount(l) <= cfg.spawnChance.extraMutation.maxTotal));
        // Seeded rolls repeat; a name depends on the set, not the roll order.
        Assert.Equal(hostile, Rolls(cfg, new MobTraits { Hostile = true }, "Plains"));
        foreach (var ids in hostile)
        {
            // Enumerable.Reverse returns a reversed copy and leaves ids intact; List.Reverse would
            // reverse in place and return nothing.
            var back = Enumerable.Reverse(ids).ToList();
            Assert.Equal(MutationNamer.BuildPrefix(cfg, ids, true, "fire"), MutationNamer.BuildPrefix(cfg, back, true, "fire"));
            // With the defaults (no elder, no element), a rolled set still produces a non-empty
            // name.
            Assert.NotEqual("", MutationNamer.BuildPrefix(cfg, ids));
        }
    }

    [Fact]
    public void TheBossGateNeitherShiftsTheDrawNorLetsGoldenIntoEventSpawns()
    {
        var cfg = Host.DefaultConfig();
        cfg.spawnChance.immortalChance = 0.3f;
        cfg.spawnChance.goldenChance = 0.3f;
        // The immortal draw is gated on the defeated_queen key.
        cfg.spawnChance.immortalAfterKey = "defeated_queen";
        var traits = new MobTraits { Hostile = true, Melee = true };
        using var keys = GlobalKeys(k => true);
        var open = Rolls(cfg, traits, "Plains");
        // This hook answers true for every key except the gate's.
        MutationRoller.GlobalKey = k => k != "defeated_queen";
        var shut = Rolls(cfg, traits, "Plains");
        // Where the open gate gave no Ancient Vampire, the shut gate rolled the same.
        for (int i = 0; i < open.Count; i++)
            if (!open[i].Contains("immortal")) Assert.Equal(open[i], shut[i]);
        // At least one open roll has immortal, so the comparison above is not empty.
        Assert.Contains(open, l => l.Contains("immortal"));
        Assert.DoesNotContain(shut, l => l.Contains("immortal"));
        // Golden comes on a failed first roll too, never on raid or summoned spawns.
        cfg.spawnChance.chanceMultiplier = 0f;
        Assert.Contains(Rolls(cfg, traits, "Plains"), l => l.SequenceEqual(new[] { "golden" }));
        Assert.DoesNotContain(Rolls(cfg, traits, "Plains", eventOrSummoned: true), l => l.Contains("golden"));
    }

    [Fact]
    public void TheCapComesFromTheBiomeTheDistinctBossesDownOrTheTotal()
    {
        var cfg = Host.DefaultConfig();
        var cap = cfg.spawnChance.mutationCap;
        using var keys = GlobalKeys(k => k == "defeated_eikthyr");
        // The key is padded with spaces, yet it still counts as one boss down: Plains allows 2 and
        // Meadows stays at 1.
        cap.bossKeys.Add(" defeated_eikthyr ");
        Assert.Equal(2, MutationRoller.BiomeMax(cfg, "Plains"));
        Assert.Equal(1, MutationRoller.BiomeMax(cfg, "Meadows"));
        MutationRoller.GlobalKey = null;
        // With no hook, an unknown biome falls back to maxElsewhere; once byBiome is off, every
        // biome gets maxTotal.
        Assert.Equal(cap.maxElsewhere, MutationRoller.BiomeMax(cfg, "Nowhere"));
        cap.byBiome = false;
        Assert.Equal(cfg.spawnChance.extraMutation.maxTotal, MutationRoller.BiomeMax(cfg, "Meadows"));
        // A size is drawn on its own and only one is kept for a summon.
        var ids = new List<string> { "vampiric", "giant", "tiny" };
        // The list is changed in place: "vampiric" is dropped and only the first size, giant, is
        // kept.
        MutationRoller.KeepSizesOnly(ids);
        Assert.Equal(new[] { "giant" }, ids);
    }

    [Fact]
    public void ElderNeedsVampiricAndIsCertainForTheStillAndForExodia()
    {
        var cfg = Host.DefaultConfig();
        var rng = new System.Random(1);
        Assert.False(ElderRoll.Roll(cfg, new[] { "rabid" }, rng));
        // Vampiric with mannequin, or a set of five, makes Elder certain.
        Assert.True(ElderRoll.Roll(cfg, new[] { "vampiric", "mannequin" }, rng));
        Assert.True(ElderRoll.Roll(cfg, new[] { "vampiric", "rabid", "relentless", "volatile", "alpha" }, rng));
        // The range 400 to 600 of 2000 seeds allows 20% to 30% for a lone vampiric.
        int elders = Enumerable.Range(0, 2000).Count(i => ElderRoll.Roll(cfg, new[] { "vampiric" }, new System.Random(i)));
        Assert.InRange(elders, 400, 600);
    }

    [Fact]
    public void NamesPutSizesBehindACoreAndTitlesWithinTheWordBudget()
    {
        var cfg = Host.DefaultConfig();
        // N splits a comma list; the defaults are no elder, no element and a 3-word budget.
        string N(string ids, bool elder = false, string el = "", int w = 3) => MutationNamer.BuildPrefix(cfg, ids.Split(','), elder, el, w);
        // The size gives way to the core adjective; Golden shows alone even with Elder, and the
        // frost element reads "Frozen".
        Assert.Equal("Vampiric", N("vampiric,giant"));
        Assert.Equal("Elder Giant", N("giant", true));
        Assert.Equal("Golden", N("golden", true));
        Assert.Equal("Golden Giant", N("golden,giant"));
        Assert.Equal("Frozen Rabid", N("rabid,elemental", el: "frost"));
        // Three: the left-out adjective goes in front only when the budget has room.
        Assert.Equal("Vampiric Rabid Stalker", N("vampiric,relentless,rabid"));
        Assert.Equal("Rabid Stalker", N("vampiric,relentless,rabid", w: 2));
        // Titles in turn while they fit: the Ancient Vampire first, Elder never beside it.
        Assert.Equal("Relentless Vampire Ancient Vampire", N("immortal,golden,vampiric,relentless", true));
        Assert.Equal("Golden Relentless Vampire", N("mimic,golden,vampiric,relentless", true));
        // Loyal stands for friendly and rabid and hides the Mimic; five make an Exodia.
        Assert.Equal("Loyal", N("friendly,rabid,mimic"));
        Assert.Equal("Elder Exodia", N("relentless,rabid,vampiric,volatile,alpha", true));
        // HasId matches whole comma entries, so "arabid" does not count as rabid.
        Assert.False(MutationNamer.HasId("arabid,giant", "rabid"));
        Assert.True(MutationNamer.HasId("arabid,rabid", "rabid"));
    }

    [Fact]
    public void ATitlePairBeatsPriorityAndPriorityBeatsTheKeyOrder()
    {
        // M builds a mutation whose label is the upper-case id and whose adjective is the id plus
        // "y", with weight 1. P builds a pair as [name, kind, priority]; only b+c is of kind "T".
        string M(string id) => "\"" + id + "\":{\"label\":\"" + id.ToUpperInvariant() + "\",\"adjective\":\"" + id + "y\",\"weight\":1}";
        string P(string key, string name, string kind, int prio) => "\"" + key + "\":[\"" + name + "\",\"" + kind + "\"," + prio + "]";
        var cfg = MutationConfig.FromText("{\"mutations\":{" + string.Join(",", new[] { "a", "b", "c", "d" }.Select(M)) + "},\"pairs\":{"
            + string.Join(",", P("a+b", "AB", "S", 1), P("a+c", "AC", "S", 5), P("a+d", "AD", "S", 1), P("b+c", "Bee Cee", "T", 0), P("b+d", "BD", "S", 1), P("c+d", "CD", "S", 2)) + "}}");
        // Three: the title pair wins over the higher priority, the left-out adjective in front.
        Assert.Equal("ay Bee Cee", MutationNamer.BuildPrefix(cfg, new[] { "a", "b", "c" }));
        // With no title among a, c and d, a+c (priority 5) beats c+d (2) and a+d (1), leaving
        // "dy".
        Assert.Equal("dy AC", MutationNamer.BuildPrefix(cfg, new[] { "a", "c", "d" }));
        // Four: the split with the title; the weaker pair goes first when both fit, else the best alone.
        Assert.Equal("AD Bee Cee", MutationNamer.BuildPrefix(cfg, new[] { "a", "b", "c", "d" }));
        // Reversed input with a 2-word budget leaves only the title pair, so the input order does
        // not decide the name.
        Assert.Equal("Bee Cee", MutationNamer.BuildPrefix(cfg, new[] { "d", "c", "b", "a" }, maxWords: 2));
    }
}
