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
    private Quaternion m_rotation = Quaternion.identity;
    private bool m_valid = true;

    private readonly Dictionary<int, float> m_floats = new Dictionary<int, float>();
    private readonly Dictionary<int, int> m_ints = new Dictionary<int, int>();
    private readonly Dictionary<int, long> m_longs = new Dictionary<int, long>();
    private readonly Dictionary<int, string> m_strings = new Dictionary<int, string>();
    private readonly Dictionary<int, Vector3> m_vec3 = new Dictionary<int, Vector3>();
    private readonly Dictionary<int, ZDOID> m_zdoids = new Dictionary<int, ZDOID>();

    public ZDO() { }
    public ZDO(ZDOID id, Vector3 position) { m_uid = id; m_position = position; }

    public bool IsValid() { return m_valid; }
    internal void Invalidate() { m_valid = false; }

    public long GetOwner() { return m_owner; }
    public void SetOwner(long uid) { m_owner = uid; }
    public bool IsOwner() { return m_owner == ZDOMan.GetSessionID(); }

    public int GetPrefab() { return m_prefab; }
    public void SetPrefab(int prefab) { m_prefab = prefab; }
    public Vector3 GetPosition() { return m_position; }
    public void SetPosition(Vector3 pos) { m_position = pos; }
    public Quaternion GetRotation() { return m_rotation; }
    public void SetRotation(Quaternion rot) { m_rotation = rot; }

    private static int H(string name) { return name.GetStableHashCode(); }

    public void Set(string name, float value) { Set(H(name), value); }
    public void Set(int hash, float value) { m_floats[hash] = value; }
    public void Set(string name, int value) { Set(H(name), value); }
    public void Set(int hash, int value) { m_ints[hash] = value; }
    public void Set(string name, long value) { Set(H(name), value); }
    public void Set(int hash, long value) { m_longs[hash] = value; }
    public void Set(string name, bool value) { Set(H(name), value ? 1 : 0); }
    public void Set(int hash, bool value) { Set(hash, value ? 1 : 0); }
    public void Set(string name, string value) { Set(H(name), value); }
    public void Set(int hash, string value) { m_strings[hash] = value; }
    public void Set(string name, Vector3 value) { Set(H(name), value); }
    public void Set(int hash, Vector3 value) { m_vec3[hash] = value; }
    public void Set(string name, ZDOID value) { Set(H(name), value); }
    public void Set(int hash, ZDOID value) { m_zdoids[hash] = value; }

    public float GetFloat(string name, float defaultValue = 0f) { return GetFloat(H(name), defaultValue); }
    public float GetFloat(int hash, float defaultValue = 0f) { return m_floats.TryGetValue(hash, out float v) ? v : defaultValue; }
    public int GetInt(string name, int defaultValue = 0) { return GetInt(H(name), defaultValue); }
    public int GetInt(int hash, int defaultValue = 0) { return m_ints.TryGetValue(hash, out int v) ? v : defaultValue; }
    public long GetLong(string name, long defaultValue = 0L) { return GetLong(H(name), defaultValue); }
    public long GetLong(int hash, long defaultValue = 0L) { return m_longs.TryGetValue(hash, out long v) ? v : defaultValue; }
    public bool GetBool(string name, bool defaultValue = false) { return GetBool(H(name), defaultValue); }
    public bool GetBool(int hash, bool defaultValue = false) { return m_ints.TryGetValue(hash, out int v) ? v != 0 : defaultValue; }
    public string GetString(string name, string defaultValue = "") { return GetString(H(name), defaultValue); }
    public string GetString(int hash, string defaultValue = "") { return m_strings.TryGetValue(hash, out string v) ? v : defaultValue; }
    public Vector3 GetVec3(string name, Vector3 defaultValue) { return GetVec3(H(name), defaultValue); }
    public Vector3 GetVec3(int hash, Vector3 defaultValue) { return m_vec3.TryGetValue(hash, out Vector3 v) ? v : defaultValue; }
    public bool GetVec3(string name, out Vector3 value) { return GetVec3(H(name), out value); }
    public bool GetVec3(int hash, out Vector3 value) { return m_vec3.TryGetValue(hash, out value); }
    public ZDOID GetZDOID(string name) { return GetZDOID(H(name)); }
    public ZDOID GetZDOID(int hash) { return m_zdoids.TryGetValue(hash, out ZDOID v) ? v : ZDOID.None; }

    public override string ToString() { return "ZDO " + m_uid; }
}
