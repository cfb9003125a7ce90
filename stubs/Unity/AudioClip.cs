// Stand-in for Unity's AudioClip (Create/SetData/GetData keep the samples; length follows samples and frequency; nothing reaches a device).
using System;

namespace UnityEngine
{
    public sealed class AudioClip : Object
    {
        public delegate void PCMReaderCallback(float[] data);
        public delegate void PCMSetPositionCallback(int position);

        private float[] m_Data = new float[0];

        private AudioClip() { }

        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0f;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            return Create(name, lengthSamples, channels, frequency, stream, null, null);
        }

        /// <summary>A reader callback, when given, fills the whole clip once at creation.</summary>
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream, PCMReaderCallback pcmreadercallback, PCMSetPositionCallback pcmsetpositioncallback)
        {
            if (name == null) throw new NullReferenceException();
            if (lengthSamples <= 0) throw new ArgumentException("Length of created clip must be larger than 0");
            if (channels <= 0) throw new ArgumentException("Number of channels in created clip must be greater than 0");
            if (frequency <= 0) throw new ArgumentException("Frequency in created clip must be greater than 0");
            var clip = new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency };
            clip.m_Data = new float[lengthSamples * channels];
            pcmsetpositioncallback?.Invoke(0);
            // The stream flag is ignored, and a reader callback runs once over the whole buffer;
            // in Unity a streamed clip keeps calling its reader callback for more data while it
            // plays.
            pcmreadercallback?.Invoke(clip.m_Data);
            return clip;
        }

        /// <summary>Writes interleaved samples starting at sample frame offsetSamples (wrapping like Unity).</summary>
        public bool SetData(float[] data, int offsetSamples)
        {
            if (data == null) throw new ArgumentNullException(nameof(data));
            if (offsetSamples < 0 || offsetSamples >= samples) throw new ArgumentException("AudioClip.SetData failed; invalid offsetSamples");
            int start = offsetSamples * channels;
            for (int i = 0; i < data.Length; i++) m_Data[(start + i) % m_Data.Length] = data[i];
            return true;
        }

        /// <summary>Reads interleaved samples starting at sample frame offsetSamples (wrapping like Unity).</summary>
        public bool GetData(float[] data, int offsetSamples)
        {
            if (data == null) throw new ArgumentNullException(nameof(data));
            if (offsetSamples < 0 || offsetSamples >= samples) throw new ArgumentException("AudioClip.GetData failed; invalid offsetSamples");
            int start = offsetSamples * channels;
            for (int i = 0; i < data.Length; i++) data[i] = m_Data[(start + i) % m_Data.Length];
            return true;
        }
    }
}
