// Stand-in for the game's own assembly: see README.md.
using System.Collections.Generic;
using UnityEngine;

// The world's zones: flat ground at height 0, and the world's global keys.
public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;

    public HashSet<string> m_globalKeys = new HashSet<string>();

    private void Awake() { instance = this; }

    private void OnDestroy() { if (instance == this) instance = null; }

    public float GetGroundHeight(Vector3 p) { return 0f; }
    public float GetSolidHeight(Vector3 p) { return 0f; }
    public bool IsLava(Vector3 p, bool defaultTrue = false) { return false; }

    public bool GetGlobalKey(string name) { return m_globalKeys.Contains(name.ToLowerInvariant()); }
    public void SetGlobalKey(string name) { m_globalKeys.Add(name.ToLowerInvariant()); }
}
