// Stand-in for Unity's SkinnedMeshRenderer (keeps mesh, bones, root bone and blend shape weights; BakeMesh applies the weights, not the bones).
using System.Collections.Generic;

namespace UnityEngine
{
    public class SkinnedMeshRenderer : Renderer
    {
        private Transform[] boneArray = new Transform[0];
        private readonly List<float> shapeWeights = new List<float>();
        private bool hasLocalBounds;
        private Bounds customBounds;

        public Mesh sharedMesh { get; set; }
        public Transform rootBone { get; set; }

        /// <summary>A copy of the bone slots; assign the array back to change them.</summary>
        public Transform[] bones
        {
            get { return (Transform[])boneArray.Clone(); }
            set { boneArray = value == null ? new Transform[0] : (Transform[])value.Clone(); }
        }

        /// <summary>Set explicitly, or the mesh's own bounds.</summary>
        public override Bounds localBounds
        {
            get { return hasLocalBounds ? customBounds : (sharedMesh != null ? sharedMesh.bounds : default(Bounds)); }
            set { customBounds = value; hasLocalBounds = true; }
        }

        protected override Transform BoundsTransform() { return rootBone != null ? rootBone : transform; }

        /// <summary>Weights are on Unity's 0..100 scale, one per blend shape index of the mesh.</summary>
        public void SetBlendShapeWeight(int index, float value)
        {
            if (index < 0) return;
            while (shapeWeights.Count <= index) shapeWeights.Add(0f);
            shapeWeights[index] = value;
        }

        public void BakeMesh(Mesh mesh) { BakeMesh(mesh, false); }

        /// <summary>Copies the shared mesh into the given one with the current blend shape weights applied (no bone posing).</summary>
        public void BakeMesh(Mesh mesh, bool useScale)
        {
            mesh.Clear();
            if (sharedMesh == null) return;
            sharedMesh.BakeInto(mesh, shapeWeights);
        }
    }
}
