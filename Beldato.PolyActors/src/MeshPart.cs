/*
 * Pairs skinned renderers, each tagged with a part type and layer, with a material type, and
 * sorting MeshPart lists by that type groups them by material.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Beldato.PolyActors
{
    public class MeshPart : MonoBehaviour, IComparable<MeshPart>
    {
        public List<ModelPart> Parts;
        public bool BakeMesh;

        public MaterialType Type;
        public ModularCharacter.PartReference PartReference;

        public int CompareTo(MeshPart other)
        {
            return Type.CompareTo(other.Type);
        }
    }

    [Serializable]
    public class ModelPart
    {
        public PartType Type;
        public int Layer;
        public SkinnedMeshRenderer MeshRenderer;
    }
}
