// Stand-in for the game's own assembly: see README.md.
using UnityEngine;

public class StatusEffect : ScriptableObject
{
    public string m_name = "";
    public string m_tooltip = "";
    public Sprite m_icon;
    public float m_ttl;
    public float m_cooldown;
    public EffectList m_startEffects = new EffectList();

    protected Character m_character;
    protected float m_time;
    protected int m_nameHash;
    private float m_tickTimer;

    public int NameHash()
    {
        if (m_nameHash == 0) m_nameHash = name.GetStableHashCode();
        return m_nameHash;
    }

    public StatusEffect Clone()
    {
        StatusEffect clone = Instantiate(this);
        clone.name = name;
        clone.m_nameHash = NameHash();
        clone.m_time = 0f;
        return clone;
    }

    /// <summary>
    /// This stub's Setup only records the character. The game's Setup also plays m_startEffects,
    /// which nothing here ever plays.
    /// </summary>
    public virtual void Setup(Character character) { m_character = character; }

    public virtual void UpdateStatusEffect(float dt) { m_time += dt; }

    public virtual bool IsDone() { return m_ttl > 0f && m_time > m_ttl; }

    public void ResetTime() { m_time = 0f; }

    public float GetRemaningTime() { return m_ttl - m_time; }

    public virtual string GetTooltipString() { return m_tooltip; }

    public virtual string GetIconText()
    {
        return m_ttl > 0f ? Mathf.CeilToInt(GetRemaningTime()).ToString() : "";
    }

    // The damage-over-time tick of burning, smoke and poison: once an interval, on the owner; true when it hit.
    protected bool DamageTick(float dt, float interval, HitData.DamageTypes damage, HitData.HitType hitType)
    {
        m_tickTimer += dt;
        if (m_tickTimer < interval || m_character == null || !m_character.IsOwner()) return false;
        m_tickTimer -= interval;
        HitData hit = new HitData();
        hit.m_damage = damage;
        hit.m_point = m_character.GetCenterPoint();
        hit.m_hitType = hitType;
        m_character.ApplyDamage(hit, true, false);
        return true;
    }

    public virtual void ModifySpeed(float baseSpeed, ref float speed, Character character, Vector3 dir) { }
}
