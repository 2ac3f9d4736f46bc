// Stand-in for the game's own assembly: see README.md.
using System.Collections.Generic;
using UnityEngine;

// Keeps every ZDO of the session by id; made by ZNet when it wakes.
public class ZDOMan
{
    public static ZDOMan instance;

    private static long s_sessionID;
    private readonly long m_sessionID;
    private uint m_nextUid = 1u;
    private readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();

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

    public void Shutdown()
    {
        m_objectsByID.Clear();
        if (instance == this) instance = null;
    }
}
