// Stand-in for the game's own assembly: see README.md.
using System.Runtime.CompilerServices;
using UnityEngine;

// The running game session of the local player.
public class Game : MonoBehaviour
{
    public static Game instance;

    public string m_playerName = "Player";
    private PlayerProfile m_playerProfile;

    private void Awake()
    {
        instance = this;
        m_playerProfile = new PlayerProfile(m_playerName);
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public PlayerProfile GetPlayerProfile() { return m_playerProfile; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Logout() { }
}
