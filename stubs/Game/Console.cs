// Stand-in for the game's own assembly: see README.md.

// The game's command console.
public class Console : Terminal
{
    public static Console instance;

    public bool m_visible;

    protected override void Awake()
    {
        instance = this;
        base.Awake();
    }

    private void OnDestroy() { if (instance == this) instance = null; }

    public static bool IsVisible() { return instance != null && instance.m_visible; }

}
