using System;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using HarmonyLib;
using MutagenicWilds;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MutagenicWilds.Tests;

/// <summary>Starts the loader with the real plug-in, as example/ does; the engine state is global.</summary>
public static class Host
{
    public static string Root;

    /// <summary>A fresh start of the game with the plug-in, in a new root folder unless one is given.</summary>
    public static void Load(string root = null)
    {
        // A restarted game has no patches left from the last run.
        new Harmony(Plugin.Guid).UnpatchAll(Plugin.Guid);
        foreach (var info in Chainloader.PluginInfos.Values.Where(i => i.Instance != null))
            UnityEngine.Object.DestroyImmediate(info.Instance.gameObject);
        Root = root ?? NewRoot();
        Chainloader.Start(Root, typeof(Plugin).Assembly);
    }

    public static string NewRoot()
    {
        string dir = Path.Combine(Path.GetTempPath(), "mw-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    public static BepInEx.Configuration.ConfigFile Config => Chainloader.PluginInfos[Plugin.Guid].Instance.Config;

    public static string CfgPath => Path.Combine(Root, "BepInEx", "config", Plugin.Guid + ".cfg");

    public static void Frames(int n, float dt = 0.02f)
    {
        for (int i = 0; i < n; i++) EngineLoop.Step(dt);
    }

    public static void Seconds(float s) => Frames((int)Math.Ceiling(s / 0.1f), 0.1f);

    /// <summary>Log lines written since the mark.</summary>
    public static int Mark() { lock (ManualLogSource.Lines) return ManualLogSource.Lines.Count; }

    public static string[] LogSince(int mark)
    {
        lock (ManualLogSource.Lines) return ManualLogSource.Lines.Skip(mark).ToArray();
    }
}
