// Stand-in for the game's own assembly: see README.md.
using UnityEngine;

public class HitData
{
    public enum DamageModifier { Normal, Resistant, Weak, Immune, Ignore, VeryResistant, VeryWeak, SlightlyResistant, SlightlyWeak }

    public enum HitType { Undefined, EnemyHit, PlayerHit, Burning, Freezing, Poisoned, Smoke }

    [System.Serializable]
    public struct DamageModifiers
    {
        public DamageModifier m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;
    }

    [System.Serializable]
    public struct DamageTypes
    {
        public float m_damage, m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;

        public float GetTotalDamage()
        {
            return m_damage + m_blunt + m_slash + m_pierce + m_chop + m_pickaxe + m_fire + m_frost + m_lightning + m_poison + m_spirit;
        }

        public void Modify(float multiplier)
        {
            m_damage *= multiplier; m_blunt *= multiplier; m_slash *= multiplier; m_pierce *= multiplier;
            m_chop *= multiplier; m_pickaxe *= multiplier; m_fire *= multiplier; m_frost *= multiplier;
            m_lightning *= multiplier; m_poison *= multiplier; m_spirit *= multiplier;
        }

        public void ApplyArmor(float ac)
        {
            if (ac <= 0f) return;
            float total = m_blunt + m_slash + m_pierce + m_fire + m_frost + m_lightning + m_spirit;
            if (total <= 0f) return;
            float scale = ApplyArmor(total, ac) / total;
            m_blunt *= scale; m_slash *= scale; m_pierce *= scale; m_fire *= scale;
            m_frost *= scale; m_lightning *= scale; m_spirit *= scale;
        }

        public static float ApplyArmor(float dmg, float ac)
        {
            // Armour below half the hit is taken off it; more armour makes the hit fall off as dmg^2 / (4 * armour).
            float result = ac < dmg / 2f ? dmg - ac : dmg * dmg / (ac * 4f);
            return result < 0f ? 0f : result;
        }

        public void ApplyModifiers(DamageModifiers mods)
        {
            m_blunt = Apply(m_blunt, mods.m_blunt); m_slash = Apply(m_slash, mods.m_slash);
            m_pierce = Apply(m_pierce, mods.m_pierce); m_chop = Apply(m_chop, mods.m_chop);
            m_pickaxe = Apply(m_pickaxe, mods.m_pickaxe); m_fire = Apply(m_fire, mods.m_fire);
            m_frost = Apply(m_frost, mods.m_frost); m_lightning = Apply(m_lightning, mods.m_lightning);
            m_poison = Apply(m_poison, mods.m_poison); m_spirit = Apply(m_spirit, mods.m_spirit);
        }

        public static float Apply(float dmg, DamageModifier mod)
        {
            switch (mod)
            {
                case DamageModifier.Resistant: return dmg * 0.5f;
                case DamageModifier.VeryResistant: return dmg * 0.25f;
                case DamageModifier.SlightlyResistant: return dmg * 0.75f;
                case DamageModifier.Weak: return dmg * 1.5f;
                case DamageModifier.VeryWeak: return dmg * 2f;
                case DamageModifier.SlightlyWeak: return dmg * 1.25f;
                case DamageModifier.Immune:
                case DamageModifier.Ignore: return 0f;
                default: return dmg;
            }
        }
    }

    public DamageTypes m_damage;
    public bool m_dodgeable;
    public bool m_blockable;
    public short m_toolTier;
    public float m_pushForce;
    public float m_staggerMultiplier = 1f;
    public Vector3 m_point = Vector3.zero;
    public Vector3 m_dir = Vector3.zero;
    public int m_statusEffectHash;
    public ZDOID m_attacker = ZDOID.None;
    public int m_variant = -1;
    public HitType m_hitType;

    public HitData Clone() { return (HitData)MemberwiseClone(); }

    public float GetTotalDamage()
    {
        float total = m_damage.GetTotalDamage();
        return total > 0f ? total : 0f;
    }

    public void ApplyArmor(float ac) { m_damage.ApplyArmor(ac); }

    public void SetAttacker(Character attacker)
    {
        ZNetView nv = attacker != null ? attacker.GetComponent<ZNetView>() : null;
        m_attacker = nv != null && nv.IsValid() ? nv.GetZDO().m_uid : ZDOID.None;
    }

    public Character GetAttacker()
    {
        if (m_attacker.IsNone()) return null;
        if (ZNetScene.instance == null) return null;
        GameObject go = ZNetScene.instance.FindInstance(m_attacker);
        return go != null ? go.GetComponent<Character>() : null;
    }
}
