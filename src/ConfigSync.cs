using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace MutagenicWilds;

/// <summary>
/// Keeps every client on the server's mutation config.
///
///   - Each new ZNet starts over from the local config, with a fresh handshake and an empty server watch.
///   - When a player joins, the server sends its version (pm_version) and its config (pm_config). The client answers with pm_hello.
///   - The server turns away players that do not answer in time or that run another version. A client whose server never greets it treats the server as lacking the mod and rejects it.
/// </summary>
[HarmonyPatch(typeof(ZNet), "Awake")]
internal static class ConfigSyncResetPatch {
    /// <summary>
    /// A Prefix on Awake clears the previous session's server config, verdicts and timers before
    /// the new ZNet can take any RPC.
    /// </summary>
    private static void Prefix() {
        Plugin.UseLocalConfig();
        ConfigSync.ResetHandshake();
        ConfigSync.ResetServer();
    }
}

public static class ConfigSync {
    public const string Rpc = "pm_config";
    /// <summary>server → client: the server's mod version and protocol, sent when the player joins.</summary>
    public const string VersionRpc = "pm_version";
    /// <summary>client → server: the answer to pm_version, carrying the client's own version.</summary>
    public const string HelloRpc = "pm_hello";

    public const int Protocol = 1;

    /// <summary>
    /// Cached once; the plugin attribute does not change while the game runs.
    /// </summary>
    static string _mine;
    static string _lastSent;

    /// <summary>This mod's version and protocol, as exchanged in pm_version and pm_hello.</summary>
    public static string Mine {
        get {
            if (_mine == null) {
                string version = "?";
                try {
                    BepInPlugin info = (BepInPlugin)Attribute.GetCustomAttribute(typeof(Plugin), typeof(BepInPlugin));
                    if (info != null) { version = info.Version.ToString(); }
                } catch (Exception e) { Safe.Err(e); }
                // For example version 1.4.2 gives "1.4.2/p1"; both sides compare the whole string,
                // so a protocol bump alone also counts as a mismatch.
                _mine = version + "/p" + Protocol;
            }
            return _mine;
        }
    }

    /// <summary>The client answers the server's version and leaves the server on a mismatch.</summary>
    public static void OnVersion(ZRpc rpc, string server) {
        // Greeting a server from a server would make a listen host reject itself.
        if (ZNet.instance != null && ZNet.instance.IsServer()) { return; }
        // Set before the version check, so a server that answers with a different version is never
        // also reported as lacking the mod.
        Greeted = true;
        // The hello goes out even on a mismatch, so the server logs the real version rather than a
        // timeout.
        try { rpc.Invoke(HelloRpc, Mine); }
        catch (Exception e) { Plugin.Log.LogWarning($"Config sync could not answer the server: {e.Message}"); }
        if (server == Mine) { return; }
        Reject(Loc.T("msg_version_mismatch", server, Mine));
    }

    /// <summary>The moment the connection to the server was first seen ready, in Time.realtimeSinceStartup.</summary>
    static float _readySince = -1f;

    /// <summary>On a server: each peer's pm_hello, by ZNetPeer.m_uid.</summary>
    static readonly Dictionary<long, string> _hellos = new();
    /// <summary>On a server: when each peer was first seen ready, for the timeout.</summary>
    static readonly Dictionary<long, float> _seen = new();
    /// <summary>On a server: when each turned-away peer is disconnected.</summary>
    static readonly Dictionary<long, float> _closeAt = new();

    static float _nextCheck;

    /// <summary>The missing-mod verdict has already been acted on for this connection.</summary>
    static bool _missingHandled;

    public static bool MayRoll() => HandshakeRules.MayRoll(Handshake());

    /// <summary>Where this client stands with its server (HandshakeRules).</summary>
    public static HandshakeRules.State Handshake() {
        ZNet net = ZNet.instance;
        if (net == null) { return HandshakeRules.State.NotApplicable; }
        bool ready = false;
        float since = 0f;
        if (!net.IsServer()) {
            ZNetPeer server = net.GetServerPeer();
            ready = server != null && server.IsReady();
            if (ready) {
                // The wait is timed from the first moment the server peer is ready, not from the
                // start of connecting, so a slow load does not eat into HandshakeWait.
                if (_readySince < 0f) { _readySince = Time.realtimeSinceStartup; }
                since = Time.realtimeSinceStartup - _readySince;
            }
        }
        return HandshakeRules.Of(net.IsServer(), ready, Greeted, since, HandshakeWait);
    }

    /// <summary>pm_version arrived from the server.</summary>
    public static bool Greeted;

    public static void ResetHandshake() {
        Greeted = false;
        _readySince = -1f;
        _missingHandled = false;
    }

    public static void ResetServer() {
        _hellos.Clear();
        _seen.Clear();
        _closeAt.Clear();
        _nextCheck = 0f;
    }

