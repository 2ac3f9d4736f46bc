// Stand-in for the game's own assembly: see README.md.
using UnityEngine;

// Destroys its object after m_timeout seconds.
public class TimedDestruction : MonoBehaviour
{
    public float m_timeout = 1f;

    private void Awake()
    {
        Invoke(nameof(DestroyNow), m_timeout);
    }

    public void DestroyNow()
    {
        ZNetView nview = GetComponent<ZNetView>();
        if (nview != null && nview.IsValid() && ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject);
        else Destroy(gameObject);
    }
}
