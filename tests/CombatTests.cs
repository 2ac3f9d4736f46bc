using System;
using System.Collections.Generic;
using System.Linq;
using MutagenicWilds;
using UnityEngine;
using Xunit;

namespace MutagenicWilds.Tests;

/// <summary>J29-J42: combat mutations, driven through Character.Damage, attacks and frames.</summary>
public class CombatTests
{
    /// <summary>Runs an mw_spawn line and returns the creature it made (the newest one), its AI
    /// switched off before its first frame unless it should move.</summary>
    static Character Spawn(string line, bool still = true)
    {
        Assert.StartsWith("spawned 1 x", Host.Run(line));
        Character c = Character.GetAllCharacters().Last(x => !x.IsPlayer());
        if (still) c.GetComponent<BaseAI>().enabled = false;
        return c;
    }

    /// <summary>A plain weapon blow from the attacker.</summary>
    static void Hit(Character victim, Character from, float slash)
    {
        var hit = new HitData { m_point = victim.transform.position };
        hit.m_damage.m_slash = slash;
        hit.SetAttacker(from);
        victim.Damage(hit);
    }

    /// <summary>The attacker swings its weapon at the target, as its AI or the player would.</summary>
    static void Strike(Humanoid attacker, Character target)
    {
        attacker.SetLookDir(target.transform.position - attacker.transform.position);
        Assert.True(attacker.StartAttack(target));
    }

    static void Wield(Player p, string item)
    {
        GameObject prefab = ObjectDB.instance.GetItemPrefab(item);
        ItemDrop.ItemData data = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        data.m_dropPrefab = prefab;
        p.GetInventory().AddItem(data);
        p.EquipItem(data);
    }

    static bool Has(Character c, string status) => c.GetSEMan().HaveStatusEffect(status.GetStableHashCode());

