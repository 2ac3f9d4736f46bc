// Stand-in for the game's own assembly: see README.md.
using UnityEngine;

// Effects (sounds, particles…) that the game spawns together at a spot.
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
        public bool m_scale;
    }
}
