// Stand-in for the game's own assembly: see README.md.
using UnityEngine;

// A bar (health, stamina…) showing a value from 0 to 1; its width is that of its RectTransform.
public class GuiBar : MonoBehaviour
{
    private float m_value = 1f;
    private Color m_color = Color.white;

    public void SetColor(Color color) { m_color = color; }
    public Color GetColor() { return m_color; }

    public void SetValue(float value) { m_value = Mathf.Clamp01(value); }
    public float GetValue() { return m_value; }
}
