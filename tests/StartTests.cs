/*
 * Checks that loading the plug-in through Host binds its settings file, builds the live config,
 * patches Character.Awake and writes diagnostics to the log. Plugin state is static and shared
 * across tests, so each test loads or boots first and then reads Plugin.Cfg, Plugin.LocalCfg and
 * the log. Host.Mark is taken before an action so that LogSince sees only the lines written after
 * it.
 */
using System.IO;
using System.Linq;
using HarmonyLib;
using MutagenicWilds;
using Xunit;

namespace MutagenicWilds.Tests;

/// <summary>The loader starts the real plug-in.</summary>
public class StartTests
{
    [Fact]
    public void StartBindsSettingsBuildsTheConfigAndPatchesTheGame()
    {
        // The mark comes before the load so the version-line check below sees only what this load
        // wrote.
        int mark = Host.Mark();
        Host.Load();
        Assert.Null(Plugin.Degraded);
        Assert.NotNull(Plugin.Cfg);
        Assert.Same(Plugin.Cfg, Plugin.LocalCfg);
        // Sorting both key lists lets the loaded mutations match the built-in default text in any
        // order.
        Assert.Equal(MutationConfig.FromText(Plugin.DefaultText()).mutations.Keys.OrderBy(k => k),
            Plugin.Cfg.mutations.Keys.OrderBy(k => k));
        var info = Harmony.GetPatchInfo(AccessTools.Method(typeof(Character), "Awake"));
        Assert.Contains(info.Postfixes, p => p.owner == Plugin.Guid);
        Assert.NotNull(MutationRoller.GlobalKey);
        Assert.Contains(Host.LogSince(mark), l => l.Contains("Mutagenic Wilds 0.9.4 on") && l.Contains("1.0.20"));
        string cfg = File.ReadAllText(Host.CfgPath);
        foreach (string section in new[] { "[01 - Spawn chance]", "[13 - First finds]", "[Mutation - Vampiric]",
                     "[07 - Display]", "[08 - Items]", "[12 - Compendium]", "[00 - Mod]" })
            Assert.Contains(section, cfg);
        Assert.Contains("Glyph linger seconds = 6", cfg);
        Assert.Contains("Settings version = 7", cfg);
    }

    [Fact]
    public void ASecondStartKeepsAChangedValue()
    {
        Host.Load();
        // The root is kept so that the second load reads this same settings file.
        string root = Host.Root;
        // The replacements match only whole lines ending in "\n" whose values are still 1 and 4.
        string text = File.ReadAllText(Host.CfgPath).Replace("Chance multiplier = 1\n", "Chance multiplier = 2.5\n")
            .Replace("Lose seconds = 4\n", "Lose seconds = 0\n"); // its help offers 0: never gives up
        File.WriteAllText(Host.CfgPath, text);
        Host.Load(root);
        Assert.Equal(2.5f, Plugin.Cfg.spawnChance.chanceMultiplier);
        Assert.Equal(0f, Plugin.Cfg.EffectFloat("rabid", "loseSeconds", 4f));
        // Changed values must give a config hash that differs from the default one.
        Assert.NotEqual(MutationConfig.FromText(Plugin.DefaultText()).Rebuild().Hash, Plugin.Cfg.Hash);
    }

    [Fact]
    public void AnOldSettingsFileIsMovedUpgradedAndBackedUp()
    {
        // A fresh root holds no file from earlier tests. The version-6 file uses the section name
        // "1 - Spawn chance" and not "01 - Spawn chance".
        string root = Host.NewRoot();
        string path = Path.Combine(root, "BepInEx", "config", Plugin.Guid + ".cfg");
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, "[00 - Mod]\nSettings version = 6\n\n[1 - Spawn chance]\nChance multiplier = 3\n\n" +
            "[Mutation - Vampiric]\nElder chance = 0.5\n");
        int mark = Host.Mark();
        Host.Load(root);
        Assert.Equal(3f, Plugin.Cfg.spawnChance.chanceMultiplier);
        // The upgrade turns this file's elder chance of 0.5 into 0.25, compared to three decimal
        // places, and logs the change.
        Assert.Equal(0.25f, Plugin.Cfg.EffectFloat("vampiric", "elderChance", 0f), 3);
        Assert.True(File.Exists(path + ".bak-v6"));
        Assert.Contains(Host.LogSince(mark), l => l.Contains("Settings: Mutation - Vampiric / Elder chance 0.5 -> 0.25"));
        Assert.Contains("Settings version = 7", File.ReadAllText(path));
    }

    [Fact]
    public void ASettingChangeRebuildsTheConfigUnlessTheServersIsInForce()
    {
        Host.Load();
        // One changed entry must cause exactly one rebuild, so the epoch rises by exactly one.
        int epoch = Plugin.CfgEpoch;
        var entry = (BepInEx.Configuration.ConfigEntry<float>)Host.Config[new BepInEx.Configuration.ConfigDefinition("01 - Spawn chance", "Chance multiplier")];
        entry.Value = 4f;
        Assert.Equal(epoch + 1, Plugin.CfgEpoch);
        Assert.Equal(4f, Plugin.Cfg.spawnChance.chanceMultiplier);
        Assert.Same(Plugin.Cfg, Plugin.LocalCfg);

        var server = Plugin.Cfg;
        // While the server's config is in force, a change rebuilds only LocalCfg, and Cfg keeps
        // the server's object until UseLocalConfig.
        Plugin.OnServerCfg = true;
        entry.Value = 2f;
        Assert.Same(server, Plugin.Cfg);
        Assert.Equal(2f, Plugin.LocalCfg.spawnChance.chanceMultiplier);
        Plugin.UseLocalConfig();
        Assert.Same(Plugin.LocalCfg, Plugin.Cfg);
    }

    [Fact]
    public void DiagnosticsLogEachFaultOnceAndSlowSpawnsAndFrames()
    {
        Host.Boot();
        int mark = Host.Mark();
        // The same place and exception are reported twice but must leave a single line.
        for (int i = 0; i < 2; i++) Safe.Err("test place", new System.InvalidOperationException("boom"));
        Assert.Single(Host.LogSince(mark), l => l.Contains("test place") && l.Contains("InvalidOperationException"));
        var sw = Perf.Start();
        // The 5 ms sleep must count as slow for Perf.Stop to log the step.
        System.Threading.Thread.Sleep(5);
        Perf.Stop(sw, "test step");
        Assert.Contains(Host.LogSince(mark), l => l.Contains("Slow spawn step: test step took"));
        // Frames of 50 ms for more than three seconds: Plugin.Update feeds the probe. Earlier tests'
        // coarse frames used up the window's lines, so it starts as in a fresh game.
        var window = Traverse.Create(typeof(PerfProbe)).Field("Window").GetValue();
        Traverse.Create(window).Field("_logs").SetValue(0);
        Traverse.Create(window).Field("_lastLog").SetValue(-1000f);
        // 70 frames of 0.05 s make 3.5 s, just over the three seconds.
        Host.Frames(70, 0.05f);
        Assert.Contains(Host.LogSince(mark), l => l.Contains("Slow frames: "));
    }
}
