// Stand-in for the game's own assembly: see README.md.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Character : MonoBehaviour, IDestructible
{
    public enum Faction { Players, AnimalsVeg, ForestMonsters, Undead, Demon, MountainMonsters, Boss, PlayerSpawned }

    private static readonly List<Character> s_characters = new List<Character>();

    public string m_name = "";
    public Faction m_faction = Faction.AnimalsVeg;
    public bool m_boss;
    public bool m_flying;
    public float m_walkSpeed = 5f;
    public float m_runSpeed = 10f;
    public float m_swimSpeed = 2f;
    public float m_health = 10f;
    public Transform m_eye;
    public HitData.DamageModifiers m_damageModifiers;
    public EffectList m_hitEffects = new EffectList();
    public EffectList m_deathEffects = new EffectList();
    public Action m_onDeath;

    protected ZNetView m_nview;
    protected SEMan m_seman;
    protected BaseAI m_baseAI;
    protected CapsuleCollider m_collider;
    protected GameObject m_visual;
    protected HitData m_lastHit;
    protected Vector3 m_moveDir;
    protected Vector3 m_lookDir = Vector3.forward;
    protected bool m_run;
    protected bool m_dead;

    public static List<Character> GetAllCharacters() { return s_characters; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected virtual void Awake()
    {
        s_characters.Add(this);
        m_nview = GetComponent<ZNetView>();
        m_collider = GetComponent<CapsuleCollider>();
        m_baseAI = GetComponent<BaseAI>();
        Transform visual = transform.Find("Visual");
        m_visual = visual != null ? visual.gameObject : gameObject;
        m_seman = new SEMan(this, m_nview);
        m_lookDir = transform.forward;
        if (m_nview != null) m_nview.Register<HitData>("RPC_Damage", RPC_Damage);
        SetupHealthOnce();
    }

    protected virtual void Start() { SetupHealthOnce(); }

    private void SetupHealthOnce()
    {
        if (IsOwner() && m_nview.GetZDO().GetFloat("max_health", 0f) <= 0f)
            SetupMaxHealth();
    }

    protected virtual void OnDestroy() { s_characters.Remove(this); }

    protected virtual void Update()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        float dt = Time.deltaTime;
        m_seman.Update(dt);
        if (!m_nview.IsOwner() || IsDead()) return;
        UpdateMotion(dt);
        CheckDeath();
    }

    private void UpdateMotion(float dt)
    {
        if (m_lookDir.sqrMagnitude > 0.0001f) transform.rotation = Quaternion.LookRotation(m_lookDir);
        if (m_moveDir.sqrMagnitude < 0.0001f) return;
        float baseSpeed = IsSwimming() ? m_swimSpeed : m_run ? m_runSpeed : m_walkSpeed;
        float speed = baseSpeed;
        m_seman.ModifySpeed(baseSpeed, ref speed, m_moveDir);
        transform.position += m_moveDir * (speed * dt);
    }

    public bool IsOwner() { return m_nview != null && m_nview.IsValid() && m_nview.IsOwner(); }

    public virtual bool IsPlayer() { return false; }

    public bool IsBoss() { return m_boss; }

    public Faction GetFaction() { return m_faction; }

    public SEMan GetSEMan() { return m_seman; }

    public BaseAI GetBaseAI() { return m_baseAI; }

    public int GetLevel()
    {
        return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetInt("level", 1) : 1;
    }

    public void SetLevel(int level)
    {
        if (level < 1 || m_nview == null || !m_nview.IsValid()) return;
        m_nview.GetZDO().Set("level", level);
        SetupMaxHealth();
    }

    protected virtual void SetupMaxHealth()
    {
        SetMaxHealth(GetMaxHealthBase() * GetLevel());
        SetHealth(GetMaxHealth());
    }

    public float GetMaxHealthBase() { return m_health; }

    public float GetHealth()
    {
        return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat("health", GetMaxHealth()) : GetMaxHealth();
    }

    public void SetHealth(float health)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.GetZDO().Set("health", health < 0f ? 0f : health);
    }

    public float GetMaxHealth()
    {
        return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat("max_health", m_health) : m_health;
    }

    public void SetMaxHealth(float health)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.GetZDO().Set("max_health", health);
        if (GetHealth() > health) SetHealth(health);
    }

    /// <summary>
    /// This stub ignores showText. In the game, a true value also shows the healed amount as
    /// floating text.
    /// </summary>
    public void Heal(float hp, bool showText = true)
    {
        if (hp <= 0f || IsDead()) return;
        SetHealth(Mathf.Min(GetHealth() + hp, GetMaxHealth()));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsTamed()
    {
        return m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetBool("tamed", false);
    }

    public void SetTamed(bool tamed)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.GetZDO().Set("tamed", tamed);
    }

    public virtual bool IsDead() { return m_dead; }

    public virtual bool IsBlocking() { return false; }

    public bool IsDodgeInvincible() { return false; }

    /// <summary>
    /// In this stub, any character not marked as flying counts as on the ground. The game instead
    /// bases this on actual ground contact.
    /// </summary>
    public bool IsOnGround() { return !m_flying; }

    public bool InWater() { return Floating.GetLiquidLevel(transform.position) > transform.position.y; }

    public bool IsSwimming() { return Floating.GetLiquidLevel(transform.position) - transform.position.y > 1.2f; }

    /// <summary>
    /// This stub always returns false. The game reports true for characters inside its interiors.
    /// </summary>
    public bool InInterior() { return false; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected bool IsUnderRoof()
    {
        return Physics.Raycast(GetCenterPoint(), Vector3.up, 100f, LayerMask.GetMask("Default", "static_solid", "piece"), QueryTriggerInteraction.Ignore);
    }

    public virtual float GetBodyArmor() { return 0f; }

    public virtual bool HaveStamina(float amount = 0f) { return true; }

    public void SetMoveDir(Vector3 dir) { m_moveDir = dir; }

    public Vector3 GetMoveDir() { return m_moveDir; }

    public void SetLookDir(Vector3 dir, float transitionTime = 0f)
    {
        dir.y = 0f;
        if (dir.sqrMagnitude > 0.0001f) m_lookDir = dir.normalized;
    }

    public Vector3 GetLookDir() { return m_lookDir; }

    public void SetRun(bool run) { m_run = run; }

    public float GetRadius()
    {
        return m_collider != null ? m_collider.radius * transform.lossyScale.x : 0.5f;
    }

    private float GetHeight()
    {
        return m_collider != null ? m_collider.height * transform.lossyScale.y : 1.8f;
    }

    public Vector3 GetCenterPoint() { return transform.position + Vector3.up * (GetHeight() * 0.5f); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public Vector3 GetTopPoint() { return transform.position + Vector3.up * GetHeight(); }

    public Vector3 GetEyePoint() { return m_eye != null ? m_eye.position : GetTopPoint(); }

    /// <summary>
    /// This stub only stops the AI's movement and ignores the force direction. The game also makes
    /// the character play a stagger.
    /// </summary>
    public void Stagger(Vector3 forceDirection)
    {
        if (m_baseAI != null) m_baseAI.StopMoving();
    }

    public void ApplyPushback(Vector3 dir, float pushForce)
    {
        if (pushForce <= 0f || dir.sqrMagnitude < 0.0001f) return;
        transform.position += dir.normalized * (pushForce * 0.02f);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual string GetHoverText()
    {
        Tameable tameable = GetComponent<Tameable>();
        return tameable != null ? tameable.GetHoverText() : "";
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual string GetHoverName()
    {
        return Localization.instance != null ? Localization.instance.Localize(m_name) : m_name;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public HitData.DamageModifiers GetDamageModifiers() { return m_damageModifiers; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        if (m_nview == null || !m_nview.IsValid() || hit == null) return;
        m_nview.InvokeRPC("RPC_Damage", hit.Clone());
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_Damage(long sender, HitData hit)
    {
        if (!IsOwner() || GetHealth() <= 0f || IsDead()) return;
        Character attacker = hit.GetAttacker();
        m_lastHit = hit;
        if (hit.m_blockable && IsBlocking()) BlockAttack(hit, attacker);
        if (m_baseAI != null) m_baseAI.OnDamaged(hit.GetTotalDamage(), attacker);
        hit.m_damage.ApplyModifiers(GetDamageModifiers());
        if (IsPlayer()) hit.ApplyArmor(GetBodyArmor());

        float fire = hit.m_damage.m_fire, poison = hit.m_damage.m_poison, frost = hit.m_damage.m_frost;
        hit.m_damage.m_fire = 0f;
        hit.m_damage.m_poison = 0f;
        ApplyDamage(hit, true, true);
        if (fire > 0f && m_seman.AddOrGet("Burning".GetStableHashCode()) is SE_Burning burning) burning.AddFireDamage(fire);
        if (poison > 0f && m_seman.AddOrGet("Poison".GetStableHashCode()) is SE_Poison sePoison) sePoison.AddDamage(poison);
        if (frost > 0f && m_seman.AddOrGet("Frost".GetStableHashCode()) is SE_Frost seFrost) seFrost.AddDamage(frost);
        if (hit.m_statusEffectHash != 0) m_seman.AddStatusEffect(hit.m_statusEffectHash, true);
        if (hit.m_pushForce > 0f) ApplyPushback(hit.m_dir, hit.m_pushForce);
    }

    protected virtual bool BlockAttack(HitData hit, Character attacker) { return false; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyDamage(HitData hit, bool showDamageText, bool triggerEffects)
    {
        if (IsDead() || m_nview == null || !m_nview.IsValid()) return;
        float total = hit.GetTotalDamage();
        if (total <= 0f) return;
        SetHealth(GetHealth() - total);
        if (triggerEffects) CreateEffects(m_hitEffects, hit.m_point, Quaternion.identity, hit.m_variant);
        OnDamaged(hit);
    }

    protected virtual void OnDamaged(HitData hit) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void CheckDeath()
    {
        if (IsDead()) return;
        if (GetHealth() <= 0f) OnDeath();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected virtual void OnDeath() { Die(true); }

    /// <summary>The death itself, shared by every OnDeath declaration (none of them calls another).</summary>
    protected void Die(bool destroy)
    {
        m_dead = true;
        foreach (GameObject go in CreateEffects(m_deathEffects, transform.position, transform.rotation, -1))
        {
            Ragdoll ragdoll = go.GetComponent<Ragdoll>();
            if (ragdoll != null) OnRagdollCreated(ragdoll);
        }
        if (m_onDeath != null) m_onDeath();
        if (!destroy) return;
        if (ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject);
        else Destroy(gameObject);
    }

    /// <summary>Spawns an effect list's prefabs (of the variant, when both name one) at a spot.</summary>
    internal static List<GameObject> CreateEffects(EffectList effects, Vector3 pos, Quaternion rot, int variant)
    {
        var made = new List<GameObject>();
        if (effects == null || effects.m_effectPrefabs == null) return made;
        foreach (EffectList.EffectData effect in effects.m_effectPrefabs)
        {
            if (effect == null || !effect.m_enabled || effect.m_prefab == null) continue;
            if (effect.m_variant >= 0 && variant >= 0 && effect.m_variant != variant) continue;
            made.Add(Instantiate(effect.m_prefab, pos, rot));
        }
        return made;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected virtual void OnRagdollCreated(Ragdoll ragdoll)
    {
        ragdoll.Setup(this, GetComponent<CharacterDrop>());
    }
}
