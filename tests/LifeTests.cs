/*
 * Tests creature life: mothers bearing calves, impregnator pregnancies and their births, breeding
 * by the game and between companions, growing up, splitting, and how loyal companions move, fight
 * and answer their owner. World tests boot, then spawn through mw_spawn or through Mob, which
 * writes the ids into the ZDO before the creature's roll. They advance time and read ZDO keys such
 * as pm_preg_q, pm_due and pm_elem. The tests after the rules marker call the breeding, food, age
 * and release rules directly with fixed inputs and a seeded generator.
 */
using System.Collections.Generic;
using System.Linq;
using MutagenicWilds;
using UnityEngine;
using Xunit;

namespace MutagenicWilds.Tests;

/// <summary>Mothers, impregnators, breeding, growth and loyal companions.</summary>
public class LifeTests
{
    /// <summary>
    /// Matches on prefab name, so young of another prefab, such as Boar_piggy, are counted apart
    /// from grown Boars.
    /// </summary>
    static List<Character> Mobs(string prefab) =>
        Character.GetAllCharacters().Where(c => c != null && !c.IsPlayer() && Utils.GetPrefabName(c.gameObject) == prefab).ToList();

    /// <summary>
    /// In ticks, so it compares directly with the long timestamps the tests write to and read from
    /// ZDOs.
    /// </summary>
    static long Now => ZNet.instance.GetTime().Ticks;

    /// <summary>A creature spawned as the game's spawners do, its mutations set before its roll (as mw_spawn does).</summary>
    static Character Mob(string prefab, Vector3 at, params string[] ids)
    {
        // With no ids, an empty list is still assigned, which gives the plain victims used below.
        var c = Host.Spawn(prefab, at);
        MutationStore.AssignRolled(Host.Zdo(c), ids.ToList());
        return c;
    }

    // Far from the player at the spawn point, so no creature here sees or hunts the player.
    static readonly Vector3 Away = new Vector3(100f, 0f, 100f);

    [Fact]
    public void AMotherBearsCalvesWithHerIdsUntilThreeYoungAreAround()
    {
        Host.Boot();
        var mom = Host.Spawned("mw_spawn Boar mother,giant");
        Host.Seconds(3);
        var calves = Mobs("Boar").Where(c => c != mom).ToList();
        // Within three seconds the mother bears one or two calves; twins can happen. A calf
        // carries her ids without mother.
        Assert.InRange(calves.Count, 1, 2);
        Assert.Equal(new[] { "giant" }, Host.Ids(calves[0]));
        // A calf keeps the prefab hash of its mother as the kind it is the young of.
        Assert.Equal(mom.GetComponent<ZNetView>().GetZDO().GetPrefab(), AgeGroups.KidOfPrefab(Host.Zdo(calves[0])));
        // Each pregnancy that comes due bears one more calf, until three young are around her.
        for (int i = 0; i < 3; i++)
        {
            // Writing now, as a string, into pm_mom_due makes her next pregnancy due at once.
            Host.Zdo(mom).Set("pm_mom_due", Now.ToString());
            Host.Seconds(2);
            // The first comes among fewer than three young: its calf is born and it ends.
            if (i == 0) Assert.Equal(0, MotherEffect.Stacks(Host.Zdo(mom)));
        }
        // After three due pregnancies, three young are around her in all, whether or not twins
        // came, and Born counts three.
        Assert.Equal(3, Mobs("Boar").Count(c => c != mom));
        Assert.Equal(3, MotherEffect.Born(Host.Zdo(mom)));
    }

    [Fact]
    public void AnImpregnatorsHitStacksAPregnancyThatIsBornAfterTheGestation()
    {
        Host.Boot();
        var boar = Mob("Boar", Away);
        var father = Mob("Greydwarf", Away + new Vector3(0f, 0f, 3f), "impregnator");
        Host.Seconds(2);
        int mark = Host.Mark();
        // A 1-point hit from the impregnator adds one stack. The queue entry starts with the
        // father's prefab and mutation.
        Host.Hit(boar, 1f, father);
        var z = Host.Zdo(boar);
        Assert.Equal(1, PregnancyStore.Count(z));
        Assert.StartsWith("Greydwarf|impregnator|", z.GetString("pm_preg_q"));
        Assert.Contains(Host.LogSince(mark), l => l.Contains("Pregnancy: Greydwarf added a stack to Boar"));
        // At 45 seconds nothing is born yet; by 52 seconds the stack is gone and the child stands
        // 1 to 2.5 m from the boar.
        Host.Seconds(45);
        Assert.Single(Mobs("Greydwarf"));
        Host.Seconds(7);
        Assert.Equal(0, PregnancyStore.Count(z));
        var child = Mobs("Greydwarf").Single(c => c != father);
        Assert.InRange(Vector3.Distance(child.transform.position, boar.transform.position), 1f, 2.5f);
    }

