// Stand-in for the game's own assembly: see README.md.
using UnityEngine;

// A bar (health, stamina…) showing a value from 0 to 1; its width is that of its RectTransform.
public class GuiBar : MonoBehaviour
{
    private float m_value = 1f;

    public void SetValue(float value) { m_value = Mathf.Clamp01(value); }
    public float GetValue() { return m_value; }
}
