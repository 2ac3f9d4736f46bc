// Stand-in for the game's own assembly: see README.md.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

// The item, recipe and status effect database, looked up by name hash.
public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;

    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();

    private readonly Dictionary<int, GameObject> m_itemByHash = new Dictionary<int, GameObject>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        UpdateRegisters();
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    // Takes over another database's content (the game does this when a world loads).
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CopyOtherDB(ObjectDB other)
    {
        m_items = new List<GameObject>(other.m_items);
        m_recipes = new List<Recipe>(other.m_recipes);
        m_StatusEffects = new List<StatusEffect>(other.m_StatusEffects);
        UpdateRegisters();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateRegisters()
    {
        m_itemByHash.Clear();
        foreach (GameObject item in m_items)
            if (item != null) m_itemByHash[item.name.GetStableHashCode()] = item;
    }

    public GameObject GetItemPrefab(string name) { return GetItemPrefab(name.GetStableHashCode()); }

    public GameObject GetItemPrefab(int hash)
    {
        return m_itemByHash.TryGetValue(hash, out GameObject go) ? go : null;
    }

    public StatusEffect GetStatusEffect(int nameHash)
    {
        foreach (StatusEffect se in m_StatusEffects)
            if (se != null && se.name.GetStableHashCode() == nameHash) return se;
        return null;
    }
}
