/*
 * Checks how mutated creatures pick targets, move and react, in two kinds of test. The scene tests
 * start with Host.Boot and spawn each creature by building an mw_spawn console command from a
 * prefab, mutation ids and a level, then placing it. They then step the game with Host.Seconds or
 * Host.Frames and assert on the AI's target, on the effects' target tables and on pm_ values in
 * the creature's record from Host.Zdo. The rule tests feed chosen numbers, NaN included, straight
 * to the static rule classes and to stateful watches and follow state. Calls on one watch or state
 * object must stay in the written order, because each step's answer depends on the steps before
 * it.
 */
using System.Linq;
using MutagenicWilds;
using UnityEngine;
using Xunit;

namespace MutagenicWilds.Tests;

/// <summary>Whom the mutated creatures fight and how they move.</summary>
public class AiTests
{
    /// <summary>A creature spawned by the console with these ids (or "plain"), then placed.</summary>
    static Character Spawn(string prefab, string ids, Vector3 at, int level = 1)
    {
        // For example, Spawn("Greydwarf", "relentless", at, 3) sends "mw_spawn Greydwarf
        // relentless 3". The position is set afterwards, so where the command put the creature has
        // no effect.
        Character c = Host.Spawned($"mw_spawn {prefab} {ids} {level}");
        c.transform.position = at;
        return c;
    }

    /// <summary>
    /// The cast throws if the creature's base AI is not a MonsterAI, so this helper suits only such
    /// creatures.
    /// </summary>
    static Character Target(Character c) => AiAccess.Target((MonsterAI)c.GetBaseAI());

    static ZDOID Id(Character c) => Host.Zdo(c).m_uid;

    [Fact]
    public void RelentlessKeepsItsFirstTargetUntilItDies()
    {
        Player p = Host.Boot();
        Character mob = Spawn("Greydwarf", "relentless", new Vector3(0, 0, 10), 3);
        Character first = Spawn("Greydwarf", "plain", new Vector3(0, 0, 14), 3);
        // Taming the plain one makes it something the wild, relentless one can pick as an enemy, 4
        // m from it.
        first.SetTamed(true);
        Host.Seconds(3);
        // The chosen target's id is stored under pm_rel_t in the creature's record, so the choice
        // can be checked there as well as in the AI.
        Assert.Equal(Id(first), Host.Zdo(mob).GetZDOID("pm_rel_t"));
        // The player is put 1 m from the mob, far closer than the first target, to show that a
        // nearer enemy does not win it over.
        p.transform.position = mob.transform.position + Vector3.right;
        Host.Seconds(3);
        Assert.Same(first, Target(mob));
        // A chase distance of 0 is asserted while the relentless target is held.
        Assert.Equal(0f, ((MonsterAI)mob.GetBaseAI()).m_maxChaseDistance);
        // A 1000-point hit kills the first target, and only then may both the stored id and the AI
        // target move on to the player.
        Host.Hit(first, 1000f);
        Host.Seconds(3);
        Assert.Equal(Id(p), Host.Zdo(mob).GetZDOID("pm_rel_t"));
        Assert.Same(p, Target(mob));
    }

    [Fact]
    public void FriendlyAndGoldenFindNoEnemyAndMannequinsAreNotSeen()
    {
        Player p = Host.Boot();
        // Spawned out of sight, as the game's spawners do, then brought behind the player.
        Character friendly = Spawn("Greydwarf", "friendly", new Vector3(40, 0, 0));
        Character golden = Spawn("Greydwarf", "golden", new Vector3(-40, 0, 0));
        Character wild = Spawn("Greydwarf", "plain", new Vector3(0, 0, 60));
        // The tamed mannequin sits 3 m from the wild Greydwarf, so it would be a target if it
        // could be seen. The wild one's null target below is what shows it is not.
        Character dummy = Spawn("Boar", "mannequin", new Vector3(0, 0, 63));
        dummy.SetTamed(true);
        Host.Seconds(2);
        friendly.transform.position = new Vector3(2, 0, -2);
        golden.transform.position = new Vector3(-2, 0, -2);
        // Health is read after the friendly and golden ones are put 2 m from the player, so any
        // blow in the next 4 s shows up.
        float hp = p.GetHealth();
        Host.Seconds(4);
        Assert.Null(Target(friendly));
        Assert.Null(Target(golden));
        Assert.Null(Target(wild));
        Assert.Equal(hp, p.GetHealth());
    }

