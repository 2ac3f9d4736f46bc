/*
 * Checks the plug-in's pure rule helpers without booting the engine: config parsing and its
 * rejections, the versioned upgrade plan, the first-find record, and the blast, shelter and absorb
 * arithmetic. Most calls take plain values and compare exact results, while the config and
 * glass-cannon checks read the plug-in's default config text through Host.DefaultConfig.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MutagenicWilds;
using Xunit;

namespace MutagenicWilds.Tests;

/// <summary>The pure rules the jobs rest on, related cases grouped.</summary>
public class RulesTests
{
    [Fact]
    public void ConfigTextIsRejectedWhenEmptyOrIncomplete()
    {
        // Each rejection is checked by its exact message, so any rewording in MutationConfig
        // breaks these asserts.
        Assert.Equal("config: empty", Assert.Throws<Exception>(() => MutationConfig.FromText("null")).Message);
        Assert.Equal("config: no mutations defined", Assert.Throws<Exception>(() => MutationConfig.FromText("{\"pairs\":{}}")).Message);
        Assert.Equal("config: no pairs defined",
            Assert.Throws<Exception>(() => MutationConfig.FromText("{\"mutations\":{\"rabid\":{\"label\":\"Rabid\"}}}")).Message);
        string two = "{\"mutations\":{\"rabid\":{\"label\":\"Rabid\"},\"alpha\":{\"label\":\"Alpha\"}},\"pairs\":{}}";
        // Rabid is defined before alpha, yet the missing pair is reported as alpha+rabid, so pair
        // names are expected in alphabetical order.
        Assert.Equal("config: missing pair names: alpha+rabid", Assert.Throws<Exception>(() => MutationConfig.FromText(two)).Message);
        var a = Host.DefaultConfig();
        Assert.Equal(64, a.Hash.Length);
        // A defined effect returns its configured value, while an unknown key falls back to the
        // supplied default.
        Assert.Equal(0.75f, a.EffectFloat("vampiric", "lifesteal", 0f), 3);
        Assert.Equal(9f, a.EffectFloat("vampiric", "nosuch", 9f));
    }

    [Fact]
    public void UpgradePlanReplacesOnlyOldDefaultsAndChainsSteps()
    {
        var file = new Dictionary<string, string>
        {
            ["Mutation - Drenching/Tint colour"] = "#26948C",
            ["Mutation - Golden/Spot distance"] = "28",
        };
        // The lookup returns null for a key absent from the file, which the plan reports as
        // Missing.
        var plan = ConfigVersionRules.Plan(ConfigVersionRules.Steps, 1, 7,
            (s, k) => file.TryGetValue(s + "/" + k, out var v) ? v : null);
        var tint = plan.Where(c => c.Step.Key == "Tint colour").ToList();
        // Tint colour has two steps, and both replace: the second step sees the value the first
        // wrote, which its Was records as #1AEBA8.
        Assert.Equal(new[] { ConfigVersionRules.Outcome.Replaced, ConfigVersionRules.Outcome.Replaced }, tint.Select(c => c.Outcome));
        Assert.Equal("#1AEBA8", tint[1].Was);
        // A value of 28 matches no old default, so the user's setting is kept.
        Assert.Equal(ConfigVersionRules.Outcome.KeptCustom, plan.Single(c => c.Step.Key == "Spot distance").Outcome);
        Assert.Equal(ConfigVersionRules.Outcome.Missing, plan.First(c => c.Step.Key == "Elder chance").Outcome);
        // Planning from a version to itself yields no steps, even when every key has a value.
        Assert.Empty(ConfigVersionRules.Plan(ConfigVersionRules.Steps, 7, 7, (s, k) => "x"));
    }

    [Fact]
    public void FirstFindBookKeepsTheFirstClaimAndCountsBadLines()
    {
        var book = new FirstFindBook();
        // Only the first claim on a key wins; a later claim returns false and leaves the record
        // alone.
        Assert.True(book.Claim("m:vampiric", "Ann\tX", 5));
        Assert.False(book.Claim("m:vampiric", "Bob", 9));
        // The tab in "Ann\tX" comes back as a space, keeping the tab-separated fields intact. The
        // two appended lines, one with an unknown x: prefix and one with a non-numeric count, are
        // skipped and counted as bad.
        var back = FirstFindBook.Parse(book.Serialize() + "x:bad\tBob\t1\nm:giant\tCy\tnot-a-number\n", out int bad);
        Assert.Equal("Ann X", back.Get("m:vampiric").name);
        Assert.Equal(2, bad);
        Assert.Null(FirstFindBook.Parse("not the header", out _));
    }

    [Fact]
    public void BlastArmourScalesAndInverts()
    {
        // 10 damage through 4 armour leaves 10-4=6, and through 10 armour it leaves
        // 10²/(4·10)=2.5.
        Assert.Equal(6f, BlastRules.AfterArmour(10f, 4f));
        Assert.Equal(2.5f, BlastRules.AfterArmour(10f, 10f));
        Assert.Equal(10f, BlastRules.BeforeArmour(2.5f, 10f), 3);
        // A blast under the victim's cap passes untouched; one over it is cut to the cap, worked out
        // through its armour (100 on 100 health capped at half, through 10 armour: 60 lands as 50); no cap, no cut.
        Assert.Equal(10f, BlastRules.ForVictim(10f, 100f, 0f, 0.5f));
        Assert.Equal(50f, BlastRules.ForVictim(80f, 100f, 0f, 0.5f));
        Assert.Equal(60f, BlastRules.ForVictim(100f, 100f, 10f, 0.5f), 3);
        Assert.Equal(100f, BlastRules.ForVictim(100f, 100f, 0f, 0f));
    }

    [Fact]
    public void ShelterBurnCarriesTheRemainderAndTheSearchGivesUpWhenStuck()
    {
        float owed = 0f;
        // At a rate of 100·0.01, the 0.5 owed after half a second is under one and is held back.
        // The next second adds 1.0, so 1.5 burns and the debt clears.
        Assert.Equal(0f, ShelterRules.BurnNow(ref owed, 100f, 0.01f, 0.5f));
        Assert.Equal(1.5f, ShelterRules.BurnNow(ref owed, 100f, 0.01f, 1f), 3);
        Assert.Equal(0f, owed);
        Assert.False(ShelterRules.Wants(true, 0.01f, false, false));
        Assert.False(ShelterRules.Wants(true, 0.01f, true, true));
        // Coordinates on either side of zero must land in different cells.
        Assert.NotEqual(ShelterRules.Cell(-1f, 0f), ShelterRules.Cell(1f, 0f));
        // The search starts on the near ring and steps round each ring.
        Assert.Equal(1, ShelterRules.Rings(0f));
        Assert.Equal(3, ShelterRules.Rings(13f));
        Assert.Equal(28, ShelterRules.PointsIn(5));
        Assert.Equal(34f, ShelterRules.RingDistance(99));
        ShelterRules.Offset(1, 3, 0f, out float dx, out float dz);
        Assert.Equal(8f, dx, 3);
        Assert.Equal(0f, dz, 3);
        // The stuck threshold lies between 5.9 and 6.
        Assert.True(ShelterRules.Stuck(6f));
        Assert.False(ShelterRules.Stuck(5.9f));
    }

    [Fact]
    public void AbsorbGainIsCappedAndTheGlassCannonSparesFullHealth()
    {
        // Half of 40 is 20, which is capped at 10·1.5=15; a multiplier of 0 removes the cap.
        Assert.Equal(15f, AbsorbRules.Gain(40f, 0.5f, 10f, 1.5f));
        Assert.Equal(20f, AbsorbRules.Gain(40f, 0.5f, 10f, 0f));
        Assert.False(AbsorbRules.Digesting(100, 95, 0f));
        Assert.True(AbsorbRules.Digesting(100, 95, 10f));
        Assert.True(AbsorbRules.SparesFullHealth(true, 100f, 100f, true));
        Assert.False(AbsorbRules.SparesFullHealth(false, 100f, 100f, true));
        Assert.Equal(40f, AbsorbRules.GlassCannonTopUp(100f, 0.5f, 10f));
        // A share of one leaves nothing to top up.
        Assert.Equal(0f, AbsorbRules.GlassCannonTopUp(100f, 1f, 10f));
        // The glass cannon's share comes from the biome, only below one; none set is one.
        var cfg = Host.DefaultConfig();
        Assert.Equal(0.5f, AbsorbRules.GlassCannonShare(cfg, "Meadows"));
        Assert.Equal(1f, AbsorbRules.GlassCannonShare(cfg, "Swamp"));
        Assert.Equal(1f, AbsorbRules.GlassCannonShare(cfg, "Plains"));
    }
}
