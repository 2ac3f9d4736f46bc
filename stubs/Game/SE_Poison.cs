// Stand-in for the game's own assembly: see README.md.
using System.Runtime.CompilerServices;
using UnityEngine;

public class SE_Poison : StatusEffect
{
    public float m_damageInterval = 1f;

    private float m_damageLeft;
    private float m_damagePerHit;
    private float m_timer;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddDamage(float damage)
    {
        if (damage < m_damageLeft) return;
        m_damageLeft = damage;
        m_damagePerHit = m_damageLeft / Mathf.Max(1, (int)(m_ttl / Mathf.Max(0.1f, m_damageInterval)));
        ResetTime();
    }

    public override void UpdateStatusEffect(float dt)
    {
        base.UpdateStatusEffect(dt);
        m_timer += dt;
        if (m_timer < m_damageInterval || m_damageLeft <= 0f || m_character == null || !m_character.IsOwner()) return;
        m_timer -= m_damageInterval;
        HitData hit = new HitData();
        hit.m_damage.m_poison = Mathf.Min(m_damagePerHit, m_damageLeft);
        m_damageLeft -= hit.m_damage.m_poison;
        hit.m_point = m_character.GetCenterPoint();
        hit.m_hitType = HitData.HitType.Poisoned;
        m_character.ApplyDamage(hit, true, false);
    }
}