    [Fact]
    public void MoronicFightsTheNearestOfItsOwnKindForOnePointAHit()
    {
        Host.Boot();
        Character fool = Spawn("Greydwarf", "moronic", new Vector3(0, 0, 50));
        // The near one is 3 m from the fool and the other is 10 m away, so the pick must be the
        // nearer of its own kind.
        Character near = Spawn("Greydwarf", "plain", new Vector3(0, 0, 53));
        Spawn("Greydwarf", "plain", new Vector3(0, 0, 60));
        Host.Seconds(6);
        Assert.Same(near, MoronicEffect.Targets.Get(fool));
        Assert.Same(near, Target(fool));
        float lost = near.GetMaxHealth() - near.GetHealth();
        Assert.InRange(lost, 1f, 9f);   // a Greydwarf's own hit is 10
        // Together with the 1 to 9 range, a whole number of lost points allows one to nine
        // one-point hits in the 6 s. A single ordinary hit of 10 fails.
        Assert.Equal(System.MathF.Round(lost), lost);
    }

    [Fact]
    public void AWardenTakesOnWhoeverHitsNearIt()
    {
        Player p = Host.Boot();
        Character warden = Spawn("Greydwarf", "diplomat", new Vector3(0, 0, 40));
        Character victim = Spawn("Deer", "plain", new Vector3(0, 0, 3));
        Host.Seconds(2);
        // The warden is moved to 20 m before the hit, so the deer it guards is 17 m from it and
        // the player 20 m.
        warden.transform.position = new Vector3(0, 0, 20);
        Host.Seconds(3);
        // Before anyone hits, the warden has no target, so the target asserted below must come
        // from the hit on the deer.
        Assert.Null(Target(warden));
        Host.Hit(victim, 1f, p);
        Host.Seconds(1);
        Assert.Same(p, WardenEffect.Targets.Get(warden));
        Assert.Same(p, Target(warden));
    }

    [Fact]
    public void AllConsumingHuntsEatsAndGrows()
    {
        Host.Boot();
        Character eater = Spawn("Greydwarf", "all_consuming", new Vector3(0, 0, 50));
        Character prey = Spawn("Boar", "plain", new Vector3(0, 0, 56));
        float maxBefore = eater.GetMaxHealth();
        Host.Seconds(6);
        var z = Host.Zdo(eater);
        // A destroyed object still exists as a reference, so Assert.Null would fail. The ==
        // operator counts a destroyed object as null.
        Assert.True(prey == null);                       // one lethal bite
        Assert.Equal("0:Boar", z.GetString("pm_eaten"));
        Assert.True(z.GetLong("pm_eat_last") > 0);
        Assert.Equal(5f, z.GetFloat("pm_hpadd"));        // half the Boar's 10 health
        Assert.Equal(5f, z.GetFloat("pm_dmgadd"));       // half its 10 slash
        // Maximum health grows by exactly the stored pm_hpadd of 5.
        Assert.Equal(maxBefore + 5f, eater.GetMaxHealth());
    }

    [Fact]
    public void AFriendlyCreatureHitByThePlayerStaysCalm()
    {
        Player p = Host.Boot();
        Character friend = Spawn("Greydwarf", "friendly", new Vector3(0, 0, 2));
        Host.Seconds(1);
        float hp = p.GetHealth();
        Host.Hit(friend, 5f, p);
        Host.Seconds(3);
        Assert.Null(Target(friend));
        Assert.False(friend.GetBaseAI().IsAlerted());
        Assert.Equal(hp, p.GetHealth());
    }

