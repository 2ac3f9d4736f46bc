// Stand-in for the game's own assembly: see README.md.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using UnityEngine;

// The session: a local server (m_isServer, the default) or a client, its peers and the world clock.
// An open server listens on a loopback port; a client connects to m_serverHost:m_serverPort.
public class ZNet : MonoBehaviour
{
    public static ZNet instance;

    public enum ConnectionStatus { None, Connecting, Connected, ErrorVersion, ErrorDisconnected, ErrorConnectFailed }

    // Set before the ZNet wakes, as the start menu does.
    public static bool m_isServer = true;
    public static bool m_isDedicated;
    public static string m_worldName = "World";
    public static bool m_openServer;
    public static int m_hostPort;
    public static string m_serverHost = "";
    public static int m_serverPort;

    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    private ZDOMan m_zdoMan;
    private ZRoutedRpc m_routedRpc;
    private double m_netTime = 3600.0;
    private TcpListener m_listener;
    private ConnectionStatus m_connectionStatus = ConnectionStatus.None;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        m_zdoMan = new ZDOMan(NewUID());
        m_routedRpc = new ZRoutedRpc(m_isServer);
        m_routedRpc.SetUID(ZDOMan.GetSessionID());
        if (m_isServer && m_openServer)
        {
            m_listener = ZSocket.Listen(m_hostPort);
            System.Console.WriteLine("[ZNet] Server open on 127.0.0.1:" + GetHostPort());
        }
    }

    // A client connects once the world around it has woken (its profile and player are known).
    private void Start()
    {
        if (m_isServer) return;
        m_connectionStatus = ConnectionStatus.Connecting;
        ZSocket socket;
        try { socket = ZSocket.Connect(m_serverHost, m_serverPort); }
        catch (Exception e)
        {
            m_connectionStatus = ConnectionStatus.ErrorConnectFailed;
            System.Console.WriteLine("[ZNet] Could not connect to " + m_serverHost + ":" + m_serverPort + ": " + e.Message);
            return;
        }
        System.Console.WriteLine("[ZNet] Connected to " + m_serverHost + ":" + m_serverPort);
        OnNewConnection(new ZNetPeer(new ZRpc(socket), true));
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
        if (m_listener != null) m_listener.Stop();
        if (ZRoutedRpc.instance == m_routedRpc) ZRoutedRpc.instance = null;
        instance = null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        m_netTime += Time.deltaTime;
        while (m_listener != null && m_listener.Pending())
            OnNewConnection(new ZNetPeer(new ZRpc(new ZSocket(m_listener.AcceptSocket())), false));
        foreach (ZNetPeer peer in m_peers.ToArray())
        {
            peer.m_rpc.Update();
            if (m_peers.Contains(peer) && !peer.m_rpc.IsConnected()) Disconnect(peer);
        }
        m_zdoMan.Update();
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
    /// <summary>
    /// This stub always returns 1; the game's ZNet returns the uid of the world that was loaded.
    /// </summary>
    public long GetWorldUID() { return 1L; }
    public int GetHostPort() { return m_listener != null ? ((IPEndPoint)m_listener.LocalEndpoint).Port : 0; }
    public ConnectionStatus GetConnectionStatus() { return m_connectionStatus; }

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
        peer.m_rpc.Register<int>("Error", RPC_Error);
        peer.m_rpc.Register<Vector3>("RefPos", (rpc, pos) => peer.m_refPos = pos);
        m_routedRpc.AddPeer(peer);
        m_zdoMan.AddPeer(peer);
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
        if (m_isServer)
        {
            System.Console.WriteLine("[ZNet] " + (peer.m_playerName.Length > 0 ? peer.m_playerName : "A player") + " joined");
            rpc.Invoke("PeerInfo", MyPeerInfo());
        }
        else
        {
            m_netTime = time;
            m_connectionStatus = ConnectionStatus.Connected;
        }
    }

    // The server tells a client why it is let go.
    private void RPC_Error(ZRpc rpc, int error)
    {
        m_connectionStatus = (ConnectionStatus)error;
        System.Console.WriteLine("[ZNet] Connection error: " + m_connectionStatus);
    }

    private void RPC_Disconnect(ZRpc rpc)
    {
        ZNetPeer peer = m_peers.Find(p => p.m_rpc == rpc);
        if (peer != null) Disconnect(peer);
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
        m_zdoMan.RemovePeer(peer);
        peer.m_rpc.Unlink();
        if (m_isServer) System.Console.WriteLine("[ZNet] " + (peer.m_playerName.Length > 0 ? peer.m_playerName : "A player") + " left");
        else if (peer.m_server && m_connectionStatus < ConnectionStatus.ErrorVersion) m_connectionStatus = ConnectionStatus.ErrorDisconnected;
    }
}
