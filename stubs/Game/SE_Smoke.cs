// Stand-in for the game's own assembly: see README.md.
using UnityEngine;

public class SE_Smoke : StatusEffect
{
    public HitData.DamageTypes m_damage;
    public float m_damageInterval = 1f;

    private float m_timer;

    public override void UpdateStatusEffect(float dt)
    {
        base.UpdateStatusEffect(dt);
        m_timer += dt;
        if (m_timer < m_damageInterval || m_character == null || !m_character.IsOwner()) return;
        m_timer -= m_damageInterval;
        HitData hit = new HitData();
        hit.m_damage = m_damage;
        hit.m_point = m_character.GetCenterPoint();
        hit.m_hitType = HitData.HitType.Smoke;
        m_character.ApplyDamage(hit, true, false);
    }
}