    [Fact]
    public void AMannequinStandsStillAddsComfortAndLetsThePlayerSleep()
    {
        Player p = Host.Boot();
        Character dummy = Spawn("Boar", "mannequin", new Vector3(0, 0, 5));
        Spawn("Greydwarf", "plain", new Vector3(0, 0, -12));   // an alerted enemy near the bed
        Host.Seconds(3);
        Assert.False(dummy.GetBaseAI().enabled);
        // The position is compared exactly after 3 s, so even the smallest move by the mannequin
        // fails the test.
        Assert.Equal(new Vector3(0, 0, 5), dummy.transform.position);
        Assert.NotNull(dummy.GetComponent<MannequinQuiet>());
        Assert.Equal(3, SE_Rested.CalculateComfortLevel(true, p.transform.position));
        var bed = new GameObject("bed").AddComponent<Bed>();
        bed.transform.position = p.transform.position;
        // The Greydwarf 12 m behind the bed is still there, yet the bed accepts the player while
        // the mannequin is 5 m away.
        Assert.True(bed.Interact(p, false, false));
        dummy.transform.position = new Vector3(0, 0, 30);
        // With the mannequin 30 m off, comfort drops by one, from 3 to 2, and the same bed then
        // refuses.
        Assert.Equal(2, SE_Rested.CalculateComfortLevel(true, p.transform.position));
        Assert.False(bed.Interact(p, false, false));
    }

    [Fact]
    public void AMimicIsAChestUntilThePlayerUsesIt()
    {
        Player p = Host.Boot();
        Character mimic = Spawn("Greydwarf", "mimic", new Vector3(0, 0, 3));
        Host.Seconds(2);
        Assert.False(mimic.GetBaseAI().enabled);
        // Transform.Find returns a true null when a child is missing or destroyed, so Assert.Null
        // below also works for a destroyed chest.
        Assert.NotNull(mimic.transform.Find("pm_mimic_chest"));
        Assert.Equal(0, Host.Zdo(mimic).GetInt("pm_mimic_open"));
        // The player interacts with the creature's own GameObject, not with the chest child.
        p.Interact(mimic.gameObject, false, false);
        Host.Seconds(2);
        Assert.Equal(1, Host.Zdo(mimic).GetInt("pm_mimic_open"));
        Assert.True(mimic.GetBaseAI().enabled);
        Assert.Null(mimic.transform.Find("pm_mimic_chest"));
    }

    [Fact]
    public void AGoldenOneFleesOnceSeenVanishesAndDropsCoinsWhenKilled()
    {
        Player p = Host.Boot();
        Character gold = Spawn("Greydwarf", "golden", new Vector3(0, 0, 6));
        Host.Seconds(3);
        var z = Host.Zdo(gold);
        Assert.Equal(1, z.GetInt("pm_gold_shown"));
        // It started 6 m from the player, so it must have moved more than 3 m farther away.
        Assert.True(gold.transform.position.z > 9f, "it runs away");
        // The player is put 100 m behind it, which is the case in which it is expected to vanish
        // within the next 4 s.
        p.transform.position = gold.transform.position + new Vector3(0, 0, -100);
        Host.Seconds(4);
        // z was fetched while the creature lived and is read again after it has gone.
        Assert.Equal(1, z.GetInt("pm_gold_gone"));
        Assert.True(gold == null);
        Assert.Contains(MessageHud.instance.m_messages, m => m.m_text == "Golden Greydwarf Vanished");

        Character loot = Spawn("Greydwarf", "golden", p.transform.position + new Vector3(0, 0, 6));
        Host.Seconds(1);
        Host.Hit(loot, 1000f, p);
        Host.Seconds(10);
        // FindObjectsOfType lists only active objects in the scene. The count is of drop objects
        // whose names start with Coins, not of coins in a stack, so 200 means 200 separate drops.
        int coins = Object.FindObjectsOfType<ItemDrop>().Count(d => d.name.StartsWith("Coins"));
        Assert.Equal(200, coins);   // a Meadows golden one's coins
        Assert.Contains(Object.FindObjectsOfType<ItemDrop>(), d => d.name.StartsWith("Amber"));   // and its gems
    }

