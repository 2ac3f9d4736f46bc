// Stand-in for the game's own assembly: see README.md.
using System.Runtime.CompilerServices;
using UnityEngine;

public class Growup : MonoBehaviour
{
    public float m_growTime = 60f;
    public GameObject m_grownPrefab;

    private ZNetView m_nview;

    private void Start()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetLong("spawntime", 0L) == 0L && ZNet.instance != null)
            m_nview.GetZDO().Set("spawntime", ZNet.instance.GetTime().Ticks);
        InvokeRepeating("GrowUpdate", Random.Range(10f, 15f), 10f);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void GrowUpdate()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || ZNet.instance == null || m_grownPrefab == null) return;
        long born = m_nview.GetZDO().GetLong("spawntime", 0L);
        if ((ZNet.instance.GetTime().Ticks - born) / 1e7 < m_growTime) return;
        Character character = GetComponent<Character>();
        Character grown = Instantiate(m_grownPrefab, transform.position, transform.rotation).GetComponent<Character>();
        if (character != null && grown != null)
        {
            if (character.IsTamed()) grown.SetTamed(true);
            grown.SetLevel(character.GetLevel());
        }
        if (ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject);
        else Destroy(gameObject);
    }
}