    [Fact]
    public void DeathLogoutAndDisconnectBearEveryCarriedChild()
    {
        // A zero open port lets peers join this game.
        var me = Host.Boot(openPort: 0);
        var father = Mob("Greydwarf", Away + new Vector3(0f, 0f, 3f), "impregnator");
        var boar = Mob("Boar", Away);
        // Two connected players' bodies, out of sight: Ann's connection ends, Bob says that he leaves.
        var ann = Host.Spawn("Player", new Vector3(100f, 0f, 40f));
        var bob = Host.Spawn("Player", new Vector3(100f, 0f, 60f));
        Host.Seconds(2);
        var victims = new Character[] { boar, me, ann, bob };
        var zdos = victims.Select(Host.Zdo).ToList();
        // Each joined peer is bound to one of the spawned player bodies through its ZDO uid.
        ZRpc annLink = NetworkTests.Join("Ann", 11, zdos[2].m_uid), bobLink = NetworkTests.Join("Bob", 12, zdos[3].m_uid);
        ann.transform.position += new Vector3(0f, 0f, -10f); // she walks on before she leaves
        // Two rounds of hits give each of the four victims two stacks. Pump moves the network
        // along after each round.
        for (int i = 0; i < 2; i++) { foreach (var v in victims) Host.Hit(v, 1f, father); NetworkTests.Pump(2f, annLink, bobLink); }
        Assert.Equal("2,2,2,2", string.Join(",", zdos.Select(PregnancyStore.Count)));

        // 1000 damage with no attacker kills the boar, and its carried children are still born.
        Host.Hit(boar, 1000f); // a fall, no father
        Game.instance.Logout();
        annLink.Unlink();
        bobLink.Invoke("Disconnect");
        NetworkTests.Pump(1f);

        Assert.True(boar == null);
        Assert.Empty(ZNet.instance.GetPeers());
        Assert.All(zdos, z => Assert.Equal(0, PregnancyStore.Count(z)));
        // Four victims with two stacks each make eight children, plus the father: nine Greydwarfs.
        Assert.Equal(9, Mobs("Greydwarf").Count);
        // The child of the player whose link dropped is born near where she last stood, after she
        // walked on.
        Assert.Contains(Mobs("Greydwarf"), c => Vector3.Distance(c.transform.position, ann.transform.position) < 2.5f);
    }

    [Fact]
    public void PregnancyShowsItsStatusesAndThePotionsBlockOrHurryIt()
    {
        var me = Host.Boot();
        var father = Mob("Greydwarf", Away, "impregnator");
        // The eaten Honey is the food that the sickness can throw up.
        me.EatFood(Host.Give(me, "Honey"));
        Host.Seconds(2);
        var effects = Plugin.Cfg.mutations["impregnator"].effects;
        object chance = effects["sicknessChance"];
        // The finally block restores the shared config value even if an assert fails, so later
        // tests see the normal chance.
        effects["sicknessChance"] = 1.0; // every sickness interval throws up
        try
        {
            Host.Hit(me, 1f, father);
            Host.Seconds(2);
            Host.Hit(me, 1f, father);
            var pregnant = (SE_Pregnant)me.GetSEMan().GetStatusEffect(SE_Pregnant.Hash);
            // Two hits show as 2x on the icon; only the start of the countdown text is checked.
            Assert.Equal("2x", pregnant.GetIconText());
            Assert.Contains("Next birth in 4", pregnant.GetTooltipString());
            Assert.True(me.GetSEMan().HaveStatusEffect(SE_PrepartumSickness.Hash));
            Host.Seconds(11);
            Assert.Contains(MessageHud.instance.m_messages, m => m.m_text == "You throw up your Honey.");
        }
        finally { effects["sicknessChance"] = chance; }

        me.UseItem(null, Host.Give(me, "pm_ChildfreePotion"), false);
        Host.Seconds(2);
        Host.Hit(me, 1f, father);
        // After the remedy, another hit leaves the count at 2 and the prepartum sickness is gone.
        Assert.Equal(2, PregnancyStore.Count(Host.Zdo(me)));
        Assert.False(me.GetSEMan().HaveStatusEffect(SE_PrepartumSickness.Hash));
        // Frenzy replaces the remedy and pulls the next birth in to its 10 s gestation.
        me.UseItem(null, Host.Give(me, "pm_FreyjasFrenzy"), false);
        Assert.False(me.GetSEMan().HaveStatusEffect(SE_Childfree.Hash));
        Host.Seconds(11);
        Assert.Equal(1, PregnancyStore.Count(Host.Zdo(me)));
        // The father and the one child just born make two Greydwarfs.
        Assert.Equal(2, Mobs("Greydwarf").Count);
    }

