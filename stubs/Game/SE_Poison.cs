// Stand-in for the game's own assembly: see README.md.
using System.Runtime.CompilerServices;
using UnityEngine;

public class SE_Poison : StatusEffect
{
    public float m_damageInterval = 1f;

    private float m_damageLeft;
    private float m_damagePerHit;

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
        if (m_damageLeft <= 0f) return;
        HitData.DamageTypes damage = default;
        damage.m_poison = Mathf.Min(m_damagePerHit, m_damageLeft);
        if (DamageTick(dt, m_damageInterval, damage, HitData.HitType.Poisoned)) m_damageLeft -= damage.m_poison;
    }
}
