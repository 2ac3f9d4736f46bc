// Stand-in for the game's own assembly: see README.md.
using System.Runtime.CompilerServices;
using UnityEngine;

// The player's HUD; here the red damage flash (its screen keeps a colour and draws nothing) and
// whether the radial menu is open.
public class Hud : MonoBehaviour
{
    public static Hud instance;

    // Stands in for the full-screen damage image: only its colour is used.
    public Material m_damageScreen;
    public bool m_radialOpen;

    private void Awake()
    {
        instance = this;
        m_damageScreen = new Material(Shader.Find("UI/Default")) { name = "DamageScreen", color = new Color(1f, 0f, 0f, 0f) };
    }

    private void OnDestroy() { if (instance == this) instance = null; }

    public static bool InRadial() { return instance != null && instance.m_radialOpen; }

    // Flashes harder the less health the player has left.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DamageFlash()
    {
        Player player = Player.m_localPlayer;
        float left = player != null && player.GetMaxHealth() > 0f ? player.GetHealth() / player.GetMaxHealth() : 1f;
        Color c = m_damageScreen.color;
        c.a = 1f - Mathf.Clamp01(left);
        m_damageScreen.color = c;
    }

    private void Update()
    {
        Color c = m_damageScreen.color;
        if (c.a <= 0f) return;
        c.a = Mathf.MoveTowards(c.a, 0f, Time.deltaTime * 4f);
        m_damageScreen.color = c;
    }
}
