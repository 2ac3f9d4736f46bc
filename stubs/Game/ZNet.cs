// Stand-in for the game's own assembly: see README.md.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

// The session: a local server (m_isServer, the default) or a client, its peers and the world clock.
public class ZNet : MonoBehaviour
{
    public static ZNet instance;

    // Set before the ZNet wakes, as the start menu does.
    public static bool m_isServer = true;
    public static bool m_isDedicated;
    public static string m_worldName = "World";
    public static long m_worldUID = 1L;

    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    private ZDOMan m_zdoMan;
    private ZRoutedRpc m_routedRpc;
    private double m_netTime = 3600.0;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        m_zdoMan = new ZDOMan(NewUID());
        m_routedRpc = new ZRoutedRpc(m_isServer);
        m_routedRpc.SetUID(ZDOMan.GetSessionID());
    }

    private static long NewUID()
    {
        long uid;
        do { uid = (long)(new System.Random().NextDouble() * long.MaxValue); } while (uid == 0L);
        return uid;
    }

    private void OnDestroy()
    {
        if (instance != this) return;
        foreach (ZNetPeer peer in m_peers.ToArray()) Disconnect(peer);
        m_zdoMan.Shutdown();
        if (ZRoutedRpc.instance == m_routedRpc) ZRoutedRpc.instance = null;
        instance = null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        m_netTime += Time.deltaTime;
        Vector3 refPos = GetReferencePosition();
        foreach (ZNetPeer peer in m_peers.ToArray())
            if (peer.IsReady()) peer.m_rpc.Invoke("RefPos", refPos);
    }

    private Vector3 GetReferencePosition()
    {
        if (Player.m_localPlayer != null) return Player.m_localPlayer.transform.position;
        Camera cam = Utils.GetMainCamera();
        return cam != null ? cam.transform.position : Vector3.zero;
    }

    public bool IsServer() { return m_isServer; }
    public bool IsDedicated() { return m_isDedicated; }
    public static long GetUID() { return ZDOMan.GetSessionID(); }
    public string GetWorldName() { return m_worldName; }
    public long GetWorldUID() { return m_worldUID; }

    public DateTime GetTime() { return new DateTime((long)(m_netTime * TimeSpan.TicksPerSecond)); }
    public double GetTimeSeconds() { return m_netTime; }

    public List<ZNetPeer> GetPeers() { return m_peers; }

    public ZNetPeer GetPeer(long uid)
    {
        foreach (ZNetPeer p in m_peers) if (p.m_uid == uid) return p;
        return null;
    }

    public ZNetPeer GetServerPeer()
    {
        if (m_isServer) return null;
        foreach (ZNetPeer p in m_peers) if (p.m_server) return p;
        return null;
    }

    // A new link to another ZNet: a client introduces itself with its peer info.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnNewConnection(ZNetPeer peer)
    {
        m_peers.Add(peer);
        peer.m_rpc.Register<ZPackage>("PeerInfo", RPC_PeerInfo);
        peer.m_rpc.Register("Disconnect", RPC_Disconnect);
        peer.m_rpc.Register<Vector3>("RefPos", (rpc, pos) => peer.m_refPos = pos);
        m_routedRpc.AddPeer(peer);
        if (!m_isServer) peer.m_rpc.Invoke("PeerInfo", MyPeerInfo());
    }

    private ZPackage MyPeerInfo()
    {
        var pkg = new ZPackage();
        pkg.Write(GetUID());
        PlayerProfile profile = Game.instance != null ? Game.instance.GetPlayerProfile() : null;
        pkg.Write(profile != null ? profile.GetName() : "");
        pkg.Write(Player.m_localPlayer != null ? Player.m_localPlayer.GetZDOID() : ZDOID.None);
        pkg.Write(m_netTime);
        return pkg;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_PeerInfo(ZRpc rpc, ZPackage pkg)
    {
        ZNetPeer peer = m_peers.Find(p => p.m_rpc == rpc);
        if (peer == null) return;
        peer.m_uid = pkg.ReadLong();
        peer.m_playerName = pkg.ReadString();
        peer.m_characterID = pkg.ReadZDOID();
        double time = pkg.ReadDouble();
        if (m_isServer) rpc.Invoke("PeerInfo", MyPeerInfo());
        else m_netTime = time;
    }

    private void RPC_Disconnect(ZRpc rpc)
    {
        ZNetPeer peer = m_peers.Find(p => p.m_rpc == rpc);
        if (peer != null) RemovePeer(peer);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Disconnect(ZNetPeer peer)
    {
        if (!m_peers.Contains(peer)) return;
        peer.m_rpc.Invoke("Disconnect");
        RemovePeer(peer);
    }

    private void RemovePeer(ZNetPeer peer)
    {
        m_peers.Remove(peer);
        m_routedRpc.RemovePeer(peer);
        peer.m_rpc.Unlink();
    }
}
