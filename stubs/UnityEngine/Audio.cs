// Stand-in for the Unity engine (UnityEngine.dll and its modules): see README.md.
using UnityEngine.Audio;

namespace UnityEngine
{
    public enum AudioRolloffMode { Linear = 1 }

    // Nothing is heard: a source keeps its settings.
    public class AudioSource : Behaviour
    {
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool mute { get; set; }
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public float dopplerLevel { get; set; } = 1f;
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public AudioRolloffMode rolloffMode { get; set; }
        public AudioMixerGroup outputAudioMixerGroup { get; set; }
        public float time { get; set; }
        internal bool m_playing;
        /// <summary>
        /// isPlaying stays true here past the clip's end; in Unity it turns false once a clip that
        /// does not loop finishes.
        /// </summary>
        public bool isPlaying => m_playing;
        public void Play() => m_playing = isActiveAndEnabled;
    }

    public class AudioClip : Object
    {
        public float length { get; private set; }
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, length = frequency > 0 ? (float)lengthSamples / frequency : 0f };
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object { }
}
