// Stand-in for the game's own assembly: see README.md.
using System;
using System.Collections.Generic;

// Calls addressed to a peer id (or to everybody): run here when they are for this peer, passed on
// over the peers' ZRpc otherwise. Arguments always go through a ZPackage, as on the wire.
public class ZRoutedRpc
{
    public const long Everybody = 0L;
    public static ZRoutedRpc instance;

    private readonly bool m_server;
    private long m_id;
    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    private readonly Dictionary<int, Delegate> m_functions = new Dictionary<int, Delegate>();

    public ZRoutedRpc(bool server)
    {
        m_server = server;
        instance = this;
    }

    public void SetUID(long uid) { m_id = uid; }

    public void AddPeer(ZNetPeer peer)
    {
        m_peers.Add(peer);
        peer.m_rpc.Register<ZPackage>("RoutedRPC", RPC_RoutedRPC);
    }

    public void RemovePeer(ZNetPeer peer) { m_peers.Remove(peer); }

    public void Register<T>(string name, Action<long, T> f) { m_functions[name.GetStableHashCode()] = f; }
    public void Register<T, U>(string name, Action<long, T, U> f) { m_functions[name.GetStableHashCode()] = f; }
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) { m_functions[name.GetStableHashCode()] = f; }
    public void Register<T, U, V, B>(string name, Action<long, T, U, V, B> f) { m_functions[name.GetStableHashCode()] = f; }

    // Without a target the call goes to the server.
    public void InvokeRoutedRPC(string methodName, params object[] parameters)
    {
        InvokeRoutedRPC(GetServerPeerID(), methodName, parameters);
    }

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        var args = new ZPackage();
        if (parameters != null) foreach (object p in parameters) args.WriteObject(p);
        var msg = new ZPackage();
        msg.Write(m_id);
        msg.Write(targetPeerID);
        msg.Write(methodName.GetStableHashCode());
        msg.Write(args);
        Route(new ZPackage(msg.GetArray()), fromPeer: null);
    }

    private long GetServerPeerID()
    {
        if (m_server) return m_id;
        foreach (ZNetPeer p in m_peers) if (p.m_server) return p.m_uid;
        return m_id;
    }

    private void RPC_RoutedRPC(ZRpc rpc, ZPackage pkg)
    {
        ZNetPeer from = m_peers.Find(p => p.m_rpc == rpc);
        Route(pkg, from);
    }

    private void Route(ZPackage msg, ZNetPeer fromPeer)
    {
        byte[] raw = msg.GetArray();
        msg.SetPos(0);
        long sender = msg.ReadLong();
        long target = msg.ReadLong();
        int method = msg.ReadInt();
        ZPackage args = msg.ReadPackage();
        // Only a server passes a call on between peers; a client sends its own calls to the server.
        if (fromPeer == null || m_server)
        {
            foreach (ZNetPeer peer in m_peers.ToArray())
            {
                if (peer == fromPeer || !peer.IsReady()) continue;
                if (target == Everybody || target == peer.m_uid || (!m_server && peer.m_server && target != m_id))
                    peer.m_rpc.Invoke("RoutedRPC", new ZPackage(raw));
            }
        }
        if (target == Everybody || target == m_id) HandleLocal(sender, method, args);
    }

    private void HandleLocal(long sender, int method, ZPackage args)
    {
        if (m_functions.TryGetValue(method, out Delegate f)) ZRpc.Call(f, sender, args);
    }
}
