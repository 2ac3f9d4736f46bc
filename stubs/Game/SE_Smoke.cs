// Stand-in for the game's own assembly: see README.md.
public class SE_Smoke : StatusEffect
{
    public HitData.DamageTypes m_damage;
    public float m_damageInterval = 1f;

    public override void UpdateStatusEffect(float dt)
    {
        base.UpdateStatusEffect(dt);
        DamageTick(dt, m_damageInterval, m_damage, HitData.HitType.Smoke);
    }
}
