// Stand-in for the game's own assembly: see README.md.
using System.Collections.Generic;
using UnityEngine;

public class SpawnSystemList : MonoBehaviour
{
    public List<SpawnSystem.SpawnData> m_spawners = new List<SpawnSystem.SpawnData>();
}
