// Stand-in for the game's own assembly: see README.md.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

// Health bars over creatures near the local player: one HudData (a GUI object) per creature,
// placed each frame at the creature's top point as seen by the main camera, with the creature's
// name and a bar coloured by whether it is an enemy of the player.
public class EnemyHud : MonoBehaviour
{
    public static EnemyHud instance;

    public float m_maxShowDistance = 30f;
    public Vector2 m_barSize = new Vector2(100f, 8f);

    private Dictionary<Character, HudData> m_huds = new Dictionary<Character, HudData>();

    public class HudData
    {
        public GameObject m_gui;
        public GuiBar m_healthSlow;
        public UnityEngine.UI.Text m_name;
        public bool m_isMount;
    }

    private void Awake() { instance = this; }

    private void OnDestroy() { if (instance == this) instance = null; }

    private void LateUpdate()
    {
        Player player = Player.m_localPlayer;
        if (player != null)
        {
            foreach (Character c in Character.GetAllCharacters())
            {
                if (c == null || c == player || c.IsDead()) continue;
                if (Vector3.Distance(c.transform.position, player.transform.position) <= m_maxShowDistance)
                    ShowHud(c, false);
            }
        }
        UpdateHuds(player, Time.deltaTime);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ShowHud(Character c, bool isMount)
    {
        if (m_huds.ContainsKey(c)) return;
        var gui = new GameObject("EnemyHud " + c.name, typeof(RectTransform));
        gui.transform.SetParent(transform, false);
        var health = new GameObject("Health", typeof(RectTransform));
        health.transform.SetParent(gui.transform, false);
        ((RectTransform)health.transform).sizeDelta = m_barSize;
        var name = new GameObject("Name", typeof(RectTransform));
        name.transform.SetParent(gui.transform, false);
        name.transform.localPosition = new Vector3(0f, m_barSize.y + 10f, 0f);
        ((RectTransform)name.transform).sizeDelta = new Vector2(m_barSize.x * 1.5f, 16f);
        m_huds[c] = new HudData
        {
            m_gui = gui,
            m_healthSlow = health.AddComponent<GuiBar>(),
            m_name = name.AddComponent<UnityEngine.UI.Text>(),
            m_isMount = isMount
        };
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateHuds(Player player, float dt)
    {
        Camera cam = Utils.GetMainCamera();
        var gone = new List<Character>();
        foreach (KeyValuePair<Character, HudData> kv in m_huds)
        {
            Character c = kv.Key;
            HudData hud = kv.Value;
            if (c == null || c.IsDead() || hud.m_gui == null
                || (player != null && Vector3.Distance(c.transform.position, player.transform.position) > m_maxShowDistance))
            {
                gone.Add(c);
                continue;
            }
            Vector3 top = c.GetTopPoint();
            bool visible = true;
            if (cam != null)
            {
                Vector3 v = cam.WorldToViewportPoint(top);
                visible = v.z > 0f;
                hud.m_gui.transform.position = new Vector3(v.x * Screen.width, v.y * Screen.height, 0f);
            }
            else hud.m_gui.transform.position = top;
            if (hud.m_gui.activeSelf != visible) hud.m_gui.SetActive(visible);
            hud.m_healthSlow.SetColor(player != null && !BaseAI.IsEnemy(player, c) ? new Color(0.3f, 0.8f, 0.2f) : new Color(0.8f, 0.1f, 0.1f));
            hud.m_name.text = c.GetHoverName();
        }
        foreach (Character c in gone)
        {
            HudData hud = m_huds[c];
            if (hud.m_gui != null) Destroy(hud.m_gui);
            m_huds.Remove(c);
        }
    }
}