    [Fact]
    public void YoungBredByTheGameAndGrownUpKeepTheirParentsMutations()
    {
        Host.Boot();
        var mom = Mob("Boar", Away, "elemental", "giant", "shedding");
        // pm_elem frost must pass to the young and stay after it grows up.
        Host.Zdo(mom).Set("pm_elem", "frost");
        var dad = Mob("Boar", Away + new Vector3(1f, 0f, 0f), "drenching");
        mom.SetTamed(true);
        dad.SetTamed(true);
        // pregnant is the game's own key, set 30 seconds back so the mother is due on the next
        // procreation check.
        Host.Zdo(mom).Set("pregnant", Now - System.TimeSpan.FromSeconds(30).Ticks); // carried to term
        Host.Seconds(16); // Procreation.Procreate runs every 10 s
        var piggy = Mobs("Boar_piggy").Single();
        // Moving the father away keeps a second litter from starting.
        dad.transform.position += new Vector3(20f, 0f, 0f); // no second litter
        string[] expected = { "drenching", "elemental", "giant", "shedding" };
        // The young holds the union of both parents' ids, sorted here for comparison.
        Assert.Equal(expected, Host.Ids(piggy).OrderBy(i => i));
        Assert.Equal("frost", Host.Zdo(piggy).GetString("pm_elem"));
        Host.Seconds(75); // Growup.GrowUpdate after its 60 s
        Assert.True(piggy == null);
        var grown = Mobs("Boar").Single(c => c != mom && c != dad);
        Assert.Equal(expected, Host.Ids(grown).OrderBy(i => i));
        Assert.Equal("frost", Host.Zdo(grown).GetString("pm_elem"));
        // The grown boar that replaces the piggy stays tamed.
        Assert.True(grown.IsTamed());
    }

    [Fact]
    public void ThePiecesOfASplitCreatureKeepItsIdsButTheListedOnes()
    {
        Host.Boot();
        var oozer = Mob("BlobElite", Away, "drenching", "impregnator", "radiating", "golden");
        Host.Seconds(2);
        Host.Hit(oozer, 1000f);
        Host.Seconds(2);
        Assert.True(oozer == null);
        var pieces = Mobs("Blob");
        Assert.Equal(2, pieces.Count);
        // The pieces keep drenching and radiating but lose golden and impregnator.
        Assert.All(pieces, b => Assert.Equal(new[] { "drenching", "radiating" }, Host.Ids(b).OrderBy(i => i)));
    }

    [Fact]
    public void AnOwnedCalfSpawnsBesideItsMotherWithHerIdsAndGrowsUpFromTiny()
    {
        var me = Host.Boot();
        var mom = Host.Spawned("mw_spawn Boar mother,loyal");
        // Polls up to 50 frames until a calf appears.
        for (int i = 0; i < 50 && Mobs("Boar").Count == 1; i++) Host.Frames(1);
        var calf = Mobs("Boar").First(c => c != mom); // a twin now and then
        var z = Host.Zdo(calf);
        Vector3 gap = calf.transform.position - mom.transform.position;
        // Only the horizontal gap is measured, so ground height does not matter.
        Assert.Equal(1.5f, new Vector2(gap.x, gap.z).magnitude, 2);
        Assert.Equal(new[] { "friendly" }, Host.Ids(calf));
        Assert.Equal(me.GetPlayerID(), CompanionEffect.OwnerId(z));
        Assert.Equal("Boar".GetStableHashCode(), AgeGroups.KidOfPrefab(z));
        Host.Seconds(1);
        // The calf starts at 0.6 scale, reaches about 0.8 after 300 one-second frames and full
        // size after about 302 more, when it stops growing.
        Assert.Equal(0.6f, calf.transform.localScale.x, 2);
        Host.Frames(300, 1f);
        Assert.Equal(0.8f, calf.transform.localScale.x, 1);
        Host.Frames(302, 1f);
        Assert.False(StatMods.IsGrowing(z));
        Assert.Equal(1f, calf.transform.localScale.x, 2);
    }

