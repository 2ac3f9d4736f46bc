/*
 * Tests the mod's multiplayer path with the game running in this process on loopback while the
 * test plays the other end through ZSocket and ZRpc. Join and JoinBareServer build the two kinds
 * of link, Pump alternates reads on the bare peers with coarse game frames, and Routed and Listen
 * pack and unpack routed calls by stable hash. Handlers are registered on a peer before it is
 * pumped, so messages that arrive early are still caught. The tests cover the version and config
 * handshake in both directions, a pushed setting change, the first-find record, range-limited
 * effect messages, and the pure HandshakeRules verdicts.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using MutagenicWilds;
using UnityEngine;
using Xunit;

namespace MutagenicWilds.Tests;

/// <summary>The game in this process is a server (or a client) on a loopback port; the
/// other end is a bare peer speaking the game's wire through its own ZSocket and ZRpc.</summary>
public class NetworkTests
{
    /// <summary>A world open to players on a free loopback port.</summary>
    static void OpenServer(string world = "World")
    {
        Host.Boot();
        // Port 0 lets the game pick a free port, which Join reads back through GetHostPort.
        GameWorld.Start(world, openPort: 0);
    }

    /// <summary>A bare client joining the open server as the game's client does: its peer info first (with its player's ZDO, if given).</summary>
    internal static ZRpc Join(string name, long uid, ZDOID character = default)
    {
        var rpc = new ZRpc(ZSocket.Connect("127.0.0.1", ZNet.instance.GetHostPort()));
        // The peer info is sent before any other call, the way the game's own client starts.
        rpc.Invoke("PeerInfo", Info(uid, name, character));
        return rpc;
    }

    static ZPackage Info(long uid, string name, ZDOID character = default)
    {
        var pkg = new ZPackage();
        // Written in the order the test's bare server also uses when it answers: uid, name,
        // character, then a double.
        pkg.Write(uid);
        pkg.Write(name);
        pkg.Write(character);
        pkg.Write(0.0);
        return pkg;
    }

    /// <summary>Runs the game for a span of time in coarse frames, the bare peers reading what came.</summary>
    internal static void Pump(float seconds, params ZRpc[] peers)
    {
        // Each step is a quarter second of game time, so Pump(1f) runs four frames; the short
        // sleep gives the sockets a moment to deliver.
        for (float t = 0f; t < seconds; t += 0.25f)
        {
            foreach (ZRpc p in peers) p.Update();
            Host.Frames(1, 0.25f);
            System.Threading.Thread.Sleep(1);
        }
        // One last read picks up whatever the final frame sent.
        foreach (ZRpc p in peers) p.Update();
    }

    [Fact]
    public void TheServerGreetsAPlayerAndTurnsAwayAnotherVersionOrOneWithoutTheMod()
    {
        OpenServer();
        int mark = Host.Mark();
        string version = null, config = null;
        int error = 0;
        ZRpc ann = Join("Ann", 11), bob = Join("Bob", 12);
        ann.Register<string>(ConfigSync.VersionRpc, (r, v) => version = v);
        ann.Register<string>(ConfigSync.Rpc, (r, c) => config = c);
        ann.Register<int>("Error", (r, e) => error = e);
        Pump(1f, ann, bob);
        Assert.Equal(ConfigSync.Mine, version);
        Assert.Equal(Plugin.LocalCfg.RawText, config);

        // Ann answers with another version, which the server rejects with error 3 and a
        // disconnect.
        ann.Invoke(ConfigSync.HelloRpc, "0.9.3/p1");
        Pump(3f, ann, bob);
        Assert.Equal(3, error);
        Assert.False(ann.IsConnected());
        Assert.Contains(Host.LogSince(mark), l => l.Contains("Turned away \"Ann\": it runs Mutagenic Wilds 0.9.3/p1"));

        // Bob never answers (no mod): kept past the 30 s wait while the server does not require the mod.
        Plugin.RequireClientMod.Value = false;
        // 32 seconds runs past the 30-second wait.
        Pump(32f, bob);
        Assert.True(bob.IsConnected());
        Plugin.RequireClientMod.Value = true;
        // Once the mod is required, silent Bob is dropped within three seconds, and no peers
        // remain.
        Pump(3f, bob);
        Assert.False(bob.IsConnected());
        Assert.Empty(ZNet.instance.GetPeers());
    }

    /// <summary>This game joins a bare server that answers its peer info with its version and config.</summary>
    static ZRpc JoinBareServer(System.Net.Sockets.TcpListener server, string version, string config)
    {
        // The game connects as a client to the test's listener.
        GameWorld.Start(serverHost: "127.0.0.1", serverPort: ((System.Net.IPEndPoint)server.LocalEndpoint).Port);
        Host.Frames(1);
        // Pending confirms that the game's connection attempt has reached the listener before it
        // is accepted.
        Assert.True(server.Pending());
        var rpc = new ZRpc(new ZSocket(server.AcceptSocket()));
        // When the game's peer info arrives, the bare server answers with its own peer info, then
        // its version, then its config.
        rpc.Register<ZPackage>("PeerInfo", (r, info) =>
        {
            r.Invoke("PeerInfo", Info(99, "Server"));
            r.Invoke(ConfigSync.VersionRpc, version);
            r.Invoke(ConfigSync.Rpc, config);
        });
        Pump(1f, rpc);
        return rpc;
    }

    [Fact]
    public void AClientPlaysWithTheServersConfigUntilItLeavesAndLeavesAnotherVersion()
    {
        Host.Boot();
        var theirs = Host.DefaultConfig();
        theirs.mutations["giant"].weight = 40;
        // Rebuild is called after the edit so the RawText and Hash sent below reflect the weight
        // of 40.
        theirs.Rebuild();
        var server = ZSocket.Listen(0);
        int mark = Host.Mark();
        ZRpc link = JoinBareServer(server, ConfigSync.Mine, theirs.RawText);
        // The log shows the first eight characters of the received config's hash.
        Assert.Contains(Host.LogSince(mark), l => l.Contains("Using the server's mutation config (hash " + theirs.Hash.Substring(0, 8) + ")"));
        Assert.Contains("giant  (40)", Host.Run("mw_list"));
        link.Unlink();
        Host.Frames(2);
        Assert.Equal(ZNet.ConnectionStatus.ErrorDisconnected, ZNet.instance.GetConnectionStatus());
        GameWorld.Start();
        // Starting a local world afterwards switches back to the local config.
        Assert.Same(Plugin.LocalCfg, Plugin.Cfg);

        link = JoinBareServer(server, "0.9.3/p1", theirs.RawText);
        // With another version the client leaves and logs an error naming that version.
        Assert.False(link.IsConnected());
        Assert.Null(ZNet.instance.GetServerPeer());
        Assert.Contains(Host.LogSince(mark), l => l.StartsWith("[Error") && l.Contains("0.9.3/p1"));

        Plugin.LeaveOnMismatch.Value = false;
        link = JoinBareServer(server, "0.9.3/p1", theirs.RawText);
        // Put back straight after the join so a failing assert cannot leave it off.
        Plugin.LeaveOnMismatch.Value = true;
        Assert.True(link.IsConnected());
        Assert.NotNull(ZNet.instance.GetServerPeer());
        GameWorld.Stop();
        server.Stop();
    }

    [Fact]
    public void AServerSettingChangeReachesTheConnectedPlayer()
    {
        OpenServer();
        string config = null;
        ZRpc ann = Join("Ann", 11);
        // Ann echoes the server's version back as her hello, so the server treats her as a
        // matching client.
        ann.Register<string>(ConfigSync.VersionRpc, (r, v) => r.Invoke(ConfigSync.HelloRpc, v));
        ann.Register<string>(ConfigSync.Rpc, (r, c) => config = c);
        Pump(1f, ann);
        var weight = (ConfigEntry<int>)Host.Config[new ConfigDefinition("Mutation - Giant", "Weight")];
        weight.Value = 40;
        Pump(1f, ann);
        // Restored before the asserts; the config already received still carries 40 because no
        // pump follows.
        weight.Value = 6;
        Assert.Equal(40, MutationConfig.FromText(config).mutations["giant"].weight);
        Assert.True(ann.IsConnected());
    }

    /// <summary>A routed call from a bare peer, as ZRoutedRpc packs it.</summary>
    static void Routed(ZRpc rpc, long from, long to, string method, params object[] parameters)
    {
        var args = new ZPackage();
        // The dynamic cast picks the ZPackage.Write overload that matches each argument's runtime
        // type.
        foreach (object p in parameters) args.Write((dynamic)p);
        var msg = new ZPackage();
        msg.Write(from);
        msg.Write(to);
        // The method travels as its stable hash, which Listen matches against names.
        msg.Write(method.GetStableHashCode());
        msg.Write(args);
        rpc.Invoke("RoutedRPC", msg);
    }

    /// <summary>The routed calls a bare peer receives, by method name.</summary>
    static List<(string method, ZPackage args)> Listen(ZRpc rpc, params string[] methods)
    {
        var got = new List<(string, ZPackage)>();
        rpc.Register<ZPackage>("RoutedRPC", (r, msg) =>
        {
            // Skips the sender and target ids.
            msg.ReadLong();
            msg.ReadLong();
            int hash = msg.ReadInt();
            // A hash matching none of the given names is recorded with a null method name.
            got.Add((methods.FirstOrDefault(m => m.GetStableHashCode() == hash), msg.ReadPackage()));
        });
        return got;
    }

    /// <summary>A pm_FF_Found package: announce, last, then token and name of each find.</summary>
    static string Finds(ZPackage arg)
    {
        ZPackage p = arg.ReadPackage();
        string text = p.ReadBool() + " " + p.ReadBool();
        // After reading each find's token and name, the loop's step also reads and discards one
        // long.
        for (int n = p.ReadInt(); n > 0; n--, p.ReadLong()) text += " " + p.ReadString() + ":" + p.ReadString();
        return text;
    }

    [Fact]
    public void AFindReportedByAPlayerIsRecordedForTheWorldAndToldToWhoeverAsks()
    {
        OpenServer("Network Finds");
        long server = ZNet.GetUID();
        ZRpc ann = Join("Ann", 11);
        var annGot = Listen(ann, "pm_FF_Found");
        Pump(1f, ann);
        var report = new ZPackage();
        report.Write(1);
        report.Write("c:rabid+vampiric");
        // The report package holds a count of 1 and one token, sent from Ann's uid to the server.
        Routed(ann, 11, server, "pm_FF_Report", report);
        Pump(1f, ann);
        // The record file name is built from the world name with its space turned into an
        // underscore.
        string file = System.IO.Path.Combine(Host.Root, "BepInEx", "config", "MutagenicWilds", "firstfinds", "Network_Finds_1.txt");
        Assert.Contains("c:rabid+vampiric\tAnn\t", System.IO.File.ReadAllText(file));
        // The reporter gets the find with both leading flags true.
        Assert.Equal("True True c:rabid+vampiric:Ann", Finds(Assert.Single(annGot).args));

        ZRpc bob = Join("Bob", 12);
        var bobGot = Listen(bob, "pm_FF_Found");
        Pump(1f, bob);
        Routed(bob, 12, server, "pm_FF_Ask", new ZPackage());
        Pump(1f, bob);
        // A player who asks gets the same list with announce false.
        Assert.Equal("False True c:rabid+vampiric:Ann", Finds(Assert.Single(bobGot).args));
    }

    [Fact]
    public void EffectMessagesGoToPlayersInRangeAndOnlyTheModsOwnEffectsPlay()
    {
        OpenServer();
        ZRpc near = Join("Ann", 11), far = Join("Bob", 12);
        var nearGot = Listen(near, "pm_fx");
        var farGot = Listen(far, "pm_fx");
        Pump(0.5f, near, far);
        // RefPos sets where each peer is: Ann 30 m from the origin, Bob 500 m away.
        near.Invoke("RefPos", new Vector3(0f, 0f, 30f));
        far.Invoke("RefPos", new Vector3(500f, 0f, 0f));
        Host.Run("mw_spawn Boar volatile");
        Pump(0.5f, near, far);
        Host.Run("mw_blast");
        Pump(6f, near, far);
        Assert.Contains(nearGot, g => g.method == "pm_fx");
        // Only the peer in range hears the blast's effect.
        Assert.DoesNotContain(farGot, g => g.method == "pm_fx");

        int refused = FxPlayer.RefusedCount;
        // An effect naming "Player" is not one of the mod's own, so FxPlayer refuses it, yet the
        // routed call still reaches Bob.
        Routed(near, 11, ZRoutedRpc.Everybody, "pm_fx", Vector3.zero, "Player", 1f, new Vector3(-1f, -1f, -1f));
        Pump(0.5f, near, far);
        Assert.Equal(refused + 1, FxPlayer.RefusedCount);
        Assert.Contains(farGot, g => g.method == "pm_fx");
    }

    [Fact]
    public void HandshakeRulesWaitOutTheirWindowThenCallTheOtherSideMissingOrSilent()
    {
        Assert.Equal(HandshakeRules.State.NotApplicable, HandshakeRules.Of(true, true, false, 99f, 12f));
        Assert.Equal(HandshakeRules.State.NotApplicable, HandshakeRules.Of(false, false, false, 99f, 12f));
        Assert.Equal(HandshakeRules.State.Greeted, HandshakeRules.Of(false, true, true, 99f, 12f));
        // A NaN elapsed time counts as still waiting; 12 of 12 seconds turns into Missing.
        Assert.Equal(HandshakeRules.State.Waiting, HandshakeRules.Of(false, true, false, float.NaN, 12f));
        Assert.Equal(HandshakeRules.State.Missing, HandshakeRules.Of(false, true, false, 12f, 12f));
        // Mutations may be rolled only once the other side has greeted, not while waiting.
        Assert.False(HandshakeRules.MayRoll(HandshakeRules.State.Waiting));
        Assert.True(HandshakeRules.MayRoll(HandshakeRules.State.Greeted));

        // With no hello, the client waits until the elapsed time reaches the 30-second limit and
        // is then kicked as silent.
        Assert.Equal(HandshakeRules.Verdict.Waiting, HandshakeRules.Client(null, "0.9.4/p1", 29.9f, 30f));
        Assert.Equal(HandshakeRules.Verdict.KickSilent, HandshakeRules.Client(null, "0.9.4/p1", 30f, 30f));
        // The version check is case-sensitive: "P1" against "p1" is a mismatch even at time 0.
        Assert.Equal(HandshakeRules.Verdict.KickMismatch, HandshakeRules.Client("0.9.4/P1", "0.9.4/p1", 0f, 30f));
        // A matching version is accepted however late it arrives.
        Assert.Equal(HandshakeRules.Verdict.Accepted, HandshakeRules.Client("0.9.4/p1", "0.9.4/p1", 99f, 30f));
        Assert.False(HandshakeRules.Kick(HandshakeRules.Verdict.Waiting));
    }
}
