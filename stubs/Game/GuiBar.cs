// Stand-in for the game's own assembly: see README.md.
using UnityEngine;

// A bar (health, stamina…); its width is that of its RectTransform, and only its colour is kept.
public class GuiBar : MonoBehaviour
{
    private Color m_color = Color.white;

    public void SetColor(Color color) { m_color = color; }
    public Color GetColor() { return m_color; }
}
