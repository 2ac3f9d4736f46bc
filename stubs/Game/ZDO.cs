// Stand-in for the game's own assembly: see README.md.
using System.Collections.Generic;
using UnityEngine;

// The shared record of one networked object: values are kept by the hash of their key.
public class ZDO
{
    public ZDOID m_uid = ZDOID.None;

    private long m_owner;
    private int m_prefab;
    private Vector3 m_position;
    private bool m_valid = true;

    private readonly Dictionary<int, float> m_floats = new Dictionary<int, float>();
    private readonly Dictionary<int, int> m_ints = new Dictionary<int, int>();
    private readonly Dictionary<int, long> m_longs = new Dictionary<int, long>();
    private readonly Dictionary<int, string> m_strings = new Dictionary<int, string>();
    private readonly Dictionary<int, Vector3> m_vec3 = new Dictionary<int, Vector3>();
    private readonly Dictionary<int, ZDOID> m_zdoids = new Dictionary<int, ZDOID>();

    public ZDO(ZDOID id, Vector3 position) { m_uid = id; m_position = position; }

    public bool IsValid() { return m_valid; }
    internal void Invalidate() { m_valid = false; }

    public long GetOwner() { return m_owner; }
    public void SetOwner(long uid) { m_owner = uid; }
    public bool IsOwner() { return m_owner == ZDOMan.GetSessionID(); }

    public int GetPrefab() { return m_prefab; }
    public void SetPrefab(int prefab) { m_prefab = prefab; }
    public Vector3 GetPosition() { return m_position; }
    public void SetPosition(Vector3 position) { m_position = position; }

    private static int H(string name) { return name.GetStableHashCode(); }

    private static T Get<T>(Dictionary<int, T> values, string name, T defaultValue)
    {
        return values.TryGetValue(H(name), out T v) ? v : defaultValue;
    }

    public void Set(string name, float value) { m_floats[H(name)] = value; }
    public void Set(string name, int value) { m_ints[H(name)] = value; }
    public void Set(string name, long value) { m_longs[H(name)] = value; }
    public void Set(string name, bool value) { m_ints[H(name)] = value ? 1 : 0; }
    public void Set(string name, string value) { m_strings[H(name)] = value; }
    public void Set(string name, Vector3 value) { m_vec3[H(name)] = value; }
    public void Set(string name, ZDOID value) { m_zdoids[H(name)] = value; }

    public float GetFloat(string name, float defaultValue = 0f) { return Get(m_floats, name, defaultValue); }
    public int GetInt(string name, int defaultValue = 0) { return Get(m_ints, name, defaultValue); }
    public long GetLong(string name, long defaultValue = 0L) { return Get(m_longs, name, defaultValue); }
    public bool GetBool(string name, bool defaultValue = false) { return Get(m_ints, name, defaultValue ? 1 : 0) != 0; }
    public string GetString(string name, string defaultValue = "") { return Get(m_strings, name, defaultValue); }
    public bool GetVec3(string name, out Vector3 value) { return m_vec3.TryGetValue(H(name), out value); }
    public ZDOID GetZDOID(string name) { return Get(m_zdoids, name, ZDOID.None); }

    public override string ToString() { return "ZDO " + m_uid; }
}
