// Stand-in for the game's own assembly: see README.md.
using System.Runtime.CompilerServices;
using UnityEngine;

// A built piece's health: hits wear it down until it breaks.
public class WearNTear : MonoBehaviour, IDestructible
{
    private ZNetView m_nview;

    private void Awake() { m_nview = GetComponent<ZNetView>(); }

    public float GetHealth()
    {
        return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat("health", 100f) : 100f;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        float health = GetHealth() - hit.GetTotalDamage();
        m_nview.GetZDO().Set("health", health);
        if (health <= 0f && ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject);
    }
}
