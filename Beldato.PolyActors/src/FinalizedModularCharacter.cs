/*
 * Runtime component on a baked character. Every LateUpdate, after the Animator has posed the
 * skeleton, it pins socket transforms to stored local matrices. It also drives body blend shapes
 * on SMR from gender, weight and shape sliders. SaveSockets copies the socketLookup dictionary,
 * which Unity cannot serialize, into the serialized socketTransforms list and ends preview mode.
 * Start passes the grip indices and an arms layer weight derived from ArmsWeight to the Animator.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Beldato.PolyActors
{
    public class FinalizedModularCharacter : MonoBehaviour
    {
        [System.Serializable]
        public class SocketTransform
        {
            public Transform transform;
            public Matrix4x4 matrix;
        }
        public List<SocketTransform> socketTransforms = new List<SocketTransform>();
        public Dictionary<Transform, Matrix4x4> socketLookup = new Dictionary<Transform, Matrix4x4>();

        /// <summary>
        /// Private and not serialized, so a loaded instance starts in preview again until
        /// SaveSockets runs.
        /// </summary>
        private bool IsPreview = true;
        public SkinnedMeshRenderer SMR;
        public Animator FinalAnimator;
        public int RightGrip = -1;
        public int LeftGrip = -1;
        [HideInInspector]
        public float ArmsWeight;


        void Start()
        {
            if (FinalAnimator)
            {
                // Layer 1 gets half of ArmsWeight, so 0.6 gives 0.3; grips left unset pass -1.
                FinalAnimator.SetLayerWeight(1, ArmsWeight * 0.5f);
                FinalAnimator.SetInteger("RightGrip", RightGrip);
                FinalAnimator.SetInteger("LeftGrip", LeftGrip);
            }
        }
        public void SaveSockets()
        {
            // Appends to the list without clearing it, and skips entries whose transform is
            // missing or destroyed.
            foreach (var (socketTransform, matrix) in socketLookup)
            {
                if (socketTransform)
                {
                    socketTransforms.Add(new SocketTransform
                    {
                        matrix = matrix,
                        transform = socketTransform
                    });
                }
            }
            IsPreview = false;
        }

        public void ApplyBlendshapes(float gender, float weight, float shape)
        {
            // Maps gender from -1..1 to man01 in 0..1; gender 0 gives 0.5 for both man01 and
            // woman01.
            float man01 = Mathf.Clamp01((gender + 1f) * 0.5f);
            float woman01 = 1f - man01;

            float manBody01, womanBody01, curveWeight;

            // Both branches subtract the absolute weight, so curveWeight is shape minus |weight|.
            // Example: gender 1, shape 0.2 and weight 0.3 give man 0.5, woman 0 and curveWeight
            // -0.1.
            if (weight > 0) {
              manBody01 = Mathf.Clamp01((gender + 1f) * 0.5f - shape - weight);
              womanBody01 = Mathf.Clamp01((-gender + 1f) * 0.5f - shape - weight);
              curveWeight = shape - weight;
            }
            else {
              manBody01 = Mathf.Clamp01((gender + 1f) * 0.5f - shape + weight);
              womanBody01 = Mathf.Clamp01((-gender + 1f) * 0.5f - shape + weight);
              curveWeight = shape + weight;
            }

              SetBlendshapeAll("man", manBody01);
              SetBlendshapeAll("woman", womanBody01);

              ArmsWeight = weight;

            // Continuing the example gives slim 0.1, fat -0.5, fatMuscular 0.06 and slimMuscular
            // 0. Negative results end as weight 0 because SetBlendshapeAll clamps them.
            float slim = weight - shape, fat = -weight - shape;
            float fatMuscular = Mathf.Clamp01 (weight * shape);
            float slimMuscular = Mathf.Clamp01 (-weight * shape);
            SetBlendshapeAll("MAN SLIM", fat * man01);
            SetBlendshapeAll("WOMAN SLIM", fat * woman01);

            SetBlendshapeAll("MAN FAT", slim * man01);
            SetBlendshapeAll("WOMAN FAT", slim * woman01);

            SetBlendshapeAll("MAN STRONG", curveWeight * man01);
            SetBlendshapeAll("WOMAN STRONG", curveWeight * woman01);

            SetBlendshapeAll("MAN FAT STRONG", fatMuscular * man01);
            SetBlendshapeAll("WOMAN FAT STRONG", fatMuscular * woman01);

            SetBlendshapeAll("MAN SLIM STRONG", slimMuscular * man01);
            SetBlendshapeAll("WOMAN SLIM STRONG", slimMuscular * woman01);
        }

        void SetBlendshapeAll(string shapeName, float normalized01)
        {
            // Clamps to 0..1, then scales to Unity's 0..100 weight range; a shape the mesh lacks
            // is ignored.
            var value = Mathf.Clamp01(normalized01) * 100f;

            int idx = SMR.sharedMesh.GetBlendShapeIndex(shapeName);
            if (idx >= 0)
            {
                SMR.SetBlendShapeWeight(idx, value);
            }
        }
        void LateUpdate()
        {
            // In preview, the live socketLookup entries are reapplied; the serialized list is
            // applied in both modes.
            if (IsPreview)
            {
                foreach (var (socketTransform, matrix) in socketLookup)
                {
                    if (socketTransform)
                    {
                        socketTransform.SetLocalPositionAndRotation(matrix.GetPosition(), matrix.rotation);
                        socketTransform.localScale = matrix.lossyScale;
                    }
                }
            }
            foreach (var kvp in socketTransforms)
            {
                if (kvp.transform)
                {
                    // Because this runs in LateUpdate, it overrides whatever the Animator wrote to
                    // these sockets this frame.
                    kvp.transform.SetLocalPositionAndRotation(kvp.matrix.GetPosition(), kvp.matrix.rotation);
                    kvp.transform.localScale = kvp.matrix.lossyScale;
                }
            }

        }
    }
}
