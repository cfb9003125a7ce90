// Stand-in for Unity's AudioSource, AudioRolloffMode and AudioSourceCurveType (settings and what is playing are kept; isPlaying lasts until Stop or the clip's length at its pitch passes in Time.time; nothing is heard).
using System;

namespace UnityEngine
{
    /// <summary>
    /// Linear (1) is left out here, though Unity defines it between Logarithmic and Custom.
    /// </summary>
    public enum AudioRolloffMode { Logarithmic = 0, Custom = 2 }

    /// <summary>
    /// Only CustomRolloff is defined; Unity also has SpatialBlend, ReverbZoneMix and Spread.
    /// </summary>
    public enum AudioSourceCurveType { CustomRolloff = 0 }

    public class AudioSource : Behaviour
    {
        private bool m_Playing;
        /// <summary>Time.time at which position 0 of the clip would have played.</summary>
        private float m_StartTime;
        private readonly AnimationCurve[] m_Curves = new AnimationCurve[4];

        public AudioClip clip { get; set; }
        public float volume { get { return m_Volume; } set { m_Volume = Mathf.Clamp01(value); } }
        private float m_Volume = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get { return m_SpatialBlend; } set { m_SpatialBlend = Mathf.Clamp01(value); } }
        private float m_SpatialBlend;
        public float panStereo { get { return m_Pan; } set { m_Pan = Mathf.Clamp(value, -1f, 1f); } }
        private float m_Pan;
        public float dopplerLevel { get; set; } = 1f;
        public float spread { get; set; }
        public AudioRolloffMode rolloffMode { get; set; } = AudioRolloffMode.Logarithmic;
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public bool bypassReverbZones { get; set; }

        /// <summary>
        /// A negative pitch counts as its magnitude, so time in the clip always runs forward here,
        /// whereas Unity plays the clip backwards.
        /// </summary>
        private float Rate => Math.Abs(pitch) < 1e-6f ? 0f : Math.Abs(pitch);

        /// <summary>Seconds into the clip the source has reached.</summary>
        private float Position
        {
            get
            {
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
                m_StartTime = Rate > 0f ? Time.time - v / Rate : Time.time;
            }
        }

        public void Play()
        {
            m_Playing = clip != null;
            m_StartTime = Time.time;
        }

        public void PlayDelayed(float delay) { Play(); m_StartTime = Time.time + delay; }

        public void Stop() { m_Playing = false; }

        public void SetCustomCurve(AudioSourceCurveType type, AnimationCurve curve) { m_Curves[(int)type] = curve; }
    }
}
