// Stand-in for the game's own assembly: see README.md.
using System.Runtime.CompilerServices;
using UnityEngine;

public class Tameable : MonoBehaviour, Interactable
{
    private Character m_character;

    private void Awake() { m_character = GetComponent<Character>(); }

    public string GetHoverText()
    {
        if (m_character == null || !m_character.IsTamed()) return "";
        return m_character.GetHoverName() + " ( $hud_tame )\n[<color=yellow><b>$KEY_Use</b></color>] $hud_pet";
    }

    // The game's own command for a tame that is not the plug-in's companion: none here.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid user, bool hold, bool alt) { return false; }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return false; }
}
