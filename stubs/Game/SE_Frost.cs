// Stand-in for the game's own assembly: see README.md.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class SE_Frost : StatusEffect
{
    [System.Serializable]
    public class FrostSlowMultiplier
    {
        public HitData.DamageModifier m_modifier;
        public float m_multiplier = 1f;
    }

    public List<FrostSlowMultiplier> m_frostSlowMultipliers = new List<FrostSlowMultiplier>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddDamage(float damage)
    {
        if (damage > 0f) ResetTime();
    }

    public override void ModifySpeed(float baseSpeed, ref float speed, Character character, Vector3 dir)
    {
        float slow = m_ttl > 0f ? Mathf.Clamp01(1f - m_time / m_ttl) : 0f;
        speed -= baseSpeed * 0.6f * slow;
        if (speed < 0f) speed = 0f;
    }
}
