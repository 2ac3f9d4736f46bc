// Stand-in for the game's own assembly: see README.md.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class CharacterDrop : MonoBehaviour
{
    [System.Serializable]
    public class Drop
    {
        public GameObject m_prefab;
        public int m_amountMin = 1;
        public int m_amountMax = 1;
        public float m_chance = 1f;
        public bool m_onePerPlayer;
        public bool m_levelMultiplier = true;
        public bool m_levelMultiplierNotAmount;
    }

    public List<Drop> m_drops = new List<Drop>();

    private Character m_character;
    private bool m_dropsEnabled = true;

    private void Start()
    {
        m_character = GetComponent<Character>();
        if (m_character != null) m_character.m_onDeath += OnDeath;
    }

    public void SetDropsEnabled(bool enabled) { m_dropsEnabled = enabled; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDeath()
    {
        if (!m_dropsEnabled) return;
        DropItems(GenerateDropList(), m_character != null ? m_character.GetCenterPoint() : transform.position, 0.5f);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public List<KeyValuePair<GameObject, int>> GenerateDropList()
    {
        var result = new List<KeyValuePair<GameObject, int>>();
        int level = m_character != null ? m_character.GetLevel() : 1;
        foreach (Drop drop in m_drops)
        {
            if (drop.m_prefab == null || Random.value > drop.m_chance) continue;
            // This stub ignores m_onePerPlayer. In the game, that flag sets the amount to the
            // number of players.
            int amount = Random.Range(drop.m_amountMin, drop.m_amountMax + 1);
            if (drop.m_levelMultiplier) amount *= level;
            if (amount > 0) result.Add(new KeyValuePair<GameObject, int>(drop.m_prefab, amount));
        }
        return result;
    }

    public static void DropItems(List<KeyValuePair<GameObject, int>> drops, Vector3 centerPos, float dropArea)
    {
        foreach (KeyValuePair<GameObject, int> drop in drops)
        {
            if (drop.Key == null) continue;
            for (int i = 0; i < drop.Value; i++)
            {
                Vector3 offset = Random.insideUnitSphere * dropArea;
                Instantiate(drop.Key, centerPos + offset, Quaternion.identity);
            }
        }
    }
}
