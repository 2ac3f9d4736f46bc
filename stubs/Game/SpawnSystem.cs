// Stand-in for the game's own assembly: see README.md.
using System.Collections.Generic;
using UnityEngine;

// Spawns creatures by biome from its lists; here it only holds the lists.
public class SpawnSystem : MonoBehaviour
{
    public List<SpawnSystemList> m_spawnLists = new List<SpawnSystemList>();

    [System.Serializable]
    public class SpawnData
    {
        public GameObject m_prefab;
        public Heightmap.Biome m_biome;
    }
}
