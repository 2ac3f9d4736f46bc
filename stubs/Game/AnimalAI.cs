// Stand-in for the game's own assembly: see README.md.
using UnityEngine;

public class AnimalAI : BaseAI
{
    private Character m_fleeFrom;

    protected override void UpdateAI(float dt)
    {
        if (AvoidFire(dt, null, false)) return;
        if (m_fleeFrom == null || m_fleeFrom.IsDead()) m_fleeFrom = m_alerted ? FindEnemy() : null;
        if (m_fleeFrom != null && Vector3.Distance(m_fleeFrom.transform.position, transform.position) < m_viewRange)
        {
            Flee(dt, m_fleeFrom.transform.position);
            return;
        }
        m_fleeFrom = null;
        SetAlerted(false);
        base.UpdateAI(dt);
    }

    public override void OnDamaged(float damage, Character attacker)
    {
        SetAlerted(true);
        if (attacker != null) m_fleeFrom = attacker;
    }
}
