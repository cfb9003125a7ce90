/*
 * Fixed-layout instance records for ambient points, puffs and winged creatures. Each record's
 * STRIDE constant equals its size in bytes.
 */
using UnityEngine;

namespace FenleZo.Render.Ambient
{
    public struct PointInstance
    {
        public Vector3 Pos;
        public float Sx;
        public float Sy;
        public float Mode;
        /// <summary>
        /// Pads the first 24 bytes out to 32, so Rot begins on a 16-byte boundary.
        /// </summary>
        public Vector2 Pad;
        public Vector4 Rot;
        public Vector4 ColInner;
        public Vector4 ColOuter;
        /// <summary>
        /// Pos 12, then Sx, Sy and Mode 12, then Pad 8, then three Vector4 at 16 each: 80 bytes.
        /// </summary>
        public const int STRIDE = 80;
        public const float MODE_DOT = 0f;
        public const float MODE_STREAK = 1f;
    }

    public struct PuffInstance
    {
        public Vector3 Pos;
        public float RotY;
        public Vector3 Scale;
        public float Alpha;
        public Vector3 Color;
        public float Pad;
        public const int STRIDE = 48;
    }

    public struct WingInstance
    {
        public Vector3 Pos;
        public float Yaw;
        public Vector3 BodyScale;
        public float Flap;
        public Vector3 WingScale;
        public float Alpha;
        public Vector3 WingColor;
        public float Shade;
        public Vector3 BodyColor;
        public float Pattern;
        public const int STRIDE = 80;
    }
}
