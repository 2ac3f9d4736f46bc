// Stand-in for the game's own assembly: see README.md.
using System.Collections.Generic;
using UnityEngine;

// On-screen messages; nothing is drawn, the messages are kept (newest last).
public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }

    public struct Message
    {
        public string m_text;
    }

    public static MessageHud instance;

    public const int m_maxKept = 100;
    public readonly List<Message> m_messages = new List<Message>();

    private void Awake() { instance = this; }

    private void OnDestroy() { if (instance == this) instance = null; }

    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null, bool notifyBackground = false, bool localize = true)
    {
        if (localize && Localization.instance != null) text = Localization.instance.Localize(text);
        m_messages.Add(new Message { m_text = text });
        if (m_messages.Count > m_maxKept) m_messages.RemoveAt(0);
    }

    public string GetLastMessage() { return m_messages.Count > 0 ? m_messages[m_messages.Count - 1].m_text : null; }
}
