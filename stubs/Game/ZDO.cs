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
    // Raised by each change, so that its owner knows what its peers have not been sent yet.
    internal uint DataRevision;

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
    public void SetOwner(long uid) { m_owner = uid; DataRevision++; }
    public bool IsOwner() { return m_owner == ZDOMan.GetSessionID(); }

    public int GetPrefab() { return m_prefab; }
    public void SetPrefab(int prefab) { m_prefab = prefab; }
    public Vector3 GetPosition() { return m_position; }
    public void SetPosition(Vector3 position)
    {
        if (position == m_position) return;
        m_position = position;
        DataRevision++;
    }

    private static int H(string name) { return name.GetStableHashCode(); }

    private static T Get<T>(Dictionary<int, T> values, string name, T defaultValue)
    {
        return values.TryGetValue(H(name), out T v) ? v : defaultValue;
    }

    private void Put<T>(Dictionary<int, T> values, string name, T value) { values[H(name)] = value; DataRevision++; }

    public void Set(string name, float value) { Put(m_floats, name, value); }
    public void Set(string name, int value) { Put(m_ints, name, value); }
    public void Set(string name, long value) { Put(m_longs, name, value); }
    public void Set(string name, bool value) { Put(m_ints, name, value ? 1 : 0); }
    public void Set(string name, string value) { Put(m_strings, name, value); }
    public void Set(string name, Vector3 value) { Put(m_vec3, name, value); }
    public void Set(string name, ZDOID value) { Put(m_zdoids, name, value); }

    public float GetFloat(string name, float defaultValue = 0f) { return Get(m_floats, name, defaultValue); }
    public int GetInt(string name, int defaultValue = 0) { return Get(m_ints, name, defaultValue); }
    public long GetLong(string name, long defaultValue = 0L) { return Get(m_longs, name, defaultValue); }
    public bool GetBool(string name, bool defaultValue = false) { return Get(m_ints, name, defaultValue ? 1 : 0) != 0; }
    public string GetString(string name, string defaultValue = "") { return Get(m_strings, name, defaultValue); }
    public bool GetVec3(string name, out Vector3 value) { return m_vec3.TryGetValue(H(name), out value); }
    public ZDOID GetZDOID(string name) { return Get(m_zdoids, name, ZDOID.None); }

    // The whole record on the wire (ZDOMan sends the ZDOs a game owns to its peers).
    internal void Serialize(ZPackage pkg)
    {
        pkg.Write(m_owner);
        pkg.Write(m_prefab);
        pkg.Write(m_position);
        Write(pkg, m_floats, pkg.Write);
        Write(pkg, m_ints, pkg.Write);
        Write(pkg, m_longs, pkg.Write);
        Write(pkg, m_strings, pkg.Write);
        Write(pkg, m_vec3, pkg.Write);
        Write(pkg, m_zdoids, pkg.Write);
    }

    internal void Deserialize(ZPackage pkg)
    {
        m_owner = pkg.ReadLong();
        m_prefab = pkg.ReadInt();
        m_position = pkg.ReadVector3();
        Read(pkg, m_floats, pkg.ReadSingle);
        Read(pkg, m_ints, pkg.ReadInt);
        Read(pkg, m_longs, pkg.ReadLong);
        Read(pkg, m_strings, pkg.ReadString);
        Read(pkg, m_vec3, pkg.ReadVector3);
        Read(pkg, m_zdoids, pkg.ReadZDOID);
    }

    private static void Write<T>(ZPackage pkg, Dictionary<int, T> values, System.Action<T> write)
    {
        pkg.Write(values.Count);
        foreach (var kv in values) { pkg.Write(kv.Key); write(kv.Value); }
    }

    private static void Read<T>(ZPackage pkg, Dictionary<int, T> values, System.Func<T> read)
    {
        values.Clear();
        for (int n = pkg.ReadInt(); n > 0; n--) values[pkg.ReadInt()] = read();
    }

    public override string ToString() { return "ZDO " + m_uid; }
}
