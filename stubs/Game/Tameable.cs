// Stand-in for the game's own assembly: see README.md.
using System.Runtime.CompilerServices;
using UnityEngine;

public class Tameable : MonoBehaviour, Interactable
{
    public bool m_commandable = true;

    private Character m_character;
    private MonsterAI m_monsterAI;

    private void Awake()
    {
        m_character = GetComponent<Character>();
        m_monsterAI = GetComponent<MonsterAI>();
    }

    public string GetHoverText()
    {
        if (m_character == null || !m_character.IsTamed()) return "";
        return m_character.GetHoverName() + " ( $hud_tame )\n[<color=yellow><b>$KEY_Use</b></color>] $hud_pet";
    }

    public void Tame()
    {
        if (m_character == null || m_character.IsTamed()) return;
        m_character.SetTamed(true);
        if (m_monsterAI != null) m_monsterAI.SetAlerted(false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || m_character == null || !m_character.IsTamed() || !m_commandable || m_monsterAI == null) return false;
        bool follow = m_monsterAI.GetFollowTarget() != user.gameObject;
        m_monsterAI.SetFollowTarget(follow ? user.gameObject : null);
        if (follow) m_monsterAI.ResetPatrolPoint();
        else m_monsterAI.SetPatrolPoint();
        if (user is Player player) player.Message(MessageHud.MessageType.Center, m_character.GetHoverName() + (follow ? " $hud_tamefollow" : " $hud_tamestay"));
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return false; }
}
