// Stand-in for the game's own assembly: see README.md.
using System;
using System.Collections.Generic;
using UnityEngine;

// Ties a GameObject to its ZDO: a new instance gets a new ZDO (owned here) when it wakes.
public class ZNetView : MonoBehaviour
{
    // Set while making prefabs, so that they get no ZDO.
    public static bool m_forceDisableInit;

    private ZDO m_zdo;
    private readonly Dictionary<int, Delegate> m_functions = new Dictionary<int, Delegate>();

    private void Awake()
    {
        if (m_forceDisableInit || ZDOMan.instance == null) return;
        m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, GetPrefabName().GetStableHashCode());
        if (ZNetScene.instance != null) ZNetScene.instance.AddInstance(m_zdo, this);
    }

    private void OnDestroy()
    {
        if (m_zdo != null && ZNetScene.instance != null) ZNetScene.instance.RemoveInstance(m_zdo);
    }

    public string GetPrefabName() { return Utils.GetPrefabName(gameObject); }

    public ZDO GetZDO() { return m_zdo; }
    public bool IsValid() { return m_zdo != null && m_zdo.IsValid(); }
    public void ResetZDO() { m_zdo = null; }
    public bool IsOwner() { return IsValid() && m_zdo.IsOwner(); }
    public void ClaimOwnership()
    {
        if (IsValid() && !IsOwner()) m_zdo.SetOwner(ZDOMan.GetSessionID());
    }

    public void Register<T>(string name, Action<long, T> f) { m_functions[name.GetStableHashCode()] = f; }

    // Calls go to the ZDO's owner; only calls for this peer (or everybody) run here.
    public void InvokeRPC(string method, params object[] parameters)
    {
        if (!IsValid() || (m_zdo.GetOwner() != ZRoutedRpc.Everybody && !m_zdo.IsOwner())) return;
        if (!m_functions.TryGetValue(method.GetStableHashCode(), out Delegate f)) return;
        var args = new object[(parameters?.Length ?? 0) + 1];
        args[0] = ZDOMan.GetSessionID();
        if (parameters != null) Array.Copy(parameters, 0, args, 1, parameters.Length);
        ZRpc.Run(f, args);
    }
}
