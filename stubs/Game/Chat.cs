// Stand-in for the game's own assembly: see README.md.

// The chat window (a Terminal too).
public class Chat : Terminal
{
    public static Chat instance;

    public bool m_focused;

    protected override void Awake()
    {
        instance = this;
        base.Awake();
    }

    private void OnDestroy() { if (instance == this) instance = null; }

    public bool HasFocus() { return m_focused; }
}
