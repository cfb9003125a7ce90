// Stand-in for Unity's Animator (keeps parameters, layer weights and the state each layer was told to play; no clips run).
using System.Collections.Generic;
using System.Text;

namespace UnityEngine
{
    public enum AnimatorCullingMode { AlwaysAnimate = 0, CullUpdateTransforms = 1 }

    public struct AnimatorStateInfo
    {
        internal int hash;
        internal float time;

        public int fullPathHash { get { return hash; } }
        public float normalizedTime { get { return time; } }
    }

    public class AnimatorControllerParameter
    {
        public string name { get; set; }
        public int nameHash { get { return Animator.StringToHash(name); } }
    }

    public class Animator : Behaviour
    {
        private readonly Dictionary<int, float> floats = new Dictionary<int, float>();
        private readonly Dictionary<int, int> ints = new Dictionary<int, int>();
        private readonly Dictionary<int, bool> bools = new Dictionary<int, bool>();
        private readonly List<float> layerWeights = new List<float>();
        private readonly List<AnimatorStateInfo> layerStates = new List<AnimatorStateInfo>();

        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        public Avatar avatar { get; set; }
        public bool applyRootMotion { get; set; }
        public AnimatorCullingMode cullingMode { get; set; } = AnimatorCullingMode.AlwaysAnimate;
        public float speed { get; set; } = 1f;
        public bool isHuman { get { return avatar != null && avatar.isHuman; } }

        /// <summary>The controller's parameters; no controller asset ships, so there are none.</summary>
        public AnimatorControllerParameter[] parameters { get { return new AnimatorControllerParameter[0]; } }

        /// <summary>With no controller asset, the layers are those that have been used.</summary>
        public int layerCount { get { return layerWeights.Count; } }

        /// <summary>Unity's hash of a name (CRC-32 of its UTF-8 bytes).</summary>
        public static int StringToHash(string name)
        {
            uint crc = 0xFFFFFFFFu;
            foreach (byte b in Encoding.UTF8.GetBytes(name ?? ""))
            {
                crc ^= b;
                for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320u : crc >> 1;
            }
            return (int)~crc;
        }

        private void Layer(int layer)
        {
            while (layerWeights.Count <= layer)
            {
                // Layer 0 always weighs 1 in Unity; the others start at 0.
                layerWeights.Add(layerWeights.Count == 0 ? 1f : 0f);
                layerStates.Add(default(AnimatorStateInfo));
            }
        }

        public void SetFloat(int id, float value) { floats[id] = value; }

        public void SetInteger(string name, int value) { ints[StringToHash(name)] = value; }
        public void SetInteger(int id, int value) { ints[id] = value; }
        public int GetInteger(string name) { return GetInteger(StringToHash(name)); }
        public int GetInteger(int id) { return ints.TryGetValue(id, out var v) ? v : 0; }

        public void SetBool(string name, bool value) { bools[StringToHash(name)] = value; }

        /// <summary>A trigger stays set until reset (no transition consumes it here).</summary>
        public void SetTrigger(string name) { SetBool(name, true); }

        public void SetLayerWeight(int layerIndex, float weight)
        {
            if (layerIndex < 0) return;
            Layer(layerIndex);
            layerWeights[layerIndex] = weight;
        }

        public void Play(string stateName, int layer = -1, float normalizedTime = float.NegativeInfinity) { Play(StringToHash(stateName), layer, normalizedTime); }

        /// <summary>Layer -1 means layer 0 here; an unset time starts the state at 0.</summary>
        public void Play(int stateNameHash, int layer = -1, float normalizedTime = float.NegativeInfinity)
        {
            if (layer < 0) layer = 0;
            Layer(layer);
            float t = float.IsNegativeInfinity(normalizedTime) ? (layerStates[layer].hash == stateNameHash ? layerStates[layer].time : 0f) : normalizedTime;
            layerStates[layer] = new AnimatorStateInfo { hash = stateNameHash, time = t };
        }

        public void CrossFadeInFixedTime(int stateHashName, float fixedTransitionDuration, int layer = -1, float fixedTimeOffset = 0f) { Play(stateHashName, layer, 0f); }

        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex)
        {
            return layerIndex >= 0 && layerIndex < layerStates.Count ? layerStates[layerIndex] : default(AnimatorStateInfo);
        }

        public bool HasState(int layerIndex, int stateID) { return runtimeAnimatorController != null; }

        /// <summary>Parameters and states go back to their defaults, as after a rebind in Unity.</summary>
        public void Rebind()
        {
            floats.Clear();
            ints.Clear();
            bools.Clear();
            for (int i = 0; i < layerStates.Count; i++) layerStates[i] = default(AnimatorStateInfo);
        }

        public void Update(float deltaTime) { }

        /// <summary>Only a human avatar maps bones, and none ship, so this finds none.</summary>
        public Transform GetBoneTransform(HumanBodyBones humanBoneId) { return null; }
    }
}