    /// <summary>ZNet.Update postfix. On a server it watches for pm_hello; on a client it rejects a server that never sent its version.</summary>
    public static void Watch() {
        ZNet net = ZNet.instance;
        if (net != null && net.IsServer()) { ServerWatch(); return; }
        // Acted on once per connection, so the log and the message do not repeat every frame.
        if (_missingHandled) { return; }
        if (Handshake() != HandshakeRules.State.Missing) { return; }
        _missingHandled = true;
        Reject(Loc.T("msg_no_server_mod"));
    }

    /// <summary>The server records which version each peer answered with.</summary>
    public static void OnHello(ZRpc rpc, string theirs) {
        try {
            ZNet net = ZNet.instance;
            if (net == null || !net.IsServer()) { return; }
            foreach (ZNetPeer peer in net.GetPeers()) {
                if (peer == null || peer.m_rpc != rpc) { continue; }
                // Null is stored as "", which makes the peer count as answered, so the verdict
                // becomes a mismatch rather than a timeout.
                _hellos[peer.m_uid] = theirs ?? "";
                break;
            }
        } catch (Exception e) { Safe.Err("ConfigSync.OnHello", e); }
    }

    public static void ServerWatch() {
        ZNet net = ZNet.instance;
        if (net == null || !net.IsServer()) { return; }
        // A missing setting counts as on; only an explicit off lets unmodded players stay.
        if (Plugin.RequireClientMod != null && !Plugin.RequireClientMod.Value) { return; }
        float now = Time.realtimeSinceStartup;
        // Checked at most twice a second instead of every frame.
        if (now < _nextCheck) { return; }
        _nextCheck = now + 0.5f;
        HashSet<long> live = new();
        foreach (ZNetPeer peer in net.GetPeers().ToArray()) { // a copy: Disconnect removes the peer
            // Peers that are not ready are left out of live, so their records are pruned below and
            // their timers start over once they become ready.
            if (peer == null || peer.m_rpc == null || !peer.IsReady()) { continue; } // still connecting
            long uid = peer.m_uid;
            live.Add(uid);
            // A peer already being turned away gets no new verdict; it waits out its grace and is
            // then closed.
            if (_closeAt.TryGetValue(uid, out float closeAt)) {
                if (now >= closeAt) { _closeAt.Remove(uid); Close(net, peer); }
                continue;
            }
            // The first ready sighting starts the ClientWait clock for this uid.
            if (!_seen.TryGetValue(uid, out float since)) { _seen[uid] = since = now; }
            _hellos.TryGetValue(uid, out string theirs);
            HandshakeRules.Verdict verdict = HandshakeRules.Client(theirs, Mine, now - since, ClientWait);
            if (!HandshakeRules.Kick(verdict)) { continue; }
            Plugin.Log.LogWarning(Loc.T("msg_prefix") + (verdict == HandshakeRules.Verdict.KickMismatch
                ? $"Turned away {Describe(peer)}: it runs Mutagenic Wilds {theirs} and this server runs {Mine}."
                : $"Turned away {Describe(peer)}: it does not run Mutagenic Wilds (nothing answered in {ClientWait} s). Set \"Require Mutagenic Wilds on players\" off to let such players in."));
            // tells the client why through vanilla's Error RPC; it is disconnected after a short grace.
            try { peer.m_rpc.Invoke("Error", new object[] { 3 }); } catch (Exception e) { Plugin.Log.LogWarning($"Could not tell {Describe(peer)} why: {e.Message}"); }
            // The disconnect is delayed by KickGrace (1.5 s) so the Error RPC can reach the client
            // before the link drops.
            _closeAt[uid] = now + KickGrace;
        }
        // Removes every uid not seen ready this pass, so the three tables only hold current peers.
        Prune(_hellos, live); Prune(_seen, live); Prune(_closeAt, live);
    }

    static void Close(ZNet net, ZNetPeer peer) {
        try { net.Disconnect(peer); }
        catch (Exception e) { Plugin.Log.LogWarning($"Could not disconnect {Describe(peer)}: {e.Message}"); }
    }

    static string Describe(ZNetPeer peer) {
        try { return string.IsNullOrEmpty(peer.m_playerName) ? "a player" : "\"" + peer.m_playerName + "\""; }
        catch (Exception e) { Safe.Err("ConfigSync.Describe", e); return "a player"; }
    }

    static void Prune<T>(Dictionary<long, T> d, HashSet<long> live) {
        if (d.Count == 0) { return; }
        List<long> gone = new();
        foreach (long uid in d.Keys) { if (!live.Contains(uid)) { gone.Add(uid); } }
        foreach (long uid in gone) { d.Remove(uid); }
    }

