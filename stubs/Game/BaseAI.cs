// Stand-in for the game's own assembly: see README.md.
using System.Runtime.CompilerServices;
using UnityEngine;

public class BaseAI : MonoBehaviour
{
    public float m_viewRange = 30f;
    public bool m_avoidFire;
    public bool m_avoidWater = true;
    public bool m_avoidLava = true;
    public bool m_avoidLavaFlee = true;
    public EffectList m_alertedEffects = new EffectList();
    public EffectList m_idleSound = new EffectList();

    protected ZNetView m_nview;
    protected Character m_character;
    protected bool m_alerted;
    protected bool m_patrol;
    protected Vector3 m_patrolPoint;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_character = GetComponent<Character>();
    }

    // A switched-off AI no longer steers its character.
    protected virtual void OnDisable() { StopMoving(); }

    protected virtual void Update()
    {
        if (m_nview == null || !m_nview.IsOwner() || m_character == null || m_character.IsDead()) return;
        UpdateAI(Time.deltaTime);
    }

    protected virtual void UpdateAI(float dt)
    {
        if (AvoidFire(dt, null, false)) return;
        if (m_patrol) MoveTo(dt, m_patrolPoint, 1f, false);
        else StopMoving();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool IsEnemy(Character a, Character b)
    {
        if (a == null || b == null || a == b) return false;
        Character.Faction fa = a.IsTamed() ? Character.Faction.Players : a.GetFaction();
        Character.Faction fb = b.IsTamed() ? Character.Faction.Players : b.GetFaction();
        if (fa == Character.Faction.PlayerSpawned) fa = Character.Faction.Players;
        if (fb == Character.Faction.PlayerSpawned) fb = Character.Faction.Players;
        if (fa == fb) return false;
        if (fa == Character.Faction.AnimalsVeg || fb == Character.Faction.AnimalsVeg)
            return fa == Character.Faction.Players || fb == Character.Faction.Players;
        return !(IsMonster(fa) && IsMonster(fb));
    }

    private static bool IsMonster(Character.Faction f)
    {
        return f != Character.Faction.Players && f != Character.Faction.AnimalsVeg;
    }

    public bool IsAlerted() { return m_alerted; }

    public void SetAlerted(bool alert)
    {
        if (alert && !m_alerted) Character.CreateEffects(m_alertedEffects, transform.position, Quaternion.identity, -1);
        m_alerted = alert;
    }

    public void SetPatrolPoint() { m_patrol = true; m_patrolPoint = transform.position; }

    public void ResetPatrolPoint() { m_patrol = false; }

    public virtual void OnDamaged(float damage, Character attacker) { SetAlerted(true); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected Character FindEnemy()
    {
        Character best = null;
        float bestDist = m_viewRange;
        foreach (Character c in Character.GetAllCharacters())
        {
            if (c == null || c == m_character || c.IsDead() || !IsEnemy(m_character, c)) continue;
            float dist = Vector3.Distance(transform.position, c.transform.position);
            if (dist > bestDist) continue;
            bestDist = dist;
            best = c;
        }
        return best;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected bool AvoidFire(float dt, Character moveToTarget, bool superAfraid)
    {
        if (!m_avoidFire) return false;
        EffectArea fire = EffectArea.IsPointInsideArea(transform.position, EffectArea.Type.Fire, 3f);
        if (fire == null) return false;
        return Flee(dt, fire.transform.position);
    }

    protected bool MoveTo(float dt, Vector3 point, float dist, bool run)
    {
        Vector3 to = point - transform.position;
        to.y = 0f;
        if (to.magnitude <= Mathf.Max(dist, 0.1f))
        {
            StopMoving();
            return true;
        }
        m_character.SetRun(run);
        m_character.SetMoveDir(to.normalized);
        m_character.SetLookDir(to);
        return false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void Follow(GameObject go, float dt)
    {
        float dist = Vector3.Distance(go.transform.position, transform.position);
        MoveTo(dt, go.transform.position, 3f, dist > 10f);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected bool Flee(float dt, Vector3 from)
    {
        Vector3 away = transform.position - from;
        away.y = 0f;
        if (away.sqrMagnitude < 0.0001f) away = -transform.forward;
        return !MoveTo(dt, transform.position + away.normalized * 10f, 0f, true);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StopMoving()
    {
        if (m_character == null) return;
        m_character.SetMoveDir(Vector3.zero);
        m_character.SetRun(false);
    }
}