    static Character Loyal(string prefab)
    {
        var c = Host.Spawned("mw_spawn " + prefab + " loyal");
        // The wait gives the loyal effect time to set in before the companion is used.
        Host.Seconds(1.5f);
        return c;
    }

    [Fact]
    public void TheOwnerTellsACompanionToStayRenamesItAndOthersAreTurnedAway()
    {
        var me = Host.Boot();
        var wolf = Loyal("Wolf");
        var z = Host.Zdo(wolf);
        // A plain interaction toggles staying in place, and the alt interaction opens the rename
        // box.
        me.Interact(wolf.gameObject, false, false);
        Assert.True(z.GetBool(CompanionEffect.StayKey));
        Assert.Equal("Wolf will stay here", MessageHud.instance.GetLastMessage());
        Vector3 post = wolf.transform.position;
        me.transform.position = new Vector3(0f, 0f, -25f);
        Host.Seconds(5);
        Assert.True(Vector3.Distance(post, wolf.transform.position) < 1f);
        // Alt: the rename box; what is typed becomes its name.
        me.Interact(wolf.gameObject, false, true);
        // The typed name is stored trimmed.
        TextInput.instance.OnEnter("  Fang ");
        Assert.Equal("Fang", z.GetString(CompanionCommand.KName));
        // Someone else's companion only says whose it is, through the tame's own Interact too.
        CompanionEffect.SetOwner(z, 99L, "Bob");
        // When another player owns the wolf, the interaction reports the owner and leaves the stay
        // flag as it was.
        Assert.True(wolf.GetComponent<Tameable>().Interact(me, false, false));
        Assert.Equal("Wolf belongs to Bob", MessageHud.instance.GetLastMessage());
        Assert.True(z.GetBool(CompanionEffect.StayKey));
    }

    [Fact]
    public void ACompanionRunsToItsOwnerStopsNearAndWandersClose()
    {
        var me = Host.Boot();
        var wolf = Loyal("Wolf");
        wolf.transform.position = new Vector3(0f, 0f, 30f);
        Host.Seconds(1);
        float far = wolf.transform.position.z;
        Host.Seconds(1);
        Assert.True(far - wolf.transform.position.z > 5f); // runs (9 m/s) while farther than 10 m
        // It stops within its 4 m band (aiming at 0.8 of it), then now and then wanders close by.
        Vector3? stop = null;
        bool wandered = false;
        for (int i = 0; i < 300; i++)
        {
            Host.Frames(1, 0.1f);
            float d = Vector3.Distance(wolf.transform.position, me.transform.position);
            // The first frame within 4.1 m records where it stopped. From then on it must stay
            // under 6.5 m and must at some point move more than 0.5 m from that spot.
            if (stop == null && d <= 4.1f) stop = wolf.transform.position;
            if (stop == null) continue;
            Assert.True(d < 6.5f);
            wandered |= Vector3.Distance(stop.Value, wolf.transform.position) > 0.5f;
        }
        Assert.NotNull(stop);
        Assert.True(wandered);
    }

    [Fact]
    public void ALoyalCompanionFollowsDefendsItselfAndJoinsItsOwnersFight()
    {
        var me = Host.Boot();
        var wolf = Loyal("Wolf");
        Assert.True(API.IsCompanion(wolf));
        me.transform.position = new Vector3(0f, 0f, -30f);
        Host.Seconds(8);
        Assert.True(Vector3.Distance(wolf.transform.position, me.transform.position) < 6f);
        // A wild Greydwarf near the companion turns on it, and the companion brings it down.
        var grey = Mob("Greydwarf", wolf.transform.position + new Vector3(12f, 0f, 0f));
        Host.Seconds(1.5f);
        // AiAccess.Target reads the monster AI's current target.
        Assert.Same(wolf, AiAccess.Target(grey.GetBaseAI() as MonsterAI));
        Host.Seconds(15);
        Assert.True(grey == null);
        // The owner strikes a deer: the companion joins in.
        var deer = Mob("Deer", me.transform.position + new Vector3(8f, 0f, 0f));
        Host.Seconds(1);
        Host.Hit(deer, 1f, me);
        Assert.Same(deer, AiAccess.Target(wolf.GetBaseAI() as MonsterAI));
        Host.Seconds(15);
        Assert.True(deer == null);
    }