    [Fact]
    public void AKillRaisesTheKilledEventButALethalBlowItSurvivesDoesNot()
    {
        Player p = Host.Boot();
        var kills = new List<(Character victim, string[] ids, Character killer)>();
        Action<Character, string[], Character> note = (v, ids, k) => kills.Add((v, ids, k));
        API.OnMutatedCreatureKilled += note;
        try
        {
            Character boar = Spawn("mw_spawn Boar volatile");
            Character undying = Spawn("mw_spawn Greydwarf undying dist=6");
            Host.Frames(3);
            Hit(undying, p, 500f);
            Hit(boar, p, 500f);
            Host.Frames(3);
            var kill = Assert.Single(kills);
            Assert.Equal(new[] { "volatile" }, kill.ids);
            Assert.Same(p, kill.killer);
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
        Assert.Equal(1f, gc.GetMaxHealth());
        Wield(p, "SwordSilver");
        p.Block(true);
        Strike(gc, p);
        Assert.Equal(1f, p.GetHealth(), 3);
        Host.Seconds(2);
        Strike(gc, p);
        Assert.True(p.GetHealth() <= 0f);
        Hit(gc, p, 1f);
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
        Hit(vol, p, 40f);
        Hit(vol, p, 20f);
        Assert.Equal(60f, Host.Zdo(vol).GetFloat("pm_vol_dmg"));
        int mark = Host.Mark();
        Host.Seconds(4);
        Assert.Equal(100f, p.GetHealth());
        Host.Seconds(1.5f);
        // Half the stored 60; the boar's share is capped at half its 10 health.
        Assert.Equal(70f, p.GetHealth(), 3);
        Assert.Equal(5f, boar.GetHealth(), 3);
        Assert.Equal(40f, kin.GetHealth());
        Assert.Equal(540f, vol.GetHealth());
        Assert.Equal(0f, Host.Zdo(vol).GetFloat("pm_vol_dmg"));
        Assert.Contains(Host.LogSince(mark), l => l.Contains("Volatile: Troll blast 30.0") && l.Contains("2 creature(s) hit"));
    }

    [Fact]
    public void VolatileCountdownArmedByMwBlastWarnsAPlayerItWouldKill()
    {
        Player p = Host.Boot();
        Spawn("mw_spawn Troll volatile dist=2");
        Host.Frames(3);
        p.SetHealth(40f);
        Assert.StartsWith("mw_blast: Troll 2.0 m away will go off in 5 s with a blast of 60", Host.Run("mw_blast 60"));
        Host.Seconds(1);
        Assert.Equal("This blast will be lethal!", MessageHud.instance.GetLastMessage());
        Host.Seconds(4.5f);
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
        long first = Host.Zdo(rad).GetLong("pm_rad_last");
        Assert.NotEqual(0L, first);
        float nearLoss = 80f - near.GetHealth(), farLoss = 80f - far.GetHealth();
        float centre = RadiatingEffect.CentreDamage(rad);
        Assert.InRange(nearLoss, centre * 0.9f, centre);
        Assert.InRange(farLoss, centre * 0.3f, nearLoss - 1f);
        Assert.True(p.GetHealth() < 100f);
        Assert.Equal(40f, kin.GetHealth());
        Host.Seconds(2.5f);
        Assert.True(Host.Zdo(rad).GetLong("pm_rad_last") > first);
        Assert.Equal(2f * nearLoss, 80f - near.GetHealth(), 2);
    }

    [Fact]
    public void ElementalGetsItsElementAtTheRollAndTurnsItsHitsIntoIt()
    {
        Host.Boot();
        MutationConfig game = Plugin.Cfg;
        var only = MutationConfig.FromText(Plugin.DefaultText());
        foreach (MutationDef d in only.mutations.Values) d.weight = 0;
        only.mutations["elemental"].weight = 10;
        only.spawnChance.chanceMultiplier = 10f;
        Plugin.Cfg = only;
        try
        {
            Character rolled = Host.Spawn("Greydwarf", new Vector3(0f, 0f, 30f));
            Host.Frames(3);
            Assert.Contains("elemental", API.GetMutations(rolled));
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
        Hit(surtling, frost, 10f);
        Hit(skeleton, poison, 10f);
        Assert.Equal(5f, surtling.GetHealth(), 3);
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
            Hit(p, m, 10f);
            Assert.True(Has(p, status), element);
            if (element == "frost")
            {
                float speed = 10f;
                p.GetSEMan().ModifySpeed(10f, ref speed, Vector3.forward);
                Assert.Equal(7f, speed, 2);
            }
            ZNetScene.instance.Destroy(m.gameObject);
        }
        // Shock and poison keep biting after the blow.
        float after = p.GetHealth();
        Host.Seconds(2);
        Assert.True(p.GetHealth() < after - 1f);
        Host.Seconds(4);
        Assert.DoesNotContain(p.GetSEMan().GetStatusEffects(), se => new[] { "Lightning", "Poison", "Burning" }.Contains(se.name));
    }

    [Fact]
    public void ElementalHealsFromItsOwnElementAndIsWeakToItsOpposite()
    {
        Player p = Host.Boot();
        Character fire = Spawn("mw_spawn Greydwarf fire");
        Host.Frames(3);
        Assert.Equal(HitData.DamageModifier.Weak, fire.GetDamageModifiers().m_frost);
        fire.SetHealth(20f);
        var burn = new HitData { m_statusEffectHash = "Burning".GetStableHashCode() };
        burn.m_damage.m_fire = 10f;
        burn.SetAttacker(p);
        fire.Damage(burn);
        Assert.Equal(25f, fire.GetHealth(), 3);
        Assert.False(Has(fire, "Burning"));
        var cold = new HitData();
        cold.m_damage.m_frost = 10f;
        cold.SetAttacker(p);
        fire.Damage(cold);
        Assert.Equal(10f, fire.GetHealth(), 3);
    }

    [Fact]
    public void FireElementalWarmsTheNearPlayerAndOthersKeepAwayButNotFireOnes()
    {
        Player p = Host.Boot();
        Character frost = Spawn("mw_spawn Boar frost dist=20");
        Host.Frames(3);
        Hit(p, frost, 4f);
        Assert.True(Has(p, PmFrost.Id));
        Spawn("mw_spawn Troll fire dist=2.5");
        Character plain = Spawn("mw_spawn Greydwarf plain dist=4", still: false);
        Character fiery = Spawn("mw_spawn Greydwarf fire dist=4", still: false);
        Host.Seconds(1);
        Assert.False(Has(p, PmFrost.Id));
        Assert.True(plain.transform.position.z > 4.5f);
        Assert.True(fiery.transform.position.z < 3.5f);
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
        Assert.Equal(10f, p.GetSEMan().GetStatusEffect("Wet".GetStableHashCode()).m_ttl);
        Assert.False(Has(p, "Cold"));
        ZNetScene.instance.Destroy(plain.gameObject);
        Spawn("mw_spawn Boar drenching,frost dist=2");
        Host.Seconds(2);
        Assert.True(Has(p, PmFrost.Id));
        Assert.True(Has(p, "Wet"));
    }

    [Fact]
    public void ZZScratch()
    {
        Host.Boot();
        var m = HarmonyLib.AccessTools.Method(typeof(BaseAI), "AvoidFire");
        new HarmonyLib.Harmony("x").Unpatch(m, HarmonyLib.HarmonyPatchType.Prefix, Plugin.Guid);
        try { FireElementalWarmsTheNearPlayerAndOthersKeepAwayButNotFireOnes(); }
        finally { Host.Load(); }
    }
}
