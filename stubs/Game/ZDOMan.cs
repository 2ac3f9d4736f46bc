// Stand-in for the game's own assembly: see README.md.
using System.Collections.Generic;
using UnityEngine;

// Keeps every ZDO of the session by id; made by ZNet when it wakes. The ZDOs a game owns are sent to
// its peers as they change; the other side keeps them as data (no object is made for them).
public class ZDOMan
{
    public static ZDOMan instance;

    private static long s_sessionID;
    private readonly long m_sessionID;
    private uint m_nextUid = 1u;
    private readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    // For each peer, the revision of each own ZDO that it was last sent.
    private readonly Dictionary<ZNetPeer, Dictionary<ZDOID, uint>> m_sent = new Dictionary<ZNetPeer, Dictionary<ZDOID, uint>>();

    public ZDOMan(long sessionID)
    {
        m_sessionID = sessionID;
        s_sessionID = sessionID;
        instance = this;
    }

    public static long GetSessionID() { return s_sessionID; }

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        var zdo = new ZDO(new ZDOID(m_sessionID, m_nextUid++), position);
        zdo.SetOwner(m_sessionID);
        zdo.SetPrefab(prefabHash);
        m_objectsByID[zdo.m_uid] = zdo;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id)
    {
        if (id.IsNone()) return null;
        return m_objectsByID.TryGetValue(id, out ZDO zdo) ? zdo : null;
    }

    public void DestroyZDO(ZDO zdo)
    {
        if (zdo == null) return;
        m_objectsByID.Remove(zdo.m_uid);
        zdo.Invalidate();
    }

    public void AddPeer(ZNetPeer peer)
    {
        m_sent[peer] = new Dictionary<ZDOID, uint>();
        peer.m_rpc.Register<ZPackage>("ZDOData", RPC_ZDOData);
    }

    public void RemovePeer(ZNetPeer peer) { m_sent.Remove(peer); }

    // Sends each ready peer the own ZDOs that changed since it was last sent them, ending with ZDOID.None.
    public void Update()
    {
        foreach (var (peer, sent) in m_sent)
        {
            if (!peer.IsReady()) continue;
            var pkg = new ZPackage();
            bool any = false;
            foreach (ZDO zdo in m_objectsByID.Values)
            {
                if (!zdo.IsOwner() || (sent.TryGetValue(zdo.m_uid, out uint revision) && revision == zdo.DataRevision)) continue;
                sent[zdo.m_uid] = zdo.DataRevision;
                pkg.Write(zdo.m_uid);
                zdo.Serialize(pkg);
                any = true;
            }
            pkg.Write(ZDOID.None);
            if (any) peer.m_rpc.Invoke("ZDOData", pkg);
        }
    }

    private void RPC_ZDOData(ZRpc rpc, ZPackage pkg)
    {
        for (ZDOID id = pkg.ReadZDOID(); !id.IsNone(); id = pkg.ReadZDOID())
        {
            if (!m_objectsByID.TryGetValue(id, out ZDO zdo)) m_objectsByID[id] = zdo = new ZDO(id, Vector3.zero);
            zdo.Deserialize(pkg);
        }
    }

    public void Shutdown()
    {
        m_objectsByID.Clear();
        if (instance == this) instance = null;
    }
}
