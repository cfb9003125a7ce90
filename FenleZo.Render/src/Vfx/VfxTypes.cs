/*
 * Names impact and muzzle effect kinds, and defines an 80-byte effect instance whose Mode field
 * holds MODE_BILLBOARD or MODE_WORLD.
 */
using UnityEngine;

namespace FenleZo.Render.Vfx
{
    public enum ImpactKind : int
    {
        Generic = 0,
        Arrow = 1,
        Magic = 2,
        Fire = 3,
        Slash = 4
    }

    public enum MuzzleKind : int
    {
        Generic = 0,
        Magic = 1,
        Fire = 2,
        Arrow = 3
    }

    public struct VfxInstance
    {
        public Vector3 Pos;
        public float Sx;
        public float Sy;
        public float Mode;
        public float Rot2D;
        public float Pad;
        public Vector4 Quat;
        public Vector4 Color;
        public Vector4 UvRect;
        /// <summary>
        /// 12 + four floats 16 + three Vector4 48 = 80 bytes.
        /// </summary>
        public const int STRIDE = 80;
        public const float MODE_BILLBOARD = 0f;
        public const float MODE_WORLD = 1f;
    }
}
