/*
 * Describes an item that can be equipped to a named socket: its prefab, icon, grip and placement
 * offsets. When the asset is enabled, the per-blend-shape overrides in CustomOffsets are indexed
 * by BlendShapeName. The three getters return an override's position, rotation or scale when one
 * exists for the given name, and otherwise fall back to the item-wide defaults.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Beldato.PolyActors
{
    [CreateAssetMenu(fileName = "EquippableItem", menuName = "Beldato/PolyActors/Equippable Item")]
    public class EquippableItem : SavableObject
    {
        public Vector3 PositionOffset;
        public Vector3 RotationOffset;
        public Vector3 LocalScale = Vector3.one;
        public string TargetSocket;
        public GameObject Prefab;
        public Sprite Icon;
        public string ItemName;
        public Grip GripType;
        public int GripSize = -1;
        public List<ItemShapeOffset> CustomOffsets;

        /// <summary>
        /// Unity does not serialize this dictionary, so OnEnable rebuilds it from CustomOffsets
        /// each time the asset loads.
        /// </summary>
        private readonly Dictionary<string, ItemShapeOffset> offsetLookup = new Dictionary<string, ItemShapeOffset>();

        public Vector3 GetBlendShapePosition(string keyName)
        {
            if (offsetLookup.TryGetValue(keyName, out ItemShapeOffset offset))
            {
                return offset.Position;
            }
            else
            {
                return PositionOffset;
            }
        }
        public Vector3 GetBlendShapeRotation(string keyName)
        {
            if (offsetLookup.TryGetValue(keyName, out ItemShapeOffset offset))
            {
                return offset.Rotation;
            }
            else
            {
                return RotationOffset;
            }
        }
        public Vector3 GetBlendShapeScale(string keyName)
        {
            if (offsetLookup.TryGetValue(keyName, out ItemShapeOffset offset))
            {
                return offset.Scale;
            }
            else
            {
                return LocalScale;
            }
        }
        void Initialize()
        {
            offsetLookup.Clear();
            // Dictionary.Add throws on a repeated BlendShapeName, which stops the rebuild partway.
            foreach (var off in CustomOffsets)
            {
                offsetLookup.Add(off.BlendShapeName, off);
            }
        }
        void OnEnable()
        {
            Initialize();
        }
    }
}