    [Fact]
    public void ARabidOneChasesThePlayerAndBitesForAQuarterOfItsHealth()
    {
        Player p = Host.Boot();
        Character rabid = Spawn("Troll", "rabid", new Vector3(0, 0, 15));
        float hp = p.GetHealth();
        Host.Seconds(3);
        Assert.False(rabid.GetBaseAI().enabled);             // the rabid driver took over
        // It started 15 m from the player and must end within 3 m, so it has closed in.
        Assert.True(rabid.transform.position.z < 3f);
        float lost = hp - p.GetHealth();
        // The modulo check lets any whole number of capped bites pass, such as 40 or 80. An
        // uncapped quarter of 150 fails, since 150 % 40 is 30.
        Assert.True(lost > 0f && lost % 40f == 0f, "lost " + lost);   // a quarter of 600, capped at 40
    }

    [Fact]
    public void AParriedBiteStunsTheRabidOne()
    {
        Player p = Host.Boot();
        p.EquipItem(Host.Give(p, "SpearWolfFang"));
        Character rabid = Spawn("Troll", "rabid", new Vector3(0, 0, 3));
        float hp = p.GetHealth();
        double until = 0;
        // The loop runs up to 80 frames of 0.05 s, 4 s in all, and stops at the first frame that
        // finds a stun end stored on the RabidDriver.
        for (int i = 0; i < 80 && until == 0; i++)
        {
            // Lowering and raising the block every frame keeps it freshly raised, whichever frame
            // the bite lands on.
            p.Block(false);
            p.Block(true);                                   // a block raised just in time
            Host.Frames(1, 0.05f);
            var drv = rabid.GetComponent<RabidDriver>();
            // The stun end is a private field, read through HarmonyLib's Traverse, and it stays 0
            // until a parried bite sets it.
            if (drv != null) until = HarmonyLib.Traverse.Create(drv).Field("_stunUntil").GetValue<double>();
        }
        Assert.InRange(until - Time.time, 1.3, 1.5);
        Assert.Equal(hp, p.GetHealth());
    }

    [Fact]
    public void AnAlphaHitByThePlayerCallsUpToThreeKin()
    {
        Player p = Host.Boot();
        Character alpha = Spawn("Greydwarf", "alpha", new Vector3(0, 0, 20));
        // These kin are 2, 4, 6, 8 and 50 m from the alpha.
        var kin = new[] { 22, 24, 26, 28, 70 }.Select(z => Spawn("Greydwarf", "plain", new Vector3(0, 0, z))).ToArray();
        Host.Seconds(1);
        Host.Hit(alpha, 5f, p);
        Host.Seconds(1);
        Assert.True(Host.Zdo(alpha).GetLong("pm_alpha_call") > 0);
        for (int i = 0; i < kin.Length; i++)
        {
            var drv = kin[i].GetComponent<RabidDriver>();
            // Only the kin at 2, 4 and 6 m may get a driver. The one at 8 m is beyond the cap of
            // three, and the one at 50 m is farther still.
            Assert.Equal(i < 3, drv != null);
            if (drv != null) Assert.Same(p, HarmonyLib.Traverse.Create(drv).Field("_rallyTarget").GetValue<Character>());
        }
    }

    // ---- rules ----

