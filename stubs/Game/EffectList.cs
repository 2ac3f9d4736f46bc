// Stand-in for the game's own assembly: see README.md.
using System.Collections.Generic;
using UnityEngine;

// Effects (sounds, particles…) spawned together at a spot.
[System.Serializable]
public class EffectList
{
    public EffectData[] m_effectPrefabs = new EffectData[0];

    [System.Serializable]
    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
        public int m_variant = -1;
        public bool m_attach;
        public bool m_scale;
    }

    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1)
    {
        var made = new List<GameObject>();
        foreach (EffectData d in m_effectPrefabs)
        {
            if (d == null || !d.m_enabled || d.m_prefab == null) continue;
            if (d.m_variant >= 0 && variant >= 0 && d.m_variant != variant) continue;
            GameObject go = Object.Instantiate(d.m_prefab, basePos, baseRot);
            if (d.m_attach && baseParent != null) go.transform.SetParent(baseParent);
            if (d.m_scale) go.transform.localScale = go.transform.localScale * scale;
            made.Add(go);
        }
        return made.ToArray();
    }
}
