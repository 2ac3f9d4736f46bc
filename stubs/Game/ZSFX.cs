// Stand-in for the game's own assembly: see README.md.
using UnityEngine;

// Plays one of its clips with a random pitch and volume on the AudioSource beside it.
public class ZSFX : MonoBehaviour
{
    public AudioClip[] m_audioClips = new AudioClip[0];
    public float m_minPitch = 1f;
    public float m_maxPitch = 1f;
    public float m_minVol = 1f;
    public float m_maxVol = 1f;

    private AudioSource m_audioSource;

    private void Awake()
    {
        m_audioSource = GetComponent<AudioSource>();
        Play();
    }

    public void Play()
    {
        if (m_audioSource == null || m_audioClips.Length == 0) return;
        m_audioSource.clip = m_audioClips[Random.Range(0, m_audioClips.Length)];
        m_audioSource.pitch = Random.Range(m_minPitch, m_maxPitch);
        m_audioSource.volume = Random.Range(m_minVol, m_maxVol);
        m_audioSource.Play();
    }
}