    [Fact]
    public void RabidRulesReachInterestAndStamina()
    {
        Assert.True(RabidRules.BiteLands(2.5f, 0f, 2f));            // the grace widens 2 m to 2.6 m
        Assert.True(RabidRules.BiteLands(2f, 0f, 2f, grace: 0.5f));   // a grace below 1 never shortens it
        // Here 3.6 is over 2 + 1.5 = 3.5, so the bite misses.
        Assert.False(RabidRules.BiteLands(1f, 3.6f, 2f));           // higher than range + 1.5
        // A NaN distance always counts as a miss.
        Assert.False(RabidRules.BiteLands(float.NaN, 0f, 2f));
        Assert.True(RabidRules.LosesInterest(4f, 4f, false));
        Assert.False(RabidRules.LosesInterest(100f, 4f, true));      // relentless never lets go
        Assert.False(RabidRules.LosesInterest(100f, 0f, false));     // no limit
        // A NaN distance never makes it lose interest.
        Assert.False(RabidRules.LosesInterest(float.NaN, 4f, false));

        var stamina = new ChaseStamina();
        double t = 0;
        // The loop runs at t = 0, 0.2, 0.4, 0.6 and 0.8 and leaves t at about 1.0, so five run
        // steps fit inside the 0.9 s charge.
        for (; t < 0.9; t += 0.2) Assert.True(stamina.CanRun(t, true, 0.9f, 2f));
        Assert.False(stamina.CanRun(t, true, 0.9f, 2f));             // spent: winded
        // About 1.9 s after being winded it is still resting, while 2.1 s after is past the 2 s
        // rest, so running is allowed again.
        Assert.False(stamina.CanRun(t + 1.9, false, 0.9f, 2f));      // still resting
        Assert.True(stamina.CanRun(t + 2.1, true, 0.9f, 2f));
        Assert.True(new ChaseStamina().CanRun(0, true, 0f, 2f));    // no charge: stamina off
    }

    [Fact]
    public void AlphaRulesWhoAnswersWhenAndForHowLong()
    {
        // nearest first, ties to the lower index; NaN, negative and out-of-earshot dropped; capped
        Assert.Equal(new[] { 1, 3 }, AlphaRules.PickResponders(new[] { 9f, 1f, float.NaN, 1f, 700f, -1f }, 25f, 2));
        // With room for five, only indexes 1, 3 and 0 qualify, so three come back, nearest first.
        Assert.Equal(new[] { 1, 3, 0 }, AlphaRules.PickResponders(new[] { 9f, 1f, float.NaN, 1f, 700f, -1f }, 25f, 5));
        // An earshot of 0 drops even a caller 1 m away.
        Assert.Empty(AlphaRules.PickResponders(new[] { 1f }, 0f, 3));
        Assert.Equal(0.8f, AlphaRules.Delay(0, 0.8f));                // rank 0 already waits a step
        // A rank of 10 is held to the 6 s cap given as the third argument.
        Assert.Equal(6f, AlphaRules.Delay(10, 0.8f, 6f));
        // A negative rank gives no delay.
        Assert.Equal(0f, AlphaRules.Delay(-1, 0.8f));
        Assert.False(AlphaRules.ShouldCall(true, true, 500, 0, 20f));   // a killing blow calls nobody
        Assert.False(AlphaRules.ShouldCall(false, false, 500, 0, 20f));
        Assert.True(AlphaRules.ShouldCall(true, false, 500, 0, 20f));   // never called yet
        // Only 10 s have passed since the call at 100, under the 20 s cooldown. At 120 the full 20
        // s has passed, so the limit is inclusive.
        Assert.False(AlphaRules.ShouldCall(true, false, 110, 100, 20f));
        Assert.True(AlphaRules.ShouldCall(true, false, 120, 100, 20f));
        Assert.True(AlphaRules.ShouldCall(true, false, 90, 100, 20f));  // clock went back
        // Equal first and second values stop the hunt.
        Assert.False(AlphaRules.StillHunting(12, 12, false, false, true, 1f, 40f));
        Assert.False(AlphaRules.StillHunting(1, 12, true, false, true, 1f, 40f));   // its alpha died
        Assert.True(AlphaRules.StillHunting(1, 12, false, false, true, 1f, 40f));   // no alpha known
        Assert.False(AlphaRules.StillHunting(1, 12, false, false, true, 41f, 40f)); // off the leash
        // A NaN distance is not taken as off the leash, so the hunt goes on.
        Assert.True(AlphaRules.StillHunting(1, 12, false, false, true, float.NaN, 40f));
    }

