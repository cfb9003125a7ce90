// Stand-in for Unity's AudioSource, AudioRolloffMode and AudioSourceCurveType (settings and what is playing are kept; isPlaying lasts until Stop or the clip's length at its pitch passes in Time.time; nothing is heard).
using System;
using UnityEngine.Audio;

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic = 0, Linear = 1, Custom = 2 }

    public enum AudioSourceCurveType { CustomRolloff = 0, SpatialBlend = 1, ReverbZoneMix = 2, Spread = 3 }

    public class AudioSource : Behaviour
    {
        private bool m_Playing, m_Paused;
        /// <summary>Time.time at which position 0 of the clip would have played.</summary>
        private float m_StartTime;
        private float m_PausedPosition;
        private readonly AnimationCurve[] m_Curves = new AnimationCurve[4];

        public AudioClip clip { get; set; }
        public AudioMixerGroup outputAudioMixerGroup { get; set; }
        public float volume { get { return m_Volume; } set { m_Volume = Mathf.Clamp01(value); } }
        private float m_Volume = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool mute { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get { return m_SpatialBlend; } set { m_SpatialBlend = Mathf.Clamp01(value); } }
        private float m_SpatialBlend;
        public float panStereo { get { return m_Pan; } set { m_Pan = Mathf.Clamp(value, -1f, 1f); } }
        private float m_Pan;
        public float dopplerLevel { get; set; } = 1f;
        public float spread { get; set; }
        public int priority { get; set; } = 128;
        public float reverbZoneMix { get; set; } = 1f;
        public AudioRolloffMode rolloffMode { get; set; } = AudioRolloffMode.Logarithmic;
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public bool ignoreListenerPause { get; set; }
        public bool ignoreListenerVolume { get; set; }
        public bool bypassEffects { get; set; }
        public bool bypassReverbZones { get; set; }

        private float Rate => Math.Abs(pitch) < 1e-6f ? 0f : Math.Abs(pitch);

        /// <summary>Seconds into the clip the source has reached.</summary>
        private float Position
        {
            get
            {
                if (m_Paused) return m_PausedPosition;
                if (!m_Playing || clip == null) return 0f;
                float pos = (Time.time - m_StartTime) * Rate;
                float len = clip.length;
                if (loop && len > 0f) pos %= len;
                return pos;
            }
        }

        public bool isPlaying
        {
            get
            {
                if (!m_Playing || clip == null) return false;
                if (loop) return true;
                if (Rate <= 0f) return true;
                if ((Time.time - m_StartTime) * Rate < clip.length) return true;
                m_Playing = false;
                return false;
            }
        }

        public float time
        {
            get { return Position; }
            set
            {
                float v = clip != null ? Mathf.Clamp(value, 0f, clip.length) : 0f;
                if (m_Paused) m_PausedPosition = v;
                else m_StartTime = Rate > 0f ? Time.time - v / Rate : Time.time;
            }
        }

        public int timeSamples
        {
            get { return clip != null ? (int)(Position * clip.frequency) : 0; }
            set { if (clip != null) time = (float)value / clip.frequency; }
        }

        public void Play()
        {
            m_Playing = clip != null;
            m_Paused = false;
            m_StartTime = Time.time;
        }

        public void Play(ulong delay) { Play(); }
        public void PlayDelayed(float delay) { Play(); m_StartTime = Time.time + delay; }
        public void PlayScheduled(double time) { Play(); }

        /// <summary>A one-shot plays over whatever the source holds; it leaves isPlaying alone as Unity's does not track it.</summary>
        public void PlayOneShot(AudioClip clip) { }
        public void PlayOneShot(AudioClip clip, float volumeScale) { }

        public void Stop() { m_Playing = false; m_Paused = false; }

        public void Pause()
        {
            if (!m_Playing) return;
            m_PausedPosition = Position;
            m_Paused = true;
            m_Playing = false;
        }

        public void UnPause()
        {
            if (!m_Paused) return;
            m_Paused = false;
            m_Playing = true;
            m_StartTime = Rate > 0f ? Time.time - m_PausedPosition / Rate : Time.time;
        }

        public void SetCustomCurve(AudioSourceCurveType type, AnimationCurve curve) { m_Curves[(int)type] = curve; }
        public AnimationCurve GetCustomCurve(AudioSourceCurveType type) { return m_Curves[(int)type]; }

        public static void PlayClipAtPoint(AudioClip clip, Vector3 position) { }
        public static void PlayClipAtPoint(AudioClip clip, Vector3 position, float volume) { }
    }
}
