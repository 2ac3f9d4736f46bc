// Stand-in for the game's own assembly: see README.md.
using System.Runtime.CompilerServices;
using UnityEngine;

public class SE_Burning : StatusEffect
{
    public float m_damageInterval = 1f;

    private HitData.DamageTypes m_damage;
    private float m_timer;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AddFireDamage(float damage)
    {
        int ticks = Mathf.Max(1, (int)(m_ttl / Mathf.Max(0.1f, m_damageInterval)));
        float perTick = damage / ticks;
        if (perTick < m_damage.m_fire) return false;
        ResetTime();
        m_damage.m_fire = perTick;
        return true;
    }

    public override void UpdateStatusEffect(float dt)
    {
        base.UpdateStatusEffect(dt);
        m_timer += dt;
        if (m_timer < m_damageInterval || m_character == null || !m_character.IsOwner()) return;
        m_timer -= m_damageInterval;
        HitData hit = new HitData();
        hit.m_damage = m_damage;
        hit.m_point = m_character.GetCenterPoint();
        hit.m_hitType = HitData.HitType.Burning;
        m_character.ApplyDamage(hit, true, false);
    }
}
