// Stand-in for the game's own assembly: see README.md.
using UnityEngine;

public class SE_Stats : StatusEffect
{
    public float m_healthOverTime;

    public override void UpdateStatusEffect(float dt)
    {
        base.UpdateStatusEffect(dt);
        if (m_healthOverTime == 0f || m_ttl <= 0f || m_character == null || !m_character.IsOwner()) return;
        float hp = m_healthOverTime * dt / m_ttl;
        if (hp > 0f) m_character.Heal(hp, false);
        else m_character.SetHealth(m_character.GetHealth() + hp);
    }
}