    [Fact]
    public void TwoCompanionsFedTheirFoodBreedAPupOfTheirLevel()
    {
        var me = Host.Boot();
        Assert.EndsWith("): RawMeat", Host.Run("mw_food Wolf"));
        Host.Run("mw_spawn Wolf loyal 2 2");
        var pair = Mobs("Wolf");
        Host.Seconds(1.5f);
        foreach (var wolf in pair)
        {
            // Both wolves are put to the side and the one being fed in front, so the food goes to
            // the one looked at.
            foreach (var other in pair) other.transform.position = me.transform.position + me.transform.right * 3f;
            wolf.transform.position = me.transform.position + me.transform.forward * 3f; // the one looked at
            Host.Frames(1);
            me.UseItem(null, Host.Give(me, "RawMeat"), false);
            Assert.Equal("Wolf is in the mood", MessageHud.instance.GetLastMessage());
        }
        // Each RawMeat is eaten, so the inventory ends empty.
        Assert.Empty(me.GetInventory().GetAllItems());
        Host.Seconds(2);
        // Only one wolf gets a future due time, but both get a breeding cooldown.
        var mother = pair.Single(w => Host.Zdo(w).GetLong("pm_due") > Now);
        Assert.All(pair, w => Assert.True(Host.Zdo(w).GetLong("pm_breedcd") > Now));
        Host.Seconds(180);
        var pup = Mobs("Wolf").Except(pair).Single();
        Assert.Equal(new[] { "friendly" }, Host.Ids(pup));
        Assert.Equal(me.GetPlayerID(), CompanionEffect.OwnerId(Host.Zdo(pup)));
        // The pup is loyal, belongs to the same owner and takes the parents' level 2. The mother's
        // due time is cleared to 0.
        Assert.Equal(2, pup.GetLevel());
        Assert.Equal(0L, Host.Zdo(mother).GetLong("pm_due"));
    }

    [Fact]
    public void ACompanionsSwingSparesThePlayersBuildingsAWildOneDoesNot()
    {
        var me = Host.Boot();
        var wolf = (Humanoid)Loyal("Wolf");
        var grey = (Humanoid)Mob("Greydwarf", Away);
        var chest = GameWorld.Spawn("piece_chest_wood", new Vector3(5f, 0f, 5f)).GetComponent<WearNTear>();
        // The chest counts as the player's building.
        chest.GetComponent<Piece>().SetCreator(me.GetPlayerID());
        Host.Frames(2);
        float Swing(Humanoid by)
        {
            by.transform.position = chest.transform.position + new Vector3(-1f, 0f, 0f);
            by.SetLookDir(Vector3.right);
            float before = chest.GetHealth();
            Assert.True(by.StartAttack(null));
            Host.Seconds(0.5f); // the swing lands partway through the attack
            return before - chest.GetHealth();
        }
        Assert.Equal(0f, Swing(wolf));
        // The companion's swing does no damage, while the wild Greydwarf's takes 10.
        Assert.Equal(10f, Swing(grey));
    }

    // ---- rules ----

