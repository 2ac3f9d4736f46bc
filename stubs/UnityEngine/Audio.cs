// Stand-in for the Unity engine (UnityEngine.dll and its modules): see README.md.
using UnityEngine.Audio;

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic, Linear, Custom }

    // Nothing is heard: a source keeps its settings and whether it is playing.
    public class AudioSource : Behaviour
    {
        bool _playing;
        float _started;
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool mute { get; set; }
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public float dopplerLevel { get; set; } = 1f;
        public int priority { get; set; } = 128;
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public AudioRolloffMode rolloffMode { get; set; }
        public AudioMixerGroup outputAudioMixerGroup { get; set; }
        public float time { get; set; }
        // A one-shot clip ends after its length (at the pitch); a looping one plays until stopped.
        public bool isPlaying =>
            _playing && (loop || clip == null || (Time.time - _started) * System.Math.Abs(pitch) < clip.length - time);

        public void Play() { _playing = true; _started = Time.time; }
        public void Stop() { _playing = false; }
        public void PlayOneShot(AudioClip clip, float volumeScale = 1f) { }
    }

    public class AudioClip : Object
    {
        public float length { get; private set; }
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, length = frequency > 0 ? (float)lengthSamples / frequency : 0f };
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object { }
}
