/*
 * Tests for the combat mutations. Each live fact boots a world with Host, spawns creatures from
 * mw_spawn lines and usually freezes their AI, then deals damage with Host.Hit or a real swing
 * through Strike. It advances time with Host.Frames or Host.Seconds and checks health, status
 * effects and the fields stored on each creature's ZDO. The facts after the rules marker call the
 * static rule classes directly with plain numbers, so those formulas can be checked without a
 * world. Facts that change global state, such as the kill event subscription or Plugin.Cfg, put it
 * back in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MutagenicWilds;
using UnityEngine;
using Xunit;

namespace MutagenicWilds.Tests;

/// <summary>Combat mutations, driven through Character.Damage, attacks and frames.</summary>
public class CombatTests
{
    /// <summary>The creature an mw_spawn line made, its AI switched off before its first frame unless it should move.</summary>
    static Character Spawn(string line, bool still = true)
    {
        Character c = Host.Spawned(line);
        // Disabling BaseAI keeps the creature where its dist= placed it and stops it attacking, so
        // the distances and health in the checks stay predictable; still: false is for facts that
        // check movement.
        if (still) c.GetComponent<BaseAI>().enabled = false;
        return c;
    }

    /// <summary>The attacker swings its weapon at the target, as its AI or the player would, until it lands.</summary>
    static void Strike(Humanoid attacker, Character target)
    {
        // The look direction is set first so the swing faces the target, and StartAttack is
        // asserted so a refused attack fails the fact instead of silently hitting nothing; half a
        // second then lets the blow land.
        attacker.SetLookDir(target.transform.position - attacker.transform.position);
        Assert.True(attacker.StartAttack(target));
        Host.Seconds(0.5f);
    }

    /// <summary>
    /// Status effects are found by the stable hash of their name, so callers pass names such as
    /// "Burning" or PmFrost.Id.
    /// </summary>
    static bool Has(Character c, string status) => c.GetSEMan().HaveStatusEffect(status.GetStableHashCode());

    [Fact]
    public void AKillRaisesTheKilledEventButALethalBlowItSurvivesDoesNot()
    {
        Player p = Host.Boot();
        var kills = new List<(Character victim, string[] ids, Character killer)>();
        Action<Character, string[], Character> note = (v, ids, k) => kills.Add((v, ids, k));
        // The handler is added to a static event, so the finally block removes it again to keep it
        // from collecting kills in later facts.
        API.OnMutatedCreatureKilled += note;
        try
        {
            Character boar = Spawn("mw_spawn Boar volatile");
            Character undying = Spawn("mw_spawn Greydwarf undying dist=6");
            Host.Frames(3);
            // The undying Greydwarf takes a 500 blow first but does not die, so it must not raise
            // the event; only the boar's kill should appear.
            Host.Hit(undying, 500f, p);
            Host.Hit(boar, 500f, p);
            Host.Frames(3);
            var kill = Assert.Single(kills);
            Assert.Equal(new[] { "volatile" }, kill.ids);
            Assert.Same(p, kill.killer);
            // This comparison uses Unity's overloaded equality, which is true once the boar's
            // object has been destroyed.
            Assert.True(boar == null);
        }
        finally { API.OnMutatedCreatureKilled -= note; }
    }

    [Fact]
    public void GlassCannonBlowIsUnblockableSparesAFullPlayerAndItDiesToATouch()
    {
        // In the Swamp the blow takes the player's whole health (share 1), but spares one at full health at 1 HP.
        Player p = Host.Boot(Heightmap.Biome.Swamp);
        var gc = (Humanoid)Spawn("mw_spawn Greydwarf glass_cannon dist=2");
        Host.Frames(3);
        // A glass cannon's maximum health is forced down to 1, whatever its kind normally has.
        Assert.Equal(1f, gc.GetMaxHealth());
        p.EquipItem(Host.Give(p, "SwordSilver"));
        p.Block(true);
        Strike(gc, p);
        // Even with the player blocking with a sword, the first blow lands and leaves the
        // full-health player at exactly 1 HP.
        Assert.Equal(1f, p.GetHealth(), 3);
        Host.Seconds(2);
        Strike(gc, p);
        // The player is no longer at full health, so the second blow takes everything that is
        // left.
        Assert.True(p.GetHealth() <= 0f);
        Host.Hit(gc, 1f, p);
        Host.Frames(2);
        Assert.True(gc == null);
    }

    [Fact]
    public void VolatileStoresWhatItLosesAndBlastsThePlayerAndOthersButNotItsKind()
    {
        Player p = Host.Boot();
        Character vol = Spawn("mw_spawn Troll volatile dist=2");
        Character kin = Spawn("mw_spawn Greydwarf plain dist=2.5");
        Character boar = Spawn("mw_spawn Boar plain dist=1.5");
        Host.Frames(3);
        Host.Hit(vol, 40f, p);
        Host.Hit(vol, 20f, p);
        // Damage the volatile Troll takes is summed on its ZDO: 40 + 20 = 60.
        Assert.Equal(60f, Host.Zdo(vol).GetFloat("pm_vol_dmg"));
        Host.Seconds(4);
        // Four seconds in, the blast has not gone off yet.
        Assert.Equal(100f, p.GetHealth());
        Host.Seconds(1.5f);
        // Half the stored 60; the boar's share is capped at half its 10 health.
        Assert.Equal(70f, p.GetHealth(), 3);
        Assert.Equal(5f, boar.GetHealth(), 3);
        // The Greydwarf keeps its 40 as the Troll's kind. The Troll itself is only down the 60 it
        // took, 540 of 600.
        Assert.Equal(40f, kin.GetHealth());
        Assert.Equal(540f, vol.GetHealth());
        // The stored damage is cleared once the blast has gone off.
        Assert.Equal(0f, Host.Zdo(vol).GetFloat("pm_vol_dmg"));
    }

    [Fact]
    public void VolatileCountdownArmedByMwBlastWarnsAPlayerItWouldKill()
    {
        Player p = Host.Boot();
        Spawn("mw_spawn Troll volatile dist=2");
        Host.Frames(3);
        // At 40 health, the player would be killed by a 60 blast, which should trigger the lethal
        // warning.
        p.SetHealth(40f);
        // mw_blast arms the nearest volatile with a set charge and reports its distance, its
        // countdown and the size of the blast.
        Assert.StartsWith("mw_blast: Troll 2.0 m away will go off in 5 s with a blast of 60", Host.Run("mw_blast 60"));
        Host.Seconds(1);
        Assert.Equal("This blast will be lethal!", MessageHud.instance.GetLastMessage());
        Host.Seconds(4.5f);
        // By 5.5 s the 5 s countdown has run out and the blast has killed the player.
        Assert.True(p.IsDead());
    }

    [Fact]
    public void RadiatingWavesHurtNonAlliesInReachLessAtTheRim()
    {
        Player p = Host.Boot();
        Character rad = Spawn("mw_spawn Troll radiating dist=2");
        Character near = Spawn("mw_spawn Wolf plain dist=2.5");
        Character far = Spawn("mw_spawn Wolf plain dist=7");
        Character kin = Spawn("mw_spawn Greydwarf plain dist=3");
        Host.Seconds(1.5f);
        // pm_rad_last holds the tick of the last wave, so a nonzero value after 1.5 s shows that
        // one wave has gone out.
        long first = Host.Zdo(rad).GetLong("pm_rad_last");
        Assert.NotEqual(0L, first);
        float nearLoss = 80f - near.GetHealth(), farLoss = 80f - far.GetHealth();
        float centre = RadiatingEffect.CentreDamage(rad);
        // The wolves start at 80. The one at 2.5 m loses between 90% and all of the centre damage,
        // and the one at 7 m loses at least 30% of it but clearly less than the near one.
        Assert.InRange(nearLoss, centre * 0.9f, centre);
        Assert.InRange(farLoss, centre * 0.3f, nearLoss - 1f);
        Assert.True(p.GetHealth() < 100f);
        Assert.Equal(40f, kin.GetHealth());
        Host.Seconds(2.5f);
        // By 4 s a second wave has gone out, and it takes the same amount from the near wolf
        // again.
        Assert.True(Host.Zdo(rad).GetLong("pm_rad_last") > first);
        Assert.Equal(2f * nearLoss, 80f - near.GetHealth(), 2);
    }

    [Fact]
    public void ElementalGetsItsElementAtTheRollAndTurnsItsHitsIntoIt()
    {
        Host.Boot();
        MutationConfig game = Plugin.Cfg;
        var only = Host.DefaultConfig();
        // Every weight except elemental is set to zero and the chance is multiplied tenfold, so a
        // natural spawn is all but certain to roll elemental.
        foreach (MutationDef d in only.mutations.Values) d.weight = 0;
        only.mutations["elemental"].weight = 10;
        only.spawnChance.chanceMultiplier = 10f;
        Plugin.Cfg = only;
        try
        {
            // Host.Spawn, unlike an mw_spawn line, goes through the normal mutation roll.
            Character rolled = Host.Spawn("Greydwarf", new Vector3(0f, 0f, 30f));
            Host.Frames(3);
            Assert.Contains("elemental", API.GetMutations(rolled));
            // The element picked at the roll is stored in pm_elem, and it must be one of
            // ElementalEffect.All.
            Assert.Contains(Host.Zdo(rolled).GetString("pm_elem"), ElementalEffect.All);
        }
        finally { Plugin.Cfg = game; }
        // A frost one's slash lands as frost, which a Surtling is weak to; a poison one's as
        // poison, which a Skeleton shrugs off.
        Character frost = Spawn("mw_spawn Boar frost dist=2");
        Character poison = Spawn("mw_spawn Boar poison dist=3");
        Character surtling = Spawn("mw_spawn Surtling plain dist=6");
        Character skeleton = Spawn("mw_spawn Skeleton plain dist=8");
        Host.Frames(3);
        Host.Hit(surtling, 10f, frost);
        Host.Hit(skeleton, 10f, poison);
        Assert.Equal(5f, surtling.GetHealth(), 3);
        // The Skeleton keeps all 40 health, because the poison one's hit is dealt as poison.
        Assert.Equal(40f, skeleton.GetHealth());
    }

    [Fact]
    public void ElementalHitsLeaveTheirStatusForFiveSeconds()
    {
        Player p = Host.Boot();
        // Fire last: a burning player sheds frost and cold.
        foreach (var (element, status) in new[] { ("frost", PmFrost.Id), ("spirit", "Cold"), ("lightning", "Lightning"), ("poison", "Poison"), ("fire", "Burning") })
        {
            Character m = Spawn("mw_spawn Greydwarf " + element + " dist=3");
            Host.Frames(2);
            Host.Hit(p, 10f, m);
            Assert.True(Has(p, status), element);
            if (element == "frost")
            {
                float speed = 10f;
                p.GetSEMan().ModifySpeed(10f, ref speed, Vector3.forward);
                // The frost status slows movement by 30%: a speed of 10 comes out as 7.
                Assert.Equal(7f, speed, 2);
            }
            // Each monster is removed before the next one spawns, so only one attacker is near the
            // player at a time.
            ZNetScene.instance.Destroy(m.gameObject);
        }
        // Shock and poison keep biting after the blow.
        float after = p.GetHealth();
        Host.Seconds(2);
        Assert.True(p.GetHealth() < after - 1f);
        Host.Seconds(4);
        // Six seconds after the last hit, the shock, poison and burning statuses have all worn
        // off.
        Assert.DoesNotContain(p.GetSEMan().GetStatusEffects(), se => new[] { "Lightning", "Poison", "Burning" }.Contains(se.name));
    }

    [Fact]
    public void ElementalHealsFromItsOwnElementAndIsWeakToItsOpposite()
    {
        Player p = Host.Boot();
        Character fire = Spawn("mw_spawn Greydwarf fire");
        Host.Frames(3);
        // A fire elemental is made weak to frost.
        Assert.Equal(HitData.DamageModifier.Weak, fire.GetDamageModifiers().m_frost);
        fire.SetHealth(20f);
        var burn = new HitData { m_statusEffectHash = "Burning".GetStableHashCode() };
        burn.m_damage.m_fire = 10f;
        burn.SetAttacker(p);
        fire.Damage(burn);
        // A 10 fire hit heals the fire elemental by half its amount, from 20 to 25, and its
        // Burning status is not applied.
        Assert.Equal(25f, fire.GetHealth(), 3);
        Assert.False(Has(fire, "Burning"));
        var cold = new HitData();
        cold.m_damage.m_frost = 10f;
        cold.SetAttacker(p);
        fire.Damage(cold);
        // A 10 frost hit against the Weak modifier takes 15, from 25 to 10.
        Assert.Equal(10f, fire.GetHealth(), 3);
    }

    [Fact]
    public void FireElementalWarmsTheNearPlayerAndOthersKeepAwayButNotFireOnes()
    {
        Player p = Host.Boot();
        Character frost = Spawn("mw_spawn Boar frost dist=20");
        Host.Frames(3);
        // The frost Boar at 20 m first puts frost on the player, so its removal can be checked.
        Host.Hit(p, 4f, frost);
        Assert.True(Has(p, PmFrost.Id));
        Spawn("mw_spawn Troll fire dist=2.5");
        // Out of the player's sight, a plain Greydwarf flees another fire one; a fire one stays.
        Spawn("mw_spawn Troll fire dist=45");
        Character plain = Spawn("mw_spawn Greydwarf plain dist=46.5", still: false);
        Character fiery = Spawn("mw_spawn Greydwarf fire dist=46.5", still: false);
        Host.Seconds(1);
        // The fire Troll at 2.5 m removes the frost within a second.
        Assert.False(Has(p, PmFrost.Id));
        // The plain Greydwarf starts 1.5 m beyond the far fire Troll and has moved at least
        // another metre away from it, while the fire Greydwarf stays within half a metre of where
        // it started.
        Assert.True(plain.transform.position.z > 47.5f);
        Assert.InRange(fiery.transform.position.z, 46f, 47f);
        // Warmth comes once the frost's hold-off is over.
        Assert.False(Has(p, "CampFire"));
        Host.Seconds(5);
        Assert.True(Has(p, "CampFire"));
    }

    [Fact]
    public void DrenchingWetsANearPlayerWithItsElementsStatusToo()
    {
        Player p = Host.Boot();
        Character plain = Spawn("mw_spawn Boar drenching dist=2");
        Spawn("mw_spawn Boar drenching,spirit dist=20");
        Host.Seconds(2);
        // A drenching Boar at 2 m sets Wet for 10 s. The spirit one at 20 m is out of reach, so no
        // Cold is applied.
        Assert.Equal(10f, p.GetSEMan().GetStatusEffect("Wet".GetStableHashCode()).m_ttl);
        Assert.False(Has(p, "Cold"));
        ZNetScene.instance.Destroy(plain.gameObject);
        // A frost drenching Boar at the same range adds the frost status alongside Wet.
        Spawn("mw_spawn Boar drenching,frost dist=2");
        Host.Seconds(2);
        Assert.True(Has(p, PmFrost.Id));
        Assert.True(Has(p, "Wet"));
    }

    [Fact]
    public void VampiricHealsByItsShareOfTheDamageItDeals()
    {
        Player p = Host.Boot();
        Character plain = Spawn("mw_spawn Troll vampiric dist=2");
        Character elder = Spawn("mw_spawn Troll vampiric,elder dist=6");
        Character ancient = Spawn("mw_spawn Troll immortal dist=10");
        // pm_elder is set to zero so that this Troll heals at the base share.
        Host.Zdo(plain).Set("pm_elder", 0);
        Host.Frames(3);
        foreach (var (v, share) in new[] { (plain, 0.75f), (elder, 1f), (ancient, 1.5f) })
        {
            p.Heal(100f);
            v.SetHealth(100f);
            Host.Hit(p, 10f, v);
            // The heal equals the share times the health the player lost: 0.75, 1 or 1.5 times it.
            Assert.Equal(100f + share * (100f - p.GetHealth()), v.GetHealth(), 3);
        }
    }

    [Fact]
    public void VampiricBurnsInDaylightUntilItFindsARoof()
    {
        Host.Boot();
        // The time of day is held at 0.5, so the Troll stands in daylight.
        EnvMan.instance.m_timeOfDayOverride = 0.5f;
        // Out of the player's sight, with a roof 10 m to its side.
        Character v = Spawn("mw_spawn Troll vampiric dist=40", still: false);
        Host.Zdo(v).Set("pm_elder", 0);
        var roof = new GameObject("roof") { layer = LayerMask.NameToLayer("piece") };
        // The roof is 6 m square on the piece layer, 10 m to the side and 5 m up, so shelter under
        // it lies between x = 7 and x = 13.
        roof.AddComponent<BoxCollider>().size = new Vector3(6f, 0.2f, 6f);
        roof.transform.position = v.transform.position + new Vector3(10f, 5f, 0f);
        Host.Seconds(2);
        // Two seconds of daylight take at least 6 of the Troll's 600 health.
        Assert.True(v.GetHealth() <= 594f);
        // The Troll is steered by following a shade object named MutagenicWilds_shade.
        Assert.Equal("MutagenicWilds_shade", v.GetComponent<MonsterAI>().GetFollowTarget().name);
        Host.Seconds(2);
        Assert.InRange(v.transform.position.x, 7f, 13f);
        float sheltered = v.GetHealth();
        Host.Seconds(3);
        // Once it is under the roof, it loses no more health.
        Assert.Equal(sheltered, v.GetHealth());
    }

    [Fact]
    public void UndyingComesBackAsAnOozerThatRegrowsOrTakesTheOriginalWithIt()
    {
        Player p = Host.Boot();
        // The one left to regrow stands beyond the other, so the blobs that burst from the killed oozer
        // (which may roll a harmful aura) run at the player without passing it.
        Character first = Spawn("mw_spawn Boar undying dist=12");
        Character second = Spawn("mw_spawn Boar undying dist=3");
        Host.Frames(3);
        Host.Hit(first, 50f, p);
        Host.Frames(2);
        // The oozer left by the first kill is the newest character.
        Character regrows = Character.GetAllCharacters().Last();
        ZDO z = Host.Zdo(regrows);
        Assert.True(first == null);
        Assert.Equal("Boar", z.GetString("pm_oz_prefab"));
        Assert.Equal("undying", z.GetString("pm_oz_ids"));
        Assert.Equal(30f, regrows.GetMaxHealth());
        // The oozer's 30 maximum health starts at 0.4 of itself, which is 12.
        Assert.Equal(12f, regrows.GetHealth());
        Host.Hit(second, 50f, p);
        Host.Seconds(1);
        // The second Boar's oozer is killed after a one-second wait.
        Character killed = Character.GetAllCharacters().Last();
        int mark = Host.Mark();
        Host.Hit(killed, 100f, p);
        // After 17 s, the killed oozer has recreated its original Boar and killed it, and no Ooze
        // drops are left lying around.
        Host.Seconds(17);
        Assert.Contains(Host.LogSince(mark), l => l.Contains("Undying: final kill, original Boar recreated and killed"));
        Assert.DoesNotContain(UnityEngine.Object.FindObjectsOfType<ItemDrop>(), d => d.name.StartsWith("Ooze"));
        // The other, left alone, has regrown into the Boar at full health.
        Assert.True(regrows == null);
        Character back = Assert.Single(Character.GetAllCharacters(), c => c.name.StartsWith("Boar"));
        Assert.Equal(10f, back.GetHealth());
        // The regrown Boar records in pm_ud_used that its undying has been spent once, and it
        // keeps the undying mutation.
        Assert.Equal(1, Host.Zdo(back).GetInt("pm_ud_used"));
        Assert.Equal(new[] { "undying" }, API.GetMutations(back));
    }

    [Fact]
    public void ImmortalIsHeldAt1HpUntilAnAllblackBlowLetsItDie()
    {
        Player p = Host.Boot();
        Character immortal = Spawn("mw_spawn Boar immortal dist=1.5");
        Character troll = Spawn("mw_spawn Troll plain dist=30");
        Host.Frames(3);
        p.EquipItem(Host.Give(p, "SwordSilver"));
        Strike(p, immortal);
        Host.Frames(2);
        // The silver sword cannot take the immortal below 1 HP.
        Assert.Equal(1f, immortal.GetHealth());
        p.EquipItem(Host.Give(p, "pm_SwordAllblack"));
        // The wait gives the attack time to recover before the next swing.
        Host.Seconds(1.5f);
        Strike(p, immortal);
        Host.Frames(2);
        Assert.True(immortal == null);
        // On a plain beast only the sword's slash lands; its Allblack share does nothing.
        troll.transform.position = p.transform.position + p.transform.forward * 2f;
        Host.Seconds(1.5f);
        Strike(p, troll);
        // The sword's slash alone takes 75 of the Troll's 600.
        Assert.Equal(525f, troll.GetHealth());
    }

    // ---- rules ----

    [Fact]
    public void ChargeWarnsWithHysteresisAndNeverPulsesAtTheBlast()
    {
        // Threat is the blast divided by the health: 60 / 40 gives 1.5. It is capped at 4, so 10 /
        // 0.3 and 1000 / 10 both give 4.
        Assert.Equal(1.5f, ChargeRules.Threat(60f, 40f));
        Assert.Equal(4f, ChargeRules.Threat(10f, 0.3f));
        Assert.Equal(4f, ChargeRules.Threat(1000f, 10f));
        // The warning needs its previous state: at a ratio of 0.95 it does not start, but if it
        // was already on it stays on, and it turns off again at 0.85.
        Assert.False(ChargeRules.Lethal(false, 0.95f));
        Assert.True(ChargeRules.Lethal(true, 0.95f));
        Assert.False(ChargeRules.Lethal(true, 0.85f));
        // A 5 s period gives four pulses before the blast, none when the period is zero, and pulse
        // 2 of that period falls at 2 s.
        Assert.Equal(4, ChargeRules.PulsesDue(5f, 5f));
        Assert.Equal(0, ChargeRules.PulsesDue(0f, 5f));
        Assert.Equal(2f, ChargeRules.PulseTime(2, 5f));
        // A second of grace after the period covers the blast itself.
        Assert.True(ChargeRules.Charging(6f, 5f));
        Assert.False(ChargeRules.Charging(6.1f, 5f));
        // A big body widens the reach by 1.5 at most; no reach reaches nothing.
        Assert.True(ChargeRules.InReach(5.4f, 3f, 4f));
        Assert.False(ChargeRules.InReach(5.6f, 3f, 4f));
        Assert.False(ChargeRules.InReach(0f, 1f, 0f));
    }

    [Fact]
    public void FireWarmsWithinReachAndBandAndShockTakesItsShare()
    {
        // The warming reach is 2.5 at zero and rises to 8 for an argument of 14.
        Assert.Equal(2.5f, FireRules.WarmReach(0f));
        Assert.Equal(8f, FireRules.WarmReach(14f));
        // With a reach of 2.5 plus a body term, 2.9 m still warms and 3.1 m does not. A second
        // argument of 4 fails even at 1 m.
        Assert.True(FireRules.Warms(2.9f, 0f, 0f, 1.8f, 0.5f));
        Assert.False(FireRules.Warms(3.1f, 0f, 0f, 1.8f, 0.5f));
        Assert.False(FireRules.Warms(1f, 4f, 0f, 1.8f, 0.5f));
        Assert.Equal(3f, FireRules.BurnShare(3f, 5f));
        // Shock moves 4 of a 10 slash hit into lightning and leaves 6 slash.
        var phys = FireRules.ShockSplit(new FireRules.Dmg { slash = 10f }, 4f);
        Assert.Equal((6f, 4f), (phys.slash, phys.lightning));
        var elem = FireRules.ShockSplit(new FireRules.Dmg { fire = 10f }, 4f);
        // For a fire hit, the 4 moves into lightning, the rest is dealt as blunt, and no fire is
        // left.
        Assert.Equal((6f, 0f, 4f), (elem.blunt, elem.fire, elem.lightning));
    }

    [Fact]
    public void FrostHoldsThenThawsAndAGuardedBlowLandsOnlyWhenItHurts()
    {
        // The slow is full for the first 2 s, then thaws in a straight line to nothing at 5 s: at
        // 3.5 s it is half. If the hold is longer than the duration, the slow stays full, and a
        // zero duration gives no slow.
        Assert.Equal(1f, FrostRules.SlowShare(1f, 5f, 2f));
        Assert.Equal(0.5f, FrostRules.SlowShare(3.5f, 5f, 2f), 3);
        Assert.Equal(0f, FrostRules.SlowShare(5f, 5f, 2f));
        Assert.Equal(1f, FrostRules.SlowShare(4f, 5f, 9f));
        Assert.Equal(0f, FrostRules.SlowShare(0f, 0f, 2f));
        // An unguarded blow always lands. A guarded one lands only if it lowered health, passes a
        // difference of 1, or is flagged; a difference of 0.005 does not count.
        Assert.True(FrostRules.Landed(false, 100f, 100f, false, 0f));
        Assert.False(FrostRules.Landed(true, 100f, 100f, false, 0.005f));
        Assert.True(FrostRules.Landed(true, 100f, 100f, false, 1f));
        Assert.True(FrostRules.Landed(true, 100f, 99f, false, 0f));
        Assert.True(FrostRules.Landed(true, 100f, 100f, true, 0f));
    }

    [Fact]
    public void DrainsWithinAWindowHealOnlyTheirRise()
    {
        // The window is 0.75 of the argument, at least 0.3 and at most 1.5, and a NaN argument
        // gives 1.5.
        Assert.Equal(1.5f, DrainRules.WindowFor(2f));
        Assert.Equal(0.75f, DrainRules.WindowFor(1f));
        Assert.Equal(0.3f, DrainRules.WindowFor(0.2f));
        Assert.Equal(1.5f, DrainRules.WindowFor(float.NaN));
        var g = new DrainRules.Group();
        // Within a window, a drain heals only by how much it rises above the group's peak: 5, then
        // 8 - 5 = 3, then 0 for 6. At 3 s the window has passed and a new group starts with 6. A
        // time earlier than the group's start also starts afresh, and a negative amount heals
        // nothing.
        Assert.Equal(5f, DrainRules.Add(ref g, 0f, 5f, 1.5f));
        Assert.Equal(3f, DrainRules.Add(ref g, 1f, 8f, 1.5f));
        Assert.Equal(0f, DrainRules.Add(ref g, 1.2f, 6f, 1.5f));
        Assert.Equal(6f, DrainRules.Add(ref g, 3f, 6f, 1.5f));
        Assert.Equal(4f, DrainRules.Add(ref g, 2f, 4f, 1.5f));
        Assert.Equal(0f, DrainRules.Add(ref g, 2f, -1f, 1.5f));
    }

    [Fact]
    public void OozerSizeHealthAndGraceFollowTheOriginal()
    {
        Assert.Equal(0.6f, UndyingRules.OozerScale(0.5f, 1.6f, 0.75f, 2.4f, 0.9f), 3);
        // The oozer's scale is capped at MaxScale, and a zero third argument gives a scale of 1.
        Assert.Equal(UndyingRules.MaxScale, UndyingRules.OozerScale(10f, 20f, 0.5f, 1f, 1f));
        Assert.Equal(1f, UndyingRules.OozerScale(0.5f, 1.6f, 0f, 2.4f, 0.9f));
        // The oozer's maximum health has a floor of 30, so 10 becomes 30, while 200 stays 200.
        Assert.Equal(30f, UndyingRules.OozerMaxScaled(10f, 0.5f, 0.5f, 30f));
        Assert.Equal(200f, UndyingRules.OozerMaxScaled(200f, 2f, 0.5f, 30f));
        Assert.Equal(12f, UndyingRules.OozerStart(30f, 0.4f), 3);
        // The starting health is the given share of the maximum, but never below 0.5.
        Assert.Equal(0.5f, UndyingRules.OozerStart(1f, 0.4f));
        long born = 10 * TimeSpan.TicksPerSecond;
        // Grace lasts the given number of seconds after birth: 0.4 s is inside, exactly 0.5 s is
        // out, and a time before birth is out.
        Assert.True(UndyingRules.InGrace(born, born + TimeSpan.TicksPerSecond * 4 / 10, 0.5f));
        Assert.False(UndyingRules.InGrace(born, born + TimeSpan.TicksPerSecond / 2, 0.5f));
        Assert.False(UndyingRules.InGrace(born, born - 1, 0.5f));
        // StillNeedsKilling is false for 4.1 against 4 and true for 3 against 4.
        Assert.False(UndyingRules.StillNeedsKilling(false, 5f, 4.1f, 4f));
        Assert.True(UndyingRules.StillNeedsKilling(false, 5f, 3f, 4f));
    }
}