    [Fact]
    public void BreedingRulesMergeTheParentsCapTheLitterAndGate()
    {
        var cfg = Host.DefaultConfig();
        // A fixed seed makes the random choices in Combine repeat.
        var rng = new System.Random(7);
        // A limit of 0 means no limit, and a count that reaches the limit is crowded.
        Assert.False(BreedingRules.Crowded(50, 0)); // no limit
        Assert.True(BreedingRules.Crowded(8, 8));
        Assert.False(BreedingRules.FeedAllowed(true, true, false, false, 0f, false, 12.5f, 12f));
        Assert.False(BreedingRules.BredAllowed(true, true, false, true, 1f, 16f));
        // A mother with no ids and no partner gives no result.
        Assert.Null(BreedingRules.Combine(cfg, new string[0], false, null, false, rng));
        // Shared ids count once, and the partner's friendly beats the mother's rabid.
        Assert.Equal(new[] { "friendly", "giant" },
            BreedingRules.Combine(cfg, new[] { "rabid", "giant" }, false, new[] { "giant", "friendly" }, false, rng).ids);
        // Past the cap (maxTotal 5: four bred) random ones go; golden never passes down.
        var big = BreedingRules.Combine(cfg, new[] { "volatile", "radiating", "drenching", "golden" }, false,
            new[] { "alpha", "shedding" }, false, rng);
        // Six distinct ids, less golden, leave five, and the cap keeps four of them.
        Assert.Equal(4, big.ids.Count);
        Assert.DoesNotContain("golden", big.ids);
        // Passed on: only a parent that is itself an Elder vampire hands it down.
        cfg.offspring.passOnElder = true;
        Assert.True(BreedingRules.Combine(cfg, new[] { "vampiric" }, true, new string[0], false, rng).elder);
        Assert.False(BreedingRules.Combine(cfg, new[] { "vampiric" }, false, new[] { "giant" }, true, rng).elder);
        // A loyal litter: friendly and rabid stripped, two slots held back, friendly added last.
        var loyal = BreedingRules.CombineLoyal(cfg, new[] { "friendly", "volatile", "radiating", "drenching" }, false,
            new[] { "rabid", "shedding" }, false, rng);
        // Four slots hold two of the other ids and then friendly, so there are three ids and
        // friendly comes last.
        Assert.Equal(3, loyal.ids.Count);
        Assert.Equal("friendly", loyal.ids.Last());
        Assert.DoesNotContain("rabid", loyal.ids);
    }

    [Fact]
    public void BreedFoodIsTheCreaturesOwnElseABiomeSharersElseTheFallback()
    {
        FoodCandidate C(string name, int biomes, bool procreates, params string[] foods) =>
            new FoodCandidate { name = name, biomes = biomes, procreates = procreates, foods = foods.ToList() };
        var all = new List<FoodCandidate>
        {
            C("Wolf", 4, true, "RawMeat"), C("Lox", 16, true, "Cloudberry"), C("Hare", 16, false, "Carrot"),
            C("Asksvin", 16, true, "Barley"), C("Neck", 1, false),
        };
        // A creature with its own food gets that food.
        Assert.Equal(new[] { "RawMeat" }, BreedFoodRules.Pick("Wolf", 4, all, "X"));
        // No food of its own: a breeding sharer of its biome first, by name.
        Assert.Equal(new[] { "Barley" }, BreedFoodRules.Pick("Neck", 16, all, "X"));
        Assert.Equal(new[] { "X" }, BreedFoodRules.Pick("Neck", 1, all, "X"));
        // With no breeding sharer, or with biomes 0, the fallback is returned.
        Assert.Equal(new[] { "X" }, BreedFoodRules.Pick("Troll", 0, all, "X"));
    }

    [Fact]
    public void AgeRollsSplitTheRollAndReleasesCompareByParts()
    {
        // With both shares at 0.25, a roll of 0.2 gives Calf, 0.25 gives Ancient and 0.5 gives
        // None.
        Assert.Equal(AgeRules.Ancient, AgeRules.Pick(0.25, 0.25f, 0.25f));
        Assert.Equal(AgeRules.None, AgeRules.Pick(0.5, 0.25f, 0.25f));
        Assert.Equal(AgeRules.Calf, AgeRules.Pick(0.2, 0.25f, 0.25f));
        // Parse drops the leading v and the suffix; a part too long to parse makes the whole
        // result null.
        Assert.Equal(new[] { 1, 0, 20 }, ReleaseRules.Parse("v1.0.20-beta"));
        Assert.Null(ReleaseRules.Parse("1.99999999999"));
        // Parts are compared as numbers, so 9 is below 20, and missing parts count as zero, so 1.0
        // equals 1.0.0. Text that does not parse gives Unknown.
        Assert.Equal(GameStatus.Older, ReleaseRules.Compare("1.0.9", "1.0.20"));
        Assert.Equal(GameStatus.Same, ReleaseRules.Compare("1.0", "1.0.0"));
        Assert.Equal(GameStatus.Newer, ReleaseRules.Compare("1.1", "1.0.20"));
        Assert.Equal(GameStatus.Unknown, ReleaseRules.Compare("unknown", "1.0.20"));
    }
}
