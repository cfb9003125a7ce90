// Stand-in for Unity's Renderer (keeps its materials and settings; bounds come from the mesh and transform; nothing is drawn).
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Renderer : Component
    {
        private Material[] mats = new Material[0];

        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;
        public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;
        public MotionVectorGenerationMode motionVectorGenerationMode { get; set; } = MotionVectorGenerationMode.Object;
        public bool forceRenderingOff { get; set; }
        public uint renderingLayerMask { get; set; } = 1;

        /// <summary>A copy of the slots; changing it changes nothing until it is assigned back.</summary>
        public Material[] sharedMaterials
        {
            get { return (Material[])mats.Clone(); }
            set { mats = value == null ? new Material[0] : (Material[])value.Clone(); }
        }

        /// <summary>The first slot; setting it on an empty renderer makes one slot.</summary>
        public Material sharedMaterial
        {
            get { return mats.Length > 0 ? mats[0] : null; }
            set
            {
                if (mats.Length == 0) mats = new Material[1];
                mats[0] = value;
            }
        }

        public void GetSharedMaterials(List<Material> m) { m.Clear(); m.AddRange(mats); }
        public void SetSharedMaterials(List<Material> materials) { mats = materials.ToArray(); }

        private readonly MaterialPropertyBlock block = new MaterialPropertyBlock();

        /// <summary>The renderer keeps a copy; null clears it.</summary>
        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            if (properties == null) block.Clear(); else block.CopyFrom(properties);
        }

        public void GetPropertyBlock(MaterialPropertyBlock dest) { dest.CopyFrom(block); }

        /// <summary>The box in the renderer's own space; subclasses take it from their mesh.</summary>
        public virtual Bounds localBounds { get; set; }

        /// <summary>World-space box around localBounds moved by the bounds transform.</summary>
        public Bounds bounds
        {
            get
            {
                var lb = localBounds;
                var m = BoundsTransform().localToWorldMatrix;
                Vector3 c = lb.center, e = lb.extents;
                var first = m.MultiplyPoint3x4(c - e);
                var b = new Bounds(first, Vector3.zero);
                for (int i = 1; i < 8; i++)
                {
                    var corner = new Vector3((i & 1) != 0 ? e.x : -e.x, (i & 2) != 0 ? e.y : -e.y, (i & 4) != 0 ? e.z : -e.z);
                    b.Encapsulate(m.MultiplyPoint3x4(c + corner));
                }
                return b;
            }
        }

        protected virtual Transform BoundsTransform() { return transform; }
    }
}