    public static void Reject(string why) {
        Plugin.Log.LogError(Loc.T("msg_prefix") + why);
        try {
            // A missing setting counts as on, so the client leaves unless the player turned this
            // off.
            if (Plugin.LeaveOnMismatch != null && !Plugin.LeaveOnMismatch.Value) {
                Plugin.Log.LogWarning("Staying connected anyway (\"Leave on mismatch\" is off): creatures may behave differently for different players.");
                return;
            }
            ZNet net = ZNet.instance;
            // Only a client leaves; on a server this only logs.
            if (net == null || net.IsServer()) { return; }
            ZNetPeer server = net.GetServerPeer();
            if (server != null) { net.Disconnect(server); }
            if (MessageHud.instance != null) { MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, "Mutagenic Wilds: " + why, 0, null, false, true); }
        } catch (Exception e) { Plugin.Log.LogWarning($"Could not leave the server: {e.Message}"); }
    }

    /// <summary>Seconds a connected client waits for the server's version.</summary>
    public const float HandshakeWait = 12f;
    /// <summary>Seconds the server waits for a player's pm_hello.</summary>
    public const float ClientWait = 30f;
    /// <summary>Seconds a turned-away player gets to receive the reason before it is disconnected.</summary>
    const float KickGrace = 1.5f;

    /// <summary>On a server: sends the local config to every ready peer once it has changed.</summary>
    public static void Broadcast() {
        try {
            ZNet net = ZNet.instance;
            if (net == null || !net.IsServer() || Plugin.LocalCfg == null) { return; }
            // The hash keeps the same text from being sent again every call; peers that join later
            // get it from the RPC_PeerInfo postfix.
            if (Plugin.LocalCfg.Hash == _lastSent) { return; }
            _lastSent = Plugin.LocalCfg.Hash;
            foreach (ZNetPeer peer in net.GetPeers()) {
                if (peer != null && peer.m_rpc != null && peer.IsReady()) { peer.m_rpc.Invoke(Rpc, Plugin.LocalCfg.RawText); }
            }
        } catch (Exception e) { Plugin.Log.LogWarning($"Config sync could not broadcast the changed settings: {e.Message}"); }
    }

    /// <summary>On a client: adopts the server's mutation config unless it is the one already in use.</summary>
    public static void OnConfig(ZRpc rpc, string json) {
        if (ZNet.instance != null && ZNet.instance.IsServer()) { return; }
        try {
            MutationConfig decoded = MutationConfig.FromText(json);
            // Set before the hash check, so a server config that matches the local one still
            // counts as the server's.
            Plugin.OnServerCfg = true;
            if (Plugin.Cfg != null && decoded.Hash == Plugin.Cfg.Hash) { return; }
            Plugin.Cfg = decoded;
            // The epoch changes only when the config really changes, so a resend of the same text
            // does not bump it.
            Plugin.CfgEpoch++;
            // Substring(0, 8) requires a hash of at least 8 characters; a shorter one throws and
            // ends in Reject.
            Plugin.Log.LogInfo("Using the server's mutation config (hash " + decoded.Hash.Substring(0, 8) + ")");
        } catch (Exception e) { Reject(Loc.T("msg_config_unreadable", e.Message)); }
    }
}

[HarmonyPatch]
internal static class ConfigSyncWatchPatch {
    private static MethodBase TargetMethod() => PatchUtil.FirstMethod(typeof(ZNet), "Update");

    /// <summary>
    /// Skips the patch when no Update method is found, instead of failing at patch time.
    /// </summary>
    private static bool Prepare() => TargetMethod() != null;

    private static void Postfix() {
        try { ConfigSync.Watch(); }
        catch (Exception e) { Safe.Err("ConfigSync.Watch", e); }
    }
}

[HarmonyPatch(typeof(ZNet), "OnNewConnection")]
internal static class ConfigSyncListenPatch {
    /// <summary>
    /// Registered on every new connection on both sides, so each side can take whichever of the
    /// three messages it expects.
    /// </summary>
    private static void Postfix(ZNetPeer peer) {
        try {
            peer.m_rpc.Register<string>(ConfigSync.Rpc, ConfigSync.OnConfig);
            peer.m_rpc.Register<string>(ConfigSync.VersionRpc, ConfigSync.OnVersion);
            peer.m_rpc.Register<string>(ConfigSync.HelloRpc, ConfigSync.OnHello);
        } catch (Exception e) { Plugin.Log.LogWarning($"Config sync could not listen: {e.Message}"); }
    }
}

[HarmonyPatch(typeof(ZNet), "RPC_PeerInfo")]
internal static class ConfigSyncSendPatch {
    /// <summary>
    /// Sent after the peer info, the point where the server has accepted the player; the version
    /// goes first, so the client is greeted before it adopts the config.
    /// </summary>
    private static void Postfix(ZNet __instance, ZRpc rpc) {
        if (__instance == null || !__instance.IsServer() || rpc == null || Plugin.LocalCfg == null) { return; }
        try {
            rpc.Invoke(ConfigSync.VersionRpc, ConfigSync.Mine);
            rpc.Invoke(ConfigSync.Rpc, Plugin.LocalCfg.RawText);
        } catch (Exception e) { Plugin.Log.LogWarning($"Config sync could not send: {e.Message}"); }
    }
}
