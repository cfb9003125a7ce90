/*
 * Builds a fixed set of child AudioSources configured for unpositioned playback and hands them out
 * for one-shots. Take prefers a source that is not playing, searching round-robin from the last
 * pick. Otherwise it stops and reuses the source started earliest, and either way it resets
 * per-play settings first. The times passed to Take are the only record of age, and StopAll clears
 * them.
 */
using UnityEngine;

namespace FenleZo.Audio
{
    // A fixed pool of AudioSources reused for one-shot playback.
    public sealed class VoicePool
    {
        public const float SPREAD = 25f;
        static AnimationCurve _flatRolloff;

        readonly AudioSource[] _src;
        readonly float[] _startedAt;
        int _next;

        // One flat rolloff curve, shared by every source.
        public static AnimationCurve FlatRolloff
        {
            // Created on first use and then reused.
            get { return _flatRolloff ?? (_flatRolloff = AnimationCurve.Constant(0f, 1f, 1f)); }
        }

        public int Size { get { return _src.Length; } }

        public VoicePool(Transform parent, int size, string namePrefix)
        {
            _src = new AudioSource[size];
            _startedAt = new float[size];
            for (int i = 0; i < size; i++)
            {
                var go = new GameObject(namePrefix + i);
                go.transform.SetParent(parent, false);
                AudioSource s = go.AddComponent<AudioSource>();
                s.playOnAwake = false;
                s.loop = false;
                s.dopplerLevel = 0f;
                s.rolloffMode = AudioRolloffMode.Custom;
                s.SetCustomCurve(AudioSourceCurveType.CustomRolloff, FlatRolloff);
                s.minDistance = 0.01f;
                s.maxDistance = 500f;
                s.spread = SPREAD;
                // Flat: no positional attenuation or panning.
                s.spatialBlend = 0f;
                s.bypassReverbZones = true;
                _src[i] = s;
                // Negative infinity marks a source never taken, so it counts as oldest.
                _startedAt[i] = float.NegativeInfinity;
            }
        }

        // Round-robin over free sources, oldest preempted when all are busy.
        public AudioSource Take(float now)
        {
            int n = _src.Length;
            for (int k = 0; k < n; k++)
            {
                // Example: with size 4 and _next at 2, if sources 2 and 3 are busy and 0 is free,
                // Take returns source 0 and sets _next to 1.
                int i = (_next + k) % n;
                if (!_src[i].isPlaying)
                {
                    _next = (i + 1) % n;
                    _startedAt[i] = now;
                    return Reset(_src[i]);
                }
            }

            int oldest = 0;
            for (int i = 1; i < n; i++)
                if (_startedAt[i] < _startedAt[oldest]) oldest = i;

            _src[oldest].Stop();
            _startedAt[oldest] = now;
            _next = (oldest + 1) % n;
            return Reset(_src[oldest]);
        }

        static AudioSource Reset(AudioSource s)
        {
            s.pitch = 1f;
            s.panStereo = 0f;
            s.spatialBlend = 0f;
            // Callers may have changed these for the previous sound, so each take starts from
            // neutral values.
            s.loop = false;
            // A recycled source keeps its last clip; rewind it.
            if (s.clip != null) s.time = 0f;
            return s;
        }

        public void StopAll()
        {
            for (int i = 0; i < _src.Length; i++)
            {
                _src[i].Stop();
                _startedAt[i] = float.NegativeInfinity;
            }
        }
    }
}
