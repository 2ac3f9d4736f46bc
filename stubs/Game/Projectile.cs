// Stand-in for the game's own assembly: see README.md.
using System.Runtime.CompilerServices;
using UnityEngine;

public class Projectile : MonoBehaviour
{
    public float m_ttl = 4f;
    public float m_rayRadius = 0.2f;

    private Character m_owner;
    private Vector3 m_vel;
    private HitData m_originalHitData;
    private ItemDrop.ItemData m_weapon;
    private ItemDrop.ItemData m_ammo;
    private ZNetView m_nview;

    private void Awake() { m_nview = GetComponent<ZNetView>(); }

    public void Setup(Character owner, Vector3 velocity, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        m_owner = owner;
        m_vel = velocity;
        m_originalHitData = hitData;
        m_weapon = item;
        m_ammo = ammo;
    }

    private void Update()
    {
        if (m_nview != null && m_nview.IsValid() && !m_nview.IsOwner()) return;
        float dt = Time.deltaTime;
        Vector3 from = transform.position;
        transform.position = from + m_vel * dt;
        foreach (Character c in Character.GetAllCharacters())
        {
            if (c == null || c == m_owner || c.IsDead()) continue;
            if (Vector3.Distance(c.GetCenterPoint(), transform.position) > c.GetRadius() + m_rayRadius) continue;
            OnHit(c.gameObject, transform.position);
            return;
        }
        m_ttl -= dt;
        if (m_ttl <= 0f) Remove();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnHit(GameObject hitObject, Vector3 hitPoint)
    {
        Character target = hitObject != null ? hitObject.GetComponentInParent<Character>() : null;
        if (target != null && m_originalHitData != null)
        {
            HitData hit = m_originalHitData.Clone();
            hit.m_point = hitPoint;
            hit.m_dir = m_vel.normalized;
            target.Damage(hit);
        }
        Remove();
    }

    private void Remove()
    {
        if (ZNetScene.instance != null && m_nview != null) ZNetScene.instance.Destroy(gameObject);
        else Destroy(gameObject);
    }
}
