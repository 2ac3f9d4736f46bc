/*
 * Checks the items, recipes, status effects, loot changes and Compendium record that the mod adds.
 * Most tests boot the game, look prefabs up in ObjectDB and ZNetScene, spawn creatures with
 * console commands and advance time. They then read the player's pm_compendium custom data,
 * creature ZDO keys and HUD messages. The tests after the rules marker need no world: they pass
 * fixed ids, numbers and seeds from a default config to the rule classes and compare exact
 * results.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using MutagenicWilds;
using UnityEngine;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;
using Xunit;

namespace MutagenicWilds.Tests;

/// <summary>Items, loot, the Compendium and first finds, driven from the real start.</summary>
public class ItemsTests
{
    /// <summary>
    /// Every Crafted item must have exactly one recipe. Made items come from smelting, fermenting
    /// or drops and are checked only for registration.
    /// </summary>
    static readonly string[] Crafted = { "pm_ArrowAllblack", "pm_BoltAllblack", "pm_SwordAllblack", "pm_SpearAllblack",
        "pm_KinSlayer", "pm_MutationCompendium", "pm_MeadBaseMorningAfter", "pm_MeadBasePillowTalk" };
    static readonly string[] Made = { "pm_AllblackBlood", "pm_Allblack", "pm_ChildfreePotion", "pm_FreyjasFrenzy" };

    /// <summary>
    /// Returns an item prefab's shared data object. The deep-copy check compares these objects by
    /// reference.
    /// </summary>
    static ItemDrop.ItemData.SharedData Shared(ObjectDB db, string name) => db.GetItemPrefab(name).GetComponent<ItemDrop>().m_itemData.m_shared;

    /// <summary>
    /// Adds up the amounts of every entry for the item, since a drop list can name the same prefab
    /// more than once.
    /// </summary>
    static int Count(List<KeyValuePair<GameObject, int>> drops, string item)
        => drops.Where(d => d.Key.name == item).Sum(d => d.Value);

    [Fact]
    public void J67_ItemsRecipesAndStatusesAreRegisteredAsDeepCopies()
    {
        Host.Boot();
        ObjectDB db = ObjectDB.instance;
        foreach (string name in Crafted.Concat(Made))
        {
            Assert.NotNull(db.GetItemPrefab(name));
            // Both registries must hold the same instance, so the item exists once rather than as
            // two separately built prefabs.
            Assert.Same(db.GetItemPrefab(name), ZNetScene.instance.GetPrefab(name));
        }
        foreach (string name in Crafted) Assert.Single(db.m_recipes, r => r.m_item.name == name);
        foreach (string se in new[] { "SE_Childfree", "SE_FreyjasFrenzy", "SE_Pregnant" })
            Assert.NotNull(db.GetStatusEffect(se.GetStableHashCode()));
        // The clone's data changed, the donor's did not.
        var donor = Shared(db, "SwordSilver");
        var sword = Shared(db, "pm_SwordAllblack");
        // A separate shared-data object is what keeps the donor intact. If the data were shared,
        // the clone's zero spirit damage would also have wiped the donor's 20.
        Assert.NotSame(donor, sword);
        Assert.Equal("$item_swordsilver", donor.m_name);
        Assert.Equal(20f, donor.m_damages.m_spirit);
        Assert.Equal(0f, sword.m_damages.m_spirit);
        Assert.Equal("SwordSilver", db.GetItemPrefab("SwordSilver").name);

        // A database that takes over the game's own (CopyOtherDB, as the main menu does) gets them too.
        var content = new GameObject("content");
        // The holder is made inactive first, so Unity does not run the new ObjectDB's Awake when
        // the component is added.
        content.SetActive(false);
        GameContent.FillDB(content.AddComponent<ObjectDB>());
        var menu = new GameObject("menu").AddComponent<ObjectDB>();
        menu.CopyOtherDB(content.GetComponent<ObjectDB>());
        Assert.NotNull(menu.GetItemPrefab("pm_MutationCompendium"));
        Assert.Contains(menu.m_recipes, r => r.m_item.name == "pm_KinSlayer");
        // Both test databases are destroyed and the static instance is set back, so later tests
        // read the game's own database.
        Object.DestroyImmediate(menu.gameObject);
        Object.DestroyImmediate(content);
        ObjectDB.instance = db;
    }

    [Fact]
    public void J68_AnElderDropsBloodFurnacesSmeltItAndTheBarMakesTheWeapons()
    {
        int mark = Host.Mark();
        Host.Boot();
        // The mark taken before the boot limits this check to the registration line written during
        // this start.
        Assert.Contains(Host.LogSince(mark), l => l.Contains("Allblack: items registered"));
        // Taught once, however many worlds load.
        Assert.Single(ZNetScene.instance.GetPrefab("smelter").GetComponent<Smelter>().m_conversion,
            c => c.m_from.name == "pm_AllblackBlood" && c.m_to.name == "pm_Allblack");
        // Only the smelter learns to turn blood into the bar; the charcoal kiln, which also uses a
        // Smelter component, must not.
        Assert.DoesNotContain(ZNetScene.instance.GetPrefab("charcoal_kiln").GetComponent<Smelter>().m_conversion, c => c.m_from.name == "pm_AllblackBlood");
        var arrows = ObjectDB.instance.m_recipes.Single(r => r.m_item.name == "pm_ArrowAllblack");
        // One bar yields ten arrows, while the sword costs twenty bars.
        Assert.Equal(10, arrows.m_amount);
        Assert.Equal(1, arrows.m_resources.Single(q => q.m_resItem.name == "pm_Allblack").m_amount);
        Assert.Equal(20, ObjectDB.instance.m_recipes.Single(r => r.m_item.name == "pm_SwordAllblack").m_resources.Single(q => q.m_resItem.name == "pm_Allblack").m_amount);
        var sword = ObjectDB.instance.GetItemPrefab("pm_SwordAllblack").GetComponent<ItemDrop>().m_itemData;
        // The tooltip of the sword's item data must carry the mod's extra damage line.
        Assert.Contains("Allblack damage:", ItemDrop.ItemData.GetTooltip(sword, 1, false, 0f, -1, true));

        var elder = Host.Spawned("mw_spawn Greydwarf vampiric,elder");
        // 5000 damage kills the spawned Elder vampire. Nine seconds then give it time to die and
        // drop its loot, and the destroyed object compares equal to null.
        Host.Hit(elder, 5000f);
        Host.Seconds(9);
        Assert.True(elder == null);
        Assert.Contains(Object.FindObjectsOfType<ItemDrop>(), d => d.name.StartsWith("pm_AllblackBlood"));
    }

    [Fact]
    public void J69_TheKinSlayerKillsAnOwnCompanionInOneBlow()
    {
        Player me = Host.Boot();
        var wolf = Host.Spawned("mw_spawn Wolf loyal");
        me.UseItem(null, Host.Give(me, "KnifeButcher"), false);
        // The same 10-point hit leaves the wolf alive with a butcher knife but kills it with the
        // KinSlayer, so the weapon decides, not the damage.
        Host.Hit(wolf, 10f, me);
        Host.Frames(2);
        Assert.False(wolf.IsDead());
        me.UseItem(null, Host.Give(me, "pm_KinSlayer"), false);
        Host.Hit(wolf, 10f, me);
        Host.Frames(2);
        // Within two frames the wolf may already be destroyed or only marked dead, so both count.
        Assert.True(wolf == null || wolf.IsDead());
    }

    [Fact]
    public void J70_TheMeadBasesFermentIntoThePotionsAndThePotionGivesItsStatus()
    {
        Player me = Host.Boot();
        var fermenter = ZNetScene.instance.GetPrefab("fermenter").GetComponent<Fermenter>();
        foreach (var (from, to) in new[] { ("pm_MeadBaseMorningAfter", "pm_ChildfreePotion"), ("pm_MeadBasePillowTalk", "pm_FreyjasFrenzy") })
            Assert.Equal(6, fermenter.m_conversion.Single(c => c.m_from.name == from && c.m_to.name == to).m_producedItems);
        var childfree = ObjectDB.instance.m_recipes.Single(r => r.m_item.name == "pm_MeadBaseMorningAfter");
        Assert.Equal("piece_cauldron", childfree.m_craftingStation.name);
        // The resources are joined in recipe order, so both the amounts and their order must
        // match.
        Assert.Equal("Honey:8,Dandelion:4", string.Join(",", childfree.m_resources.Select(q => q.m_resItem.name + ":" + q.m_amount)));
        Assert.Equal("Honey:10,Cloudberry:6,Thistle:4", string.Join(",", ObjectDB.instance.m_recipes
            .Single(r => r.m_item.name == "pm_MeadBasePillowTalk").m_resources.Select(q => q.m_resItem.name + ":" + q.m_amount)));
        me.UseItem(null, Host.Give(me, "pm_FreyjasFrenzy"), false);
        Assert.True(me.GetSEMan().HaveStatusEffect("SE_FreyjasFrenzy".GetStableHashCode()));
    }

    [Fact]
    public void J71_MutatedDropsAreScaledYoungHalvedAndGoldenAddsCoins()
    {
        Host.Boot();
        var plain = Host.Spawned("mw_spawn Troll plain").GetComponent<CharacterDrop>();
        var giant = Host.Spawned("mw_spawn Troll giant").GetComponent<CharacterDrop>();
        // The same seed before each drop roll gives the plain and the giant troll identical random
        // choices, so their coin counts differ only by the giant's scaling. For example, 10 plain
        // coins must become 15 or 16.
        Random.InitState(7);
        int coins = Count(plain.GenerateDropList(), "Coins");
        Random.InitState(7);
        int more = Count(giant.GenerateDropList(), "Coins");
        Assert.InRange(more, (int)(coins * 1.5f), (int)(coins * 1.5f) + 1);
        // Setting pm_age to 1 makes the plain troll young. With the same seed its coins halve, so
        // 10 would become 5 or 6.
        Host.Zdo(plain).Set("pm_age", 1);
        Random.InitState(7);
        Assert.InRange(Count(plain.GenerateDropList(), "Coins"), coins / 2, coins / 2 + 1);
        var golden = Host.Spawned("mw_spawn Boar golden").GetComponent<CharacterDrop>();
        // No seed is needed here, because golden coins must reach at least 100 whatever the roll.
        Assert.True(Count(golden.GenerateDropList(), "Coins") >= 100);
    }

    [Fact]
    public void J72_ASheddingCreatureDropsItsItemOnItsTimer()
    {
        Host.Boot();
        var deer = Host.Spawned("mw_spawn Deer shedding");
        Host.Frames(2, 1f);
        long next = Host.Zdo(deer).GetLong("pm_shed_next");
        // After spawning, the next shed time must lie between 85 and 300 seconds from the network
        // clock's now.
        Assert.InRange(next - (long)ZNet.instance.GetTimeSeconds(), 85, 300);
        Assert.DoesNotContain(Object.FindObjectsOfType<ItemDrop>(), d => d.name.StartsWith("DeerHide"));
        // Sixty-five steps of five seconds cover more than the 300-second upper bound, so the
        // first shed must have happened. The new timer must lie more than 200 seconds beyond the
        // first.
        Host.Frames(65, 5f);
        Assert.Contains(Object.FindObjectsOfType<ItemDrop>(), d => d.name.StartsWith("DeerHide"));
        Assert.True(Host.Zdo(deer).GetLong("pm_shed_next") > next + 200);
    }

    [Fact]
    public void J73_TheCompendiumIsCraftedAtTheWorkbenchFromTheItemsSettings()
    {
        Host.Boot();
        var recipe = ObjectDB.instance.m_recipes.Single(r => r.m_item.name == "pm_MutationCompendium");
        Assert.Equal("piece_workbench", recipe.m_craftingStation.name);
        // The recipe, written as Item:amount pairs joined by commas in recipe order, must equal
        // the config setting exactly.
        Assert.Equal(Plugin.CompendiumIngredients.Value, string.Join(",", recipe.m_resources.Select(q => q.m_resItem.name + ":" + q.m_amount)));
        // Starting the log search at 0 searches every line logged so far, not only this test's
        // lines.
        Assert.Contains(Host.LogSince(0), l => l.Contains("Mutation Compendium recipe: 5 Wood, 5 Resin, 2 LeatherScraps"));
        // The book prefab is also reachable under the name mw_book, which the console commands
        // use.
        Assert.Same(ObjectDB.instance.GetItemPrefab("pm_MutationCompendium"), ZNetScene.instance.GetPrefab("mw_book"));
        // A stack size of one keeps each book a single item.
        Assert.Equal(1, Shared(ObjectDB.instance, "pm_MutationCompendium").m_maxStackSize);
    }

    [Fact]
    public void J74_ACreatureInRangeAndSightIsRecordedAndAnnouncedOnlyWithTheBook()
    {
        Player me = Host.Boot();
        Host.Spawned("mw_spawn Greydwarf vampiric");
        // dist=40 puts the undying Greydwarf too far away, so only the near vampiric one enters
        // the record.
        Host.Spawned("mw_spawn Greydwarf undying dist=40");
        // Messages shown before this point are skipped, so only new announcements are searched.
        int shown = MessageHud.instance.m_messages.Count;
        Host.Seconds(2);
        string record = me.m_customData["pm_compendium"];
        Assert.Contains("m:vampiric", record);
        Assert.DoesNotContain("m:undying", record);
        // Without the book, a find is still written to the record but no Compendium message
        // appears.
        Assert.DoesNotContain(MessageHud.instance.m_messages.Skip(shown), m => m.m_text.StartsWith("Compendium"));
        Host.Run("mw_book give");
        Host.Spawned("mw_spawn Troll giant");
        Host.Seconds(2);
        Assert.Contains("m:giant", me.m_customData["pm_compendium"]);
        Assert.Contains(MessageHud.instance.m_messages.Skip(shown), m => m.m_text.StartsWith("Compendium: ") && m.m_text.Contains("Giant"));
    }

    static void Press(KeyCode key)
    {
        // The key is held for one frame and released for one, so the game sees a full press and
        // release.
        Input.SimulateKeyDown(key);
        Host.Frames(1);
        Input.SimulateKeyUp(key);
        Host.Frames(1);
    }

    [Fact]
    public void J75_UsingTheBookOrPressingKOpensTheWindowAndKClosesIt()
    {
        Player me = Host.Boot();
        Press(KeyCode.K);
        Assert.False(CompendiumWindow.IsOpen);
        Host.Run("mw_book give");
        var book = me.GetInventory().GetAllItems().Single(CompendiumItem.IsCompendium);
        // Using the book opens the window and leaves the book in the inventory.
        me.UseItem(null, book, true);
        Assert.True(CompendiumWindow.IsOpen);
        Assert.Contains(book, me.GetInventory().GetAllItems());
        // K toggles the window: it closes the open window, and a second press opens it again.
        // Escape also closes it.
        Press(KeyCode.K);
        Assert.False(CompendiumWindow.IsOpen);
        Press(KeyCode.K);
        Assert.True(CompendiumWindow.IsOpen);
        Press(KeyCode.Escape);
        Assert.False(CompendiumWindow.IsOpen);
    }

    [Fact]
    public void J76_TheWindowBuildsItsPagesFromTheRecord()
    {
        Host.Boot();
        // A reset before opening makes the window start with nothing found.
        Host.Run("mw_book reset");
        Host.Run("mw_book open");
        Host.Frames(1);
        Assert.True(Menu.IsVisible());
        // Traverse reads the private fields of the single open window, so these field names must
        // match the window's own.
        var w = Traverse.Create(Object.FindObjectsOfType<CompendiumWindow>().Single());
        int all = CompendiumRules.RegularIds(Plugin.Cfg).Length;
        // _regular lists every regular id whether found or not, while _foundMutations counts only
        // the recorded ones.
        Assert.Equal(all, w.Field<string[]>("_regular").Value.Length);
        Assert.Equal(0, w.Field<int>("_foundMutations").Value);
        Host.Run("mw_book reveal");
        Host.Frames(1);
        Assert.Equal(all, w.Field<int>("_foundMutations").Value);
        Assert.True(w.Field<int>("_pairsP").Value > 0);
        // After a full reveal, the found pairs equal the possible pairs.
        Assert.Equal(w.Field<int>("_pairsP").Value, w.Field<int>("_pairsF").Value);
        // The Advanced toggle, once clicked, is written to the setting on the next layout pass.
        w.Field("_pendAdv").SetValue(true);
        Host.Frames(1);
        Assert.True(Plugin.CompendiumAdvanced.Value);
        // The setting is put back and the window closed, so later tests start with Advanced off
        // and the menu hidden.
        Plugin.CompendiumAdvanced.Value = false;
        CompendiumWindow.Close();
        Assert.False(Menu.IsVisible());
    }

    /// <summary>
    /// One spawn command gives a single troll five mutations, which the record keeps as an x:
    /// token.
    /// </summary>
    const string Exodia = "mw_spawn Troll giant,moronic,relentless,vampiric,alpha";

    [Fact]
    public void J77_TheRecordKeepsTokensRevealsAndResets()
    {
        Player me = Host.Boot();
        var troll = Host.Spawned(Exodia);
        Host.Seconds(2);
        // The record is one string of semicolon-separated tokens whose prefix gives the kind: m:
        // mutation, c: combo, x: Exodia, u: unique.
        string[] tokens = me.m_customData["pm_compendium"].Split(';');
        Assert.Contains("m:vampiric", tokens);
        Assert.Contains(tokens, t => t.StartsWith("c:") && t.Contains("moronic+relentless"));
        // The x: token starts with the troll's pm_xid value followed by '|'.
        Assert.Contains(tokens, t => t.StartsWith("x:" + Host.Zdo(troll).GetString("pm_xid") + "|"));
        string said = Host.Run("mw_book reveal");
        // Reveal adds unique tokens such as u:golden, and the entry count in its reply equals the
        // store's count.
        Assert.Contains("u:golden", me.m_customData["pm_compendium"].Split(';'));
        Assert.Contains("(" + CompendiumStore.Get(me).Count + " entries)", said);
        Host.Run("mw_book reset");
        // Reset leaves the key holding an empty string rather than removing it.
        Assert.Equal("", me.m_customData["pm_compendium"]);
    }

    [Fact]
    public void J78_TheFirstFindOnASinglePlayerWorldIsSavedAndAnnounced()
    {
        Host.Boot();
        // A random suffix gives a world name with no first-finds file from an earlier run.
        string world = "Finds" + Guid.NewGuid().ToString("N").Substring(0, 6);
        Player me = GameWorld.Start(world);
        Host.Frames(2);
        int shown = MessageHud.instance.m_messages.Count;
        Host.Spawned("mw_spawn Greydwarf relentless,vampiric");
        Host.Seconds(3);
        // The file for a world is named after its world name and world uid. Each line starts with
        // the token, a tab, the finder's name and another tab.
        string file = Path.Combine(BepInEx.Paths.ConfigPath, "MutagenicWilds", "firstfinds", world + "_" + ZNet.instance.GetWorldUID() + ".txt");
        Assert.Contains("c:relentless+vampiric\tPlayer\t", File.ReadAllText(file));
        Assert.Contains(MessageHud.instance.m_messages.Skip(shown), m => m.m_text.StartsWith("You are the first on this world to find "));
    }

    [Fact]
    public void J79_AnExodiasDeathMarksItSlain()
    {
        Player me = Host.Boot();
        var troll = Host.Spawned(Exodia);
        Host.Seconds(2);
        string key = Host.Zdo(troll).GetString("pm_xid");
        // slain stays 0 while the Exodia lives. The killing hit sets it above 0, both in the store
        // and in the saved custom data.
        Assert.Equal(0, CompendiumStore.Get(me).Exodias().Single(e => e.key == key).slain);
        Host.Hit(troll, 1e6f);
        Host.Frames(2);
        Assert.True(CompendiumStore.Get(me).Exodias().Single(e => e.key == key).slain > 0);
        // Parse gives null for tokens that are not Exodias, so nulls are filtered out before
        // matching the key.
        var saved = me.m_customData["pm_compendium"].Split(';').Select(ExodiaRecord.Parse).Single(e => e != null && e.key == key);
        Assert.True(saved.slain > 0);
    }

    // ---- rules ----

    [Fact]
    public void CompendiumRulesCountOnlyCompatibleSetsAndShortenNames()
    {
        var cfg = Host.DefaultConfig();
        string[] ids = CompendiumRules.ComboIds(cfg);
        int pairs = 0;
        // Counts every unordered pair (a < b) of combo ids that the config allows. CountPossible
        // with size 2 must give the same number, and size 1 must give 0.
        for (int a = 0; a < ids.Length; a++)
            for (int b = a + 1; b < ids.Length; b++)
                if (cfg.ExactPairPossible(ids[a], ids[b])) pairs++;
        Assert.Equal(pairs, CompendiumRules.CountPossible(cfg, 2));
        Assert.Equal(0, CompendiumRules.CountPossible(cfg, 1));
        var threes = new List<string>();
        CompendiumRules.ForEachSet(cfg, 3, set => threes.Add(string.Join("+", set)));
        // ForEachSet yields each three-set once and never puts friendly and rabid together.
        Assert.Equal(threes.Count, threes.Distinct().Count());
        Assert.DoesNotContain(threes, t => t.Contains("friendly") && t.Contains("rabid"));
        Assert.False(CompendiumRules.Compatible(cfg, new[] { "vampiric", "friendly", "rabid" }));
        // PairsFor also lists partners that cannot pair, with valid false and no name.
        var rabid = CompendiumRules.PairsFor(cfg, "friendly").Single(r => r.other == "rabid");
        Assert.False(rabid.valid);
        Assert.Null(rabid.name);
        Assert.Empty(CompendiumRules.PartnersOf(cfg, "giant"));
        // ShortName fits the text within the limit, dots included. "Glass Cannon Wolf" at 10 keeps
        // 7 characters plus "...". At 9 the kept "Glass " loses its trailing space, giving 8
        // characters. At 3 no text fits beside the dots, so the name comes back whole.
        Assert.Equal("Glass C...", CompendiumRules.ShortName("Glass Cannon Wolf", 10));
        Assert.Equal("Glass...", CompendiumRules.ShortName("Glass Cannon", 9));
        Assert.Equal("Glass Cannon", CompendiumRules.ShortName("Glass Cannon", 3));
    }

    [Fact]
    public void CompendiumRulesTextsQuoteTheConfigAndFallBack()
    {
        var cfg = Host.DefaultConfig();
        // Plain text carries no › marker. The advanced text quotes giant's loot as 150% and shows
        // no loot line for rabid.
        Assert.DoesNotContain("›", CompendiumRules.Describe(cfg, "giant", false));
        Assert.Contains("Loot 150%", CompendiumRules.Describe(cfg, "giant", true));
        Assert.DoesNotContain("Loot", CompendiumRules.Describe(cfg, "rabid", true));
        Assert.Equal("Day 3, 12:00", CompendiumRules.ClockText(900, 3, 0));
        var alive = new ExodiaRecord { key = "k", ids = new[] { "golden", "vampiric", "friendly", "rabid" }, found = 60 };
        string detail = CompendiumRules.ExodiaDetail(cfg, alive, s => s.ToString());
        // Carried ids are listed as Vampiric, the loyal title that friendly and rabid make
        // together, then golden's label. With slain at 0 the text ends with "Not confirmed
        // slain.".
        Assert.StartsWith("Carried: Vampiric, " + NameBook.LoyalTitle(cfg) + ", " + cfg.mutations["golden"].label, detail);
        Assert.EndsWith("Not confirmed slain.", detail);
        var book = new CompendiumBook();
        book.Record(new[] { "moronic" });
        // Parts names the recorded parts and puts ??? for unknown ones; here moronic is recorded
        // and relentless is not.
        Assert.Equal(cfg.mutations["moronic"].label + " · ???", CompendiumRules.Parts(cfg, book, new[] { "relentless", "moronic" }));
    }

    [Fact]
    public void CompendiumBookRecordsLoyalsAndSizesApartPrunesAndStampsSlainOnce()
    {
        var cfg = Host.DefaultConfig();
        var book = new CompendiumBook();
        // friendly with rabid is recorded as the unique loyal, not as the mutation friendly, while
        // vampiric's find has no unique.
        Assert.Equal(new[] { "loyal", null }, book.Record(new[] { "friendly", "rabid", "vampiric" }).Select(f => f.unique));
        Assert.False(book.HasMutation("friendly"));
        book.Record(new[] { "giant", "moronic", "relentless" });
        Assert.True(book.HasCombo(new[] { "relentless", "moronic" }));
        Assert.Equal(0, book.CombosOfSize(3));
        // Giant has no partners, so recording the three keeps only the moronic+relentless pair and
        // no three-combo. Recording the same ids again, in another order, finds nothing new.
        Assert.Empty(book.Record(new[] { "relentless", "giant", "moronic" }));

        var old = CompendiumBook.Parse("c:giant+moronic+relentless;m:immortal;x:torn|a|b");
        // Prune returns how many changes it made to the parsed record. A second Prune makes none,
        // and the x: token in this string yields no Exodia.
        Assert.Equal(3, old.Prune(cfg));
        Assert.True(old.HasCombo(new[] { "moronic", "relentless" }) && old.HasUnique("immortal") && !old.HasMutation("immortal"));
        Assert.Contains("c:giant+moronic+relentless", old.Serialize());
        Assert.Equal(0, old.Prune(cfg));
        Assert.Equal(0, old.ExodiaCount);

        // RecordExodia accepts a key only once, even with other ids. MarkSlain stamps only once as
        // well, and a stamp of 0 is read back as 1, so slain > 0 still means slain. The ids come
        // back sorted.
        Assert.True(book.RecordExodia("k", new[] { "b", "a" }, "Troll", "W", 5));
        Assert.False(book.RecordExodia("k", new[] { "c" }, "Troll", "W", 9));
        Assert.True(book.MarkSlain("k", 0));
        Assert.False(book.MarkSlain("k", 50));
        var back = CompendiumBook.Parse(book.Serialize()).Exodias().Single();
        Assert.Equal(new[] { "a", "b" }, back.ids);
        Assert.Equal(1, back.slain);
    }

    [Fact]
    public void FirstFindTokensAreCanonicalAndOnlyRosterTokensAreValid()
    {
        var cfg = Host.DefaultConfig();
        var tokens = FirstFindRules.TokensFor(new[] { "vampiric", "relentless", "giant", "golden" });
        // Token order is uniques first, then mutations in input order, then combos with sorted
        // ids. golden becomes u:golden, and giant joins no combo.
        Assert.Equal(new[] { "u:golden", "m:vampiric", "m:relentless", "m:giant", "c:relentless+vampiric" }, tokens);
        Assert.All(tokens, t => Assert.True(FirstFindRules.Valid(cfg, t)));
        // friendly with rabid becomes u:loyal and gets no m: tokens of its own.
        Assert.Equal(new[] { "u:loyal", "m:alpha" }, FirstFindRules.TokensFor(new[] { "friendly", "rabid", "alpha" }));
        // Rejected tokens include combos with unsorted, incompatible or repeated ids, an unknown
        // mutation, a unique not on the roster and a wrong prefix for its content.
        foreach (string bad in new[] { "c:vampiric+relentless", "c:giant+relentless", "c:friendly+rabid", "c:relentless+relentless",
                     "m:immortal", "u:elder", "c:alpha", "x:giant" })
            Assert.False(FirstFindRules.Valid(cfg, bad), bad);
        // Whether a find is announced depends on the token kind and two flags: m: needs the second
        // flag, c: goes out with only the first, and u: stays silent without the first.
        Assert.False(FirstFindRules.Announce("m:giant", true, false));
        Assert.True(FirstFindRules.Announce("m:giant", true, true));
        Assert.True(FirstFindRules.Announce("c:relentless+vampiric", true, false));
        Assert.False(FirstFindRules.Announce("u:golden", false, true));
        double start = 0; int used = 0;
        // Allow works on a shared start and count: at time 5 it grants 60 of 70 asked, at 9 it
        // grants none, and at 10 and again at 3 it grants one each.
        Assert.Equal(60, FirstFindRules.Allow(ref start, ref used, 5, 70));
        Assert.Equal(0, FirstFindRules.Allow(ref start, ref used, 9, 1));
        Assert.Equal(1, FirstFindRules.Allow(ref start, ref used, 10, 1));
        Assert.Equal(1, FirstFindRules.Allow(ref start, ref used, 3, 1));
    }

    [Fact]
    public void LootScalesAmountsOnlyByLevelAndMultipliersAdd()
    {
        // Amounts scale only when the first flag is set and the other two are clear.
        Assert.True(LootRules.ScalesAmount(true, false, false));
        Assert.False(LootRules.ScalesAmount(false, false, false));
        Assert.False(LootRules.ScalesAmount(true, true, false));
        Assert.False(LootRules.ScalesAmount(true, false, true));
        var cfg = Host.DefaultConfig();
        // Multipliers add rather than multiply: giant with alpha gives 2, or 1.5 with the flag
        // set, and giant with friendly gives 0.75.
        Assert.Equal(2f, cfg.LootMultiplier(new[] { "giant", "alpha" }), 3);
        Assert.Equal(1.5f, cfg.LootMultiplier(new[] { "giant", "alpha" }, true), 3);
        Assert.Equal(0.75f, cfg.LootMultiplier(new[] { "giant", "friendly" }), 3);
    }

    [Fact]
    public void DarkTintKeepsDarkPixelsPlainAndGivesBrightOnesACoolCappedEdge()
    {
        IconRules.DarkTint(0.2f, 0.16f, 0.16f, 0.2f, out float r, out float g, out float b);
        // A dark pixel at 0.2 only scales down, to r 0.048 and b 0.06.
        Assert.Equal(0.048f, r, 4);
        Assert.Equal(0.06f, b, 4);
        IconRules.DarkTint(0.95f, 0.16f, 0.16f, 0.2f, out r, out g, out b);
        // A bright pixel at 0.95 gets its scaled value plus a 0.55-weighted edge term. With all
        // inputs at 1, the channels are capped at exactly 1.
        Assert.Equal(0.228f + 0.55f * 0.74f, r, 4);
        Assert.Equal(0.285f + 0.55f * 0.86f, b, 4);
        IconRules.DarkTint(1f, 1f, 1f, 1f, out r, out g, out b);
        Assert.Equal(1f, r);
        Assert.Equal(1f, b);
    }
}
