// Stand-in for the game's own assembly: see README.md.
using System.Runtime.CompilerServices;
using UnityEngine;

[System.Serializable]
public class Attack
{
    public enum AttackType { Horizontal, Vertical, Area }

    public AttackType m_attackType;
    public GameObject m_attackProjectile;
    public GameObject m_spawnOnTrigger;
    public float m_attackRange = 1.5f;
    public float m_attackAngle = 90f;
    public float m_attackDuration = 1f;
    public float m_hitTime = 0.3f; // share of the duration after which a swing lands
    public float m_attackForce = 20f;
    public float m_damageMultiplier = 1f;

    private Humanoid m_character;
    private ItemDrop.ItemData m_weapon;

    public Attack Clone() { return (Attack)MemberwiseClone(); }

    public void Start(Humanoid character, ItemDrop.ItemData weapon)
    {
        m_character = character;
        m_weapon = weapon;
    }

    // A melee or area swing lands at its hit time: the wielder calls this then (Humanoid.Update).
    public void OnAttackTrigger()
    {
        if (m_character == null || m_character.IsDead()) return;
        if (m_attackType == AttackType.Area) DoAreaAttack();
        else if (m_attackType == AttackType.Horizontal || m_attackType == AttackType.Vertical) DoMeleeAttack();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void DoMeleeAttack() { HitAround(m_attackAngle * 0.5f); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void DoAreaAttack() { HitAround(180f); }

    private void HitAround(float halfAngle)
    {
        foreach (Character c in Character.GetAllCharacters().ToArray())
        {
            if (c == null || c == m_character || c.IsDead()) continue;
            if (!m_character.IsPlayer() && !BaseAI.IsEnemy(m_character, c)) continue;
            if (InSwing(c.transform.position, c.GetRadius(), halfAngle, out Vector3 dir)) c.Damage(MakeHit(c.GetCenterPoint(), dir));
        }
        // A swing also strikes the built pieces within its reach.
        foreach (WearNTear piece in Object.FindObjectsOfType<WearNTear>())
            if (InSwing(piece.transform.position, 0f, halfAngle, out Vector3 dir)) piece.Damage(MakeHit(piece.transform.position, dir));
    }

    // Whether a spot (a body of that radius) lies within the swing's reach and arc; dir: level, towards it.
    private bool InSwing(Vector3 pos, float radius, float halfAngle, out Vector3 dir)
    {
        Vector3 to = pos - m_character.transform.position;
        to.y = 0f;
        dir = to.normalized;
        if (to.magnitude > m_attackRange + radius + m_character.GetRadius()) return false;
        return to.sqrMagnitude <= 0.0001f || Vector3.Angle(m_character.GetLookDir(), to) <= halfAngle;
    }

    private HitData MakeHit(Vector3 point, Vector3 dir)
    {
        HitData hit = new HitData();
        hit.m_damage = m_weapon.m_shared.m_damages;
        hit.m_damage.Modify(m_damageMultiplier);
        hit.m_pushForce = m_attackForce;
        hit.m_point = point;
        hit.m_dir = dir;
        hit.m_blockable = true;
        hit.m_hitType = m_character.IsPlayer() ? HitData.HitType.PlayerHit : HitData.HitType.EnemyHit;
        hit.SetAttacker(m_character);
        return hit;
    }
}
