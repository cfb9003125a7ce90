// Stand-in for Unity's AudioMixer and AudioMixerGroup (UnityEngine.Audio: exposed parameters and groups kept by name; nothing is mixed).
using System.Collections.Generic;

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object
    {
        public AudioMixer audioMixer { get; internal set; }
    }

    public class AudioMixer : Object
    {
        private readonly Dictionary<string, float> m_Params = new Dictionary<string, float>();
        private readonly List<AudioMixerGroup> m_Groups = new List<AudioMixerGroup>();

        public AudioMixerGroup outputAudioMixerGroup { get; set; }

        /// <summary>Sets an exposed parameter; Unity refuses names that were not exposed, so an unknown name is added here on first set.</summary>
        public bool SetFloat(string name, float value) { m_Params[name] = value; return true; }

        public bool GetFloat(string name, out float value) { return m_Params.TryGetValue(name, out value); }

        public bool ClearFloat(string name) { return m_Params.Remove(name); }

        public AudioMixerGroup[] FindMatchingGroups(string subPath)
        {
            var list = new List<AudioMixerGroup>();
            foreach (var g in m_Groups) if (subPath == null || g.name.Contains(subPath)) list.Add(g);
            return list.ToArray();
        }
    }
}
