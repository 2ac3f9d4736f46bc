// Stand-in for the game's own assembly: see README.md.
using UnityEngine;

// Day and night: the time of day follows the world clock, or a set fraction (0 midnight, 0.5 noon).
public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;

    public long m_dayLengthSec = 1200L;
    public float m_timeOfDayOverride = -1f;

    private void Awake() { instance = this; }

    private void OnDestroy() { if (instance == this) instance = null; }

    public float GetDayFraction()
    {
        if (m_timeOfDayOverride >= 0f) return m_timeOfDayOverride % 1f;
        double time = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : 0.0;
        return (float)(time % m_dayLengthSec / m_dayLengthSec);
    }

    public int GetDay(double time) { return (int)(time / m_dayLengthSec); }

    public bool IsDay()
    {
        float f = GetDayFraction();
        return f >= 0.25f && f <= 0.75f;
    }

    public static bool IsDaylight() { return instance != null && instance.IsDay(); }
}
