/*
 * Declares the shared enums and one serializable struct for modular actors: material kinds, a
 * transform offset tied to a blend shape name, bit-flag sets for body parts and for part slots,
 * and a grip side. Both flag enums leave bit 0 out of their named body entries, so a value of 0
 * means none is set.
 */
using System;
using UnityEngine;

namespace Beldato.PolyActors
{
    public enum MaterialType
    {
        Clothes, Skin, Hair
    }

    /// <summary>
    /// Serializable lets Unity store and edit this struct inside other assets' fields.
    /// </summary>
    [Serializable]
    public struct ItemShapeOffset
    {
        public string BlendShapeName;
        public Vector3 Position;
        public Vector3 Rotation;
        public Vector3 Scale;
    }

    [Flags]
    public enum Parts
    {
        /// <summary>
        /// Flags combine with |, e.g. Ears | Head = 2 + 1024 = 1026; the top bit used is 23, well
        /// inside an int.
        /// </summary>
        Ears = 1 << 1,
        Eyebrows = 1 << 2,
        Eyes = 1 << 3,
        ForeArm_L = 1 << 4,
        ForeArm_R = 1 << 5,
        Foot_L = 1 << 6,
        Foot_R = 1 << 7,
        Hand_L = 1 << 8,
        Hand_R = 1 << 9,
        Head = 1 << 10,
        Brows = 1 << 11,
        Nose = 1 << 12,
        Pelvis = 1 << 13,
        Shin_L = 1 << 14,
        Shin_R = 1 << 15,
        Teeth = 1 << 16,
        Thigh_L = 1 << 17,
        Thigh_R = 1 << 18,
        Torso_Chest = 1 << 19,
        Torso_Cleavage = 1 << 20,
        Torso_Midriff = 1 << 21,
        UpperArm_L = 1 << 22,
        UpperArm_R = 1 << 23
    }

    [Flags]
    public enum PartType
    {
        NONE = 1 << 0, // on the unused bit, so HasFlag(NONE) is not true for every part
        Head = 1 << 1,
        HeadCover = 1 << 2,
        Face = 1 << 3,
        Arm_Right = 1 << 4,
        Arm_Left = 1 << 5,
        Hand_Right = 1 << 6,
        Hand_Left = 1 << 7,
        Thigh_Right = 1 << 8,
        Thigh_Left = 1 << 9,
        Shin_Right = 1 << 10,
        Shin_Left = 1 << 11,
        Foot_Right = 1 << 12,
        Foot_Left = 1 << 13,
        Chest = 1 << 14,
        Belly = 1 << 15,
        Back = 1 << 16,
        Pelvis = 1 << 17,
        Underwear_Bottom = 1 << 18,
        Underwear_Top = 1 << 19,
        Over_Torso = 1 << 20,
        Belts = 1 << 21,
        Hair = 1 << 22
    }

    public enum Grip
    {
        /// <summary>
        /// None is 0, so it is the default value of any Grip field.
        /// </summary>
        None, Right, Left
    }
}
