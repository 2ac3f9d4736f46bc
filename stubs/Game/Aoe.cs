// Stand-in for the game's own assembly: see README.md.
using UnityEngine;

public class Aoe : MonoBehaviour
{
    public HitData.DamageTypes m_damage;
    public float m_radius = 4f;

    private void Start()
    {
        ZNetView nview = GetComponentInParent<ZNetView>();
        if (nview != null && nview.IsValid() && !nview.IsOwner()) return;
        foreach (Character c in Character.GetAllCharacters().ToArray())
        {
            if (c == null || c.IsDead() || Vector3.Distance(c.GetCenterPoint(), transform.position) > m_radius + c.GetRadius()) continue;
            HitData hit = new HitData();
            hit.m_damage = m_damage;
            hit.m_point = c.GetCenterPoint();
            hit.m_dir = (c.GetCenterPoint() - transform.position).normalized;
            c.Damage(hit);
        }
    }
}
