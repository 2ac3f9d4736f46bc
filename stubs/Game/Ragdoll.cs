// Stand-in for the game's own assembly: see README.md.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Ragdoll : MonoBehaviour
{
    private ZNetView m_nview;
    private List<KeyValuePair<GameObject, int>> m_drops;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        Invoke("DestroyNow", 8f);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Setup(Character character, CharacterDrop characterDrop)
    {
        if (m_nview != null && m_nview.IsValid())
        {
            m_nview.GetZDO().Set("characterName", Utils.GetPrefabName(character.gameObject));
            m_nview.GetZDO().Set("level", character.GetLevel());
        }
        if (characterDrop == null) return;
        m_drops = characterDrop.GenerateDropList();
        characterDrop.SetDropsEnabled(false);
    }

    private void DestroyNow()
    {
        if (m_nview != null && m_nview.IsValid() && !m_nview.IsOwner()) return;
        SpawnLoot(transform.position);
        if (ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject);
        else Destroy(gameObject);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SpawnLoot(Vector3 center)
    {
        if (m_drops == null) return;
        CharacterDrop.DropItems(m_drops, center + Vector3.up * 0.75f, 0.5f);
        m_drops = null;
    }
}