    [Fact]
    public void GoldenRulesSightHoldHeadingAndWatches()
    {
        // A distance of exactly 30 against a spot distance of 30 counts, while 30.1 below does
        // not.
        Assert.True(GoldenRules.Sees(30f, 1f, false, 30f, 45f, true));     // the spot distance counts
        Assert.False(GoldenRules.Sees(30.1f, 1f, false, 30f, 45f, true));
        Assert.False(GoldenRules.Sees(10f, 0.5f, false, 30f, 45f, true));  // 60 degrees off a 45 cone
        Assert.False(GoldenRules.Sees(10f, 1f, true, 30f, 45f, true));     // behind a wall
        Assert.True(GoldenRules.Sees(10f, 1f, true, 30f, 45f, false));     // walls do not block
        Assert.True(GoldenRules.Holding(100.5, 100, 1f));
        Assert.True(GoldenRules.Holding(99.5, 100, 1f));                    // a little clock skew
        // One second after the spot at 100, the hold has ended, so the window is open at its end.
        Assert.False(GoldenRules.Holding(101, 100, 1f));
        Assert.False(GoldenRules.Holding(100, 0, 1f));                      // never spotted
        Assert.True(GoldenRules.AcceptSighting(40f, 20f));
        // 40 is accepted against 20 and 40.1 is not, so that bound is inclusive.
        Assert.False(GoldenRules.AcceptSighting(40.1f, 20f));
        // Index 5 of 8 headings of 45 degrees is 225 degrees, and wrapping into the range of plus
        // or minus 180 gives -135.
        Assert.Equal(-135f, GoldenRules.OffsetDegrees(5, 8));
        // The NaN run is skipped, and 1.2 is the longest.
        Assert.Equal(2, GoldenRules.PickHeading(new[] { 0.5f, float.NaN, 1.2f, 1f }, -1));  // none clear: the longest run
        Assert.Equal(0, GoldenRules.PickHeading(new[] { 6f, 6f, 6f, 6f, 6f, 6f, 6f, 6f }, -1));
        Assert.Equal(1, GoldenRules.PickHeading(new[] { 6f, 6f, 6f, 6f, 6f, 6f, 6f, 6f }, 1));   // its heading, 45 degrees off, is kept
        Assert.NotEqual(0, GoldenRules.PickHeading(new[] { 6f, 6f, 6f, 6f, 6f, 6f, 6f, 6f }, 0, true)); // not back into the dead end
        // A NaN input gives 0.8 s, more than the 0.5 s that 0 gives, and 6 gives 1.05, compared to
        // four decimals.
        Assert.Equal(0.8f, GoldenRules.HoldSeconds(float.NaN, 4f));
        Assert.Equal(1.05f, GoldenRules.HoldSeconds(6f, 4f), 4);
        Assert.Equal(0.5f, GoldenRules.HoldSeconds(0f, 4f));
        // A NaN first value falls back to the second.
        Assert.Equal(2f, GoldenRules.Open(float.NaN, 2f));
        Assert.Equal(1f, GoldenRules.Open(1f, 2f));

        var pin = new EscapeWatch();
        Assert.False(pin.Step(0, 0, 0));
        Assert.False(pin.Step(2, 1, 1));
        Assert.True(pin.Step(3, 1, 1));                  // 3 s within 2.5 m
        // The step right after a report gives false, so the watch restarts once it has fired.
        Assert.False(pin.Step(4, 0, 0));
        // The point (3, 0) is 3 m from the watched spot (0, 0), over 2.5 m, so timing restarts at
        // 6 and fires again at 9, 3 s later.
        Assert.False(pin.Step(6, 3, 0));                 // moved away: the watch starts over
        Assert.False(pin.Step(8.5, 3, 0));
        Assert.True(pin.Step(9, 3, 0));

        var flee = new FleeWatch();
        Assert.False(flee.Step(0, 0, 0));
        // In 0.3 s it moved only 0.1, so the window is slow.
        Assert.False(flee.Step(0.3, 0.1f, 0));           // one slow window
        Assert.False(flee.Step(0.6, 2f, 0));             // a fast one resets the count
        Assert.False(flee.Step(0.9, 2.1f, 0));
        Assert.True(flee.Step(1.2, 2.2f, 0));            // two slow ones in a row
    }

