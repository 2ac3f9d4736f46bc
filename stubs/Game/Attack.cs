// Stand-in for the game's own assembly: see README.md.
using System.Runtime.CompilerServices;
using UnityEngine;

[System.Serializable]
public class Attack
{
    public enum AttackType { Horizontal, Vertical, Projectile, None, Area, TriggerProjectile }

    public AttackType m_attackType;
    public GameObject m_attackProjectile;
    public GameObject m_spawnOnTrigger;
    public float m_attackRange = 1.5f;
    public float m_attackAngle = 90f;
    public float m_attackDuration = 1f;
    public float m_hitTime = 0.3f; // share of the duration after which a swing lands
    public float m_attackForce = 20f;
    public float m_damageMultiplier = 1f;
    public float m_projectileVel = 10f;

    private Humanoid m_character;
    private ItemDrop.ItemData m_weapon;
    private Character m_target;

    public Attack Clone() { return (Attack)MemberwiseClone(); }

    public bool Start(Humanoid character, ItemDrop.ItemData weapon, Character target)
    {
        m_character = character;
        m_weapon = weapon;
        m_target = target;
        switch (m_attackType)
        {
            case AttackType.Projectile:
            case AttackType.TriggerProjectile: FireProjectile(); break;
            case AttackType.None: return false;
        }
        return true;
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
        Vector3 origin = m_character.transform.position;
        foreach (Character c in Character.GetAllCharacters().ToArray())
        {
            if (c == null || c == m_character || c.IsDead()) continue;
            if (!m_character.IsPlayer() && !BaseAI.IsEnemy(m_character, c)) continue;
            Vector3 to = c.transform.position - origin;
            to.y = 0f;
            if (to.magnitude > m_attackRange + c.GetRadius() + m_character.GetRadius()) continue;
            if (to.sqrMagnitude > 0.0001f && Vector3.Angle(m_character.GetLookDir(), to) > halfAngle) continue;
            c.Damage(MakeHit(c.GetCenterPoint(), to.normalized));
        }
        // A swing also strikes the built pieces within its reach.
        foreach (WearNTear piece in Object.FindObjectsOfType<WearNTear>())
        {
            Vector3 to = piece.transform.position - origin;
            to.y = 0f;
            if (to.magnitude > m_attackRange + m_character.GetRadius()) continue;
            if (to.sqrMagnitude > 0.0001f && Vector3.Angle(m_character.GetLookDir(), to) > halfAngle) continue;
            piece.Damage(MakeHit(piece.transform.position, to.normalized));
        }
    }

    private void FireProjectile()
    {
        GameObject prefab = m_attackType == AttackType.TriggerProjectile && m_spawnOnTrigger != null ? m_spawnOnTrigger : m_attackProjectile;
        if (prefab == null) return;
        Vector3 from = m_character.GetCenterPoint() + m_character.GetLookDir() * (m_character.GetRadius() + 0.5f);
        Vector3 dir = m_target != null ? (m_target.GetCenterPoint() - from).normalized : m_character.GetLookDir();
        GameObject go = Object.Instantiate(prefab, from, Quaternion.LookRotation(dir));
        Projectile projectile = go.GetComponent<Projectile>();
        if (projectile != null) projectile.Setup(m_character, dir * m_projectileVel, MakeHit(from, dir), m_weapon, null);
        SpawnAbility spawnAbility = go.GetComponent<SpawnAbility>();
        if (spawnAbility != null) spawnAbility.Setup(m_character);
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
        hit.m_dodgeable = true;
        hit.m_hitType = m_character.IsPlayer() ? HitData.HitType.PlayerHit : HitData.HitType.EnemyHit;
        hit.SetAttacker(m_character);
        return hit;
    }
}
