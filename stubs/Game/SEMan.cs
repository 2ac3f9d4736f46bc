// Stand-in for the game's own assembly: see README.md.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class SEMan
{
    private static int s_statusEffectLightning = "Lightning".GetStableHashCode();

    private readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();
    private readonly Character m_character;
    private readonly ZNetView m_nview;

    public SEMan(Character character, ZNetView nview)
    {
        m_character = character;
        m_nview = nview;
    }

    public List<StatusEffect> GetStatusEffects() { return m_statusEffects; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public StatusEffect AddStatusEffect(int nameHash, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f, short worldLevel = 0)
    {
        if (nameHash == 0) return null;
        // One already on: the other overload only resets it.
        StatusEffect se = GetStatusEffect(nameHash) ?? (ObjectDB.instance != null ? ObjectDB.instance.GetStatusEffect(nameHash) : null);
        return AddStatusEffect(se, resetTime, itemLevel, skillLevel);
    }

    public StatusEffect AddStatusEffect(StatusEffect statusEffect, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f)
    {
        if (statusEffect == null) return null;
        int nameHash = statusEffect.NameHash();
        StatusEffect existing = GetStatusEffect(nameHash);
        if (existing != null)
        {
            if (resetTime) existing.ResetTime();
            return null;
        }
        StatusEffect clone = statusEffect.Clone();
        m_statusEffects.Add(clone);
        clone.Setup(m_character);
        return clone;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool RemoveStatusEffect(int nameHash, bool quiet = false)
    {
        StatusEffect se = GetStatusEffect(nameHash);
        if (se == null) return false;
        m_statusEffects.Remove(se);
        return true;
    }

    public bool RemoveStatusEffect(StatusEffect se, bool quiet = false)
    {
        return se != null && RemoveStatusEffect(se.NameHash(), quiet);
    }

    public bool HaveStatusEffect(int nameHash) { return GetStatusEffect(nameHash) != null; }

    public StatusEffect GetStatusEffect(int nameHash)
    {
        foreach (StatusEffect se in m_statusEffects)
            if (se != null && se.NameHash() == nameHash) return se;
        return null;
    }

    internal StatusEffect AddOrGet(int nameHash)
    {
        return AddStatusEffect(nameHash, true) ?? GetStatusEffect(nameHash);
    }

    public void Update(float dt)
    {
        for (int i = m_statusEffects.Count - 1; i >= 0; i--)
        {
            if (i >= m_statusEffects.Count) continue;
            StatusEffect se = m_statusEffects[i];
            if (se == null) { m_statusEffects.RemoveAt(i); continue; }
            se.UpdateStatusEffect(dt);
            if (se.IsDone()) RemoveStatusEffect(se.NameHash(), false);
        }
    }

    public void ModifySpeed(float baseSpeed, ref float speed, Vector3 dir)
    {
        foreach (StatusEffect se in m_statusEffects) se.ModifySpeed(baseSpeed, ref speed, m_character, dir);
    }
}
