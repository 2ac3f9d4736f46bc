// Stand-in for the game's own assembly: see README.md.
using System.Runtime.CompilerServices;
using UnityEngine;

public class SE_Burning : StatusEffect
{
    private HitData.DamageTypes m_damage;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AddFireDamage(float damage)
    {
        int ticks = Mathf.Max(1, (int)m_ttl); // one tick a second
        float perTick = damage / ticks;
        if (perTick < m_damage.m_fire) return false;
        ResetTime();
        m_damage.m_fire = perTick;
        return true;
    }

    public override void UpdateStatusEffect(float dt)
    {
        base.UpdateStatusEffect(dt);
        DamageTick(dt, 1f, m_damage, HitData.HitType.Burning);
    }
}
