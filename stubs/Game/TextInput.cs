// Stand-in for the game's own assembly: see README.md.
using UnityEngine;

// The game's text box: asks for a line of text and hands it to a TextReceiver.
public class TextInput : MonoBehaviour
{
    public static TextInput instance;

    private int m_charLimit;
    private TextReceiver m_queuedSign;
    private bool m_visible;

    private void Awake() { instance = this; }

    private void OnDestroy() { if (instance == this) instance = null; }

    public static bool IsVisible() { return instance != null && instance.m_visible; }

    public void RequestText(TextReceiver sign, string topic, int charLimit)
    {
        m_queuedSign = sign;
        m_charLimit = charLimit;
        m_visible = true;
    }

    // What pressing enter does: the typed text goes to the receiver.
    public void OnEnter(string text)
    {
        if (!m_visible) return;
        m_visible = false;
        if (m_charLimit > 0 && text != null && text.Length > m_charLimit) text = text.Substring(0, m_charLimit);
        m_queuedSign?.SetText(text);
        m_queuedSign = null;
    }
}
