// Stand-in for the game's own assembly: see README.md.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

// Every networked prefab, by name and by name hash, and the live instances by ZDO.
public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;

    public List<GameObject> m_prefabs = new List<GameObject>();

    private Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    /// <summary>
    /// Entries come only from ZNetView.Awake; unlike the game's ZNetScene, this stub never makes
    /// objects for ZDOs that arrive from peers.
    /// </summary>
    private readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        foreach (GameObject prefab in m_prefabs) AddNamed(prefab);
    }

    private void AddNamed(GameObject prefab)
    {
        if (prefab != null) m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public GameObject GetPrefab(string name)
    {
        return m_namedPrefabs.TryGetValue(name.GetStableHashCode(), out GameObject go) ? go : null;
    }

    internal void AddInstance(ZDO zdo, ZNetView nview) { m_instances[zdo] = nview; }
    internal void RemoveInstance(ZDO zdo) { m_instances.Remove(zdo); }

    public GameObject FindInstance(ZDOID id)
    {
        ZDO zdo = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(id) : null;
        return zdo != null && m_instances.TryGetValue(zdo, out ZNetView nv) && nv != null ? nv.gameObject : null;
    }

    // Removes a networked object for everybody: its ZDO goes with it.
    public void Destroy(GameObject go)
    {
        ZNetView nv = go.GetComponent<ZNetView>();
        if (nv != null && nv.GetZDO() != null)
        {
            ZDO zdo = nv.GetZDO();
            nv.ResetZDO();
            m_instances.Remove(zdo);
            if (ZDOMan.instance != null) ZDOMan.instance.DestroyZDO(zdo);
        }
        Object.Destroy(go);
    }
}
