using System;
using System.IO;
using System.Linq;
using System.Reflection;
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

    /// <summary>A fresh start of the game with the plug-in (and other plug-ins' assemblies), in a new root folder unless one is given.</summary>
    public static void Load(string root = null, params Assembly[] others)
    {
        Unload();
        Root = root ?? NewRoot();
        Chainloader.Start(Root, others.Prepend(typeof(Plugin).Assembly).ToArray());
    }

    /// <summary>Ends the last run: a restarted game has none of its plug-ins or patches left.</summary>
    public static void Unload()
    {
        foreach (string id in Chainloader.PluginInfos.Keys.Append(Plugin.Guid).Distinct().ToList()) new Harmony(id).UnpatchAll(id);
        foreach (var info in Chainloader.PluginInfos.Values.Where(i => i.Instance != null))
            UnityEngine.Object.DestroyImmediate(info.Instance.gameObject);
    }

    static string _bootRoot;

    /// <summary>A fresh world with the local player, the plug-in loaded with default settings (open to players on a loopback port when one is given, 0: any free one).</summary>
    public static Player Boot(Heightmap.Biome biome = Heightmap.Biome.Meadows, int openPort = -1)
    {
        if (_bootRoot == null || Root != _bootRoot)
        {
            Load();
            _bootRoot = Root;
        }
        Player p = GameWorld.Start(biome: biome, openPort: openPort);
        Frames(2);
        return p;
    }

    /// <summary>Runs a console line and returns what it printed.</summary>
    public static string Run(string line) => string.Join("\n", GameWorld.Command(line));

    /// <summary>Spawns a prefab through ZNetScene, as the game's spawners do.</summary>
    public static Character Spawn(string prefab, Vector3 at) => GameWorld.Spawn(prefab, at).GetComponent<Character>();

    /// <summary>Runs an mw_spawn line, as a player would, and returns the (first) creature it made.</summary>
    public static Character Spawned(string line)
    {
        int before = Character.GetAllCharacters().Count;
        Assert.StartsWith("spawned ", Run(line));
        return Character.GetAllCharacters()[before];
    }

    /// <summary>A plain weapon blow (slash) on the victim, from the attacker if one is given.</summary>
    public static void Hit(Character victim, float slash, Character attacker = null)
    {
        var hit = new HitData { m_point = victim.transform.position };
        hit.m_damage.m_slash = slash;
        hit.SetAttacker(attacker);
        victim.Damage(hit);
    }

    /// <summary>An item from the database into the inventory, as a pick-up puts it there.</summary>
    public static ItemDrop.ItemData Give(Humanoid who, string item)
    {
        GameObject prefab = ObjectDB.instance.GetItemPrefab(item);
        var data = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        data.m_dropPrefab = prefab;
        who.GetInventory().AddItem(data);
        return data;
    }

    public static ZDO Zdo(Component c) => c.GetComponent<ZNetView>().GetZDO();

    public static System.Collections.Generic.List<string> Ids(Character c) => MutationStore.GetIds(Zdo(c));

    /// <summary>The plug-in's default mutation config, fresh.</summary>
    public static MutationConfig DefaultConfig() => MutationConfig.FromText(Plugin.DefaultText());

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
