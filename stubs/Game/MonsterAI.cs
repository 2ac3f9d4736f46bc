// Stand-in for the game's own assembly: see README.md.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class MonsterAI : BaseAI
{
    public float m_maxChaseDistance;
    public float m_attackRange = 2f;
    /// <summary>
    /// Not read anywhere in this stub, whereas the game's monster AI walks to and eats these items
    /// when hungry.
    /// </summary>
    public List<ItemDrop> m_consumeItems = new List<ItemDrop>();

    private Character m_targetCreature;
    private StaticTarget m_targetStatic;
    private GameObject m_follow;
    private float m_timeSinceSensedTargetCreature;
    private Vector3 m_lastKnownTargetPos = Vector3.zero;
    private bool m_beenAtLastPos = true;
    private float m_updateTargetTimer;

    public bool IsEventCreature() { return m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetBool("EventCreature", false); }

    public GameObject GetFollowTarget() { return m_follow; }

    public void SetFollowTarget(GameObject go) { m_follow = go; }

    protected override void UpdateAI(float dt)
    {
        if (AvoidFire(dt, m_targetCreature, false)) return;
        UpdateTarget(dt);
        if (m_targetCreature != null)
        {
            Vector3 to = m_targetCreature.transform.position - transform.position;
            float reach = m_attackRange + m_targetCreature.GetRadius();
            if (to.magnitude > reach)
            {
                MoveTo(dt, m_targetCreature.transform.position, reach * 0.8f, true);
                return;
            }
            StopMoving();
            m_character.SetLookDir(to);
            Humanoid humanoid = m_character as Humanoid;
            if (humanoid != null) humanoid.StartAttack(m_targetCreature);
            return;
        }
        if (m_alerted && !m_beenAtLastPos)
        {
            if (MoveTo(dt, m_lastKnownTargetPos, 1f, true)) m_beenAtLastPos = true;
            return;
        }
        if (m_follow != null) { Follow(m_follow, dt); return; }
        base.UpdateAI(dt);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateTarget(float dt)
    {
        m_timeSinceSensedTargetCreature += dt;
        if (m_targetCreature != null && (m_targetCreature.IsDead() || !IsEnemy(m_character, m_targetCreature)))
            m_targetCreature = null;
        m_updateTargetTimer -= dt;
        if (m_targetCreature == null || m_updateTargetTimer <= 0f)
        {
            m_updateTargetTimer = 2f;
            Character found = FindEnemy();
            if (found != null && found != m_targetCreature) { m_targetCreature = found; SetAlerted(true); m_timeSinceSensedTargetCreature = 0f; }
        }
        if (m_targetCreature == null) return;
        float dist = Vector3.Distance(m_targetCreature.transform.position, transform.position);
        if (dist <= m_viewRange)
        {
            m_timeSinceSensedTargetCreature = 0f;
            m_lastKnownTargetPos = m_targetCreature.transform.position;
            m_beenAtLastPos = false;
        }
        bool tooFar = m_maxChaseDistance > 0f && dist > m_maxChaseDistance;
        if (tooFar || m_timeSinceSensedTargetCreature > 30f) m_targetCreature = null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnDamaged(float damage, Character attacker)
    {
        SetAlerted(true);
        if (attacker == null || m_targetCreature != null || !IsEnemy(m_character, attacker)) return;
        m_targetCreature = attacker;
        m_lastKnownTargetPos = attacker.transform.position;
        m_beenAtLastPos = false;
        m_timeSinceSensedTargetCreature = 0f;
    }
}