    [Fact]
    public void CompanionRulesFollowStepsAndRanges()
    {
        // A small body of 0.3 adds nothing to the 4 m.
        Assert.Equal(4f, CompanionRules.StopDistance(4f, 0.3f));
        Assert.Equal(8f, CompanionRules.StopDistance(4f, 10f));      // the body adds at most 4
        // A NaN distance gives 0.
        Assert.Equal(0f, CompanionRules.StopDistance(float.NaN, 1f));

        var s = new FollowState();
        Assert.Equal(FollowStep.Run, CompanionRules.Step(ref s, 20f, 4f, 0, 0.5f));
        // At t = 1 it is 6 m off, 2 m past the 4 m stop distance, so it keeps going, but at a
        // walk.
        Assert.Equal(FollowStep.Walk, CompanionRules.Step(ref s, 6f, 4f, 1, 0.5f));   // within the slack it keeps going
        Assert.Equal(FollowStep.Stop, CompanionRules.Step(ref s, 4f, 4f, 2, 0.5f));
        Assert.Equal(9.0, s.wanderAt);                                                  // 4 + 6 x 0.5 after settling
        // With the same 6 m after settling, it stays stopped, because settling holds until the
        // slack is passed.
        Assert.Equal(FollowStep.Stop, CompanionRules.Step(ref s, 6f, 4f, 3, 0.5f));     // within the slack it stays
        // At t = 9 the stored wanderAt is reached, so it starts to wander, and fresh marks only
        // that first wander step.
        Assert.Equal(FollowStep.Wander, CompanionRules.Step(ref s, 4f, 4f, 9, 0.5f));
        Assert.True(s.fresh);
        Assert.Equal(FollowStep.Wander, CompanionRules.Step(ref s, 4f, 4f, 10, 0.5f));
        Assert.False(s.fresh);
        // A NaN distance makes it stop.
        Assert.Equal(FollowStep.Stop, CompanionRules.Step(ref s, float.NaN, 4f, 11, 0.5f));

        CompanionRules.WanderSpot(0, 0, 0, 0, 4f, 0f, 10f, out float px, out float pz);
        Assert.Equal(6f, px, 4);                                                        // pulled back to stop + 2
        Assert.Equal(0f, pz, 4);
        Assert.Equal(25f, CompanionRules.StayRange(true, 15f, 25f, 0f));
        Assert.Equal(15f, CompanionRules.StayRange(false, 15f, 25f, 0f));
        // A nonzero fourth argument of 20 gives 20 in place of the 25.
        Assert.Equal(20f, CompanionRules.StayRange(true, 15f, 25f, 20f));
        Assert.False(CompanionRules.DropHunt(true, false, false, false));              // staying: never
        // With every flag false, the hunt is dropped.
        Assert.True(CompanionRules.DropHunt(false, false, false, false));
        Assert.False(CompanionRules.MayFight(true, false));                            // a young one only fights back
    }
}
