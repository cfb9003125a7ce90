/*
 * Value types shared by the renderer. They cover instance records for grass, flowers, props and
 * trees, whose STRIDE constants match their byte sizes, and vertex layouts for terrain and water.
 * They also hold per-animal animation timers, interaction kinds, and collider and neighbour
 * shapes. None of them has methods, so any layout change must keep each STRIDE equal to the summed
 * field sizes.
 */
using Unity.Burst;
using Unity.Collections;
using Unity.Jobs;
using Unity.Mathematics;
using UnityEngine;
using Unity.Collections.LowLevel.Unsafe;
using FenleZo.Sim;
using FenleZo.World;
using FenleZo.Build;

namespace FenleZo.Render
{
    public struct GrassInstance
    {
        public Vector3 Pos;
        public float Yaw;
        public Vector3 Color;
        public float TiltA;
        public float TiltAmt;
        public float ScaleXZ;
        public float ScaleY;
        public float Hash;
        /// <summary>
        /// Pos and Yaw 16, Color and TiltA 16, then four floats 16: 48 bytes.
        /// </summary>
        public const int STRIDE = 48;
    }

    /// <summary>
    /// Backed by a byte with explicit values, so the stored numbers do not change if names are
    /// reordered or renamed.
    /// </summary>
    public enum FarmDecoKind : byte { Weed = 0, Wild = 1, Tree = 2, Prop = 3 }

    public struct FarmDeco
    {
        public FarmDecoKind Kind;
        public byte Variant;
        public float Ox, Oz;
        public float Yaw, Scale;
        public float Delay;
        public float Phase;
    }

    public struct FlowerInstance
    {
        public Vector3 Pos;
        public float   Yaw;
        public Vector3 HeadColor;
        public float   TiltX;
        public Vector3 StemColor;
        public float   TiltZ;
        public float   Scale;
        public float   Hash;
        public float   Pad0, Pad1;
        /// <summary>
        /// Pos, HeadColor and StemColor each pair a Vector3 with a float, giving 48 bytes. Scale,
        /// Hash, Pad0 and Pad1 add 16 more, for 64. The two pads exist only to reach that size.
        /// </summary>
        public const int STRIDE = 64;
    }

    public enum PropKind : int { Tree = 0, Corpse = 1, Rock = 2, Drop = 3 }

    public struct PropInstance
    {
        public Vector3 Pos;
        public float Emissive;
        public Vector4 Rot;
        public Vector3 Scale;
        public float SwayPhase;
        public Vector3 Color;
        public float Pad;
        /// <summary>
        /// 12 + 4 + Rot 16 + 12 + 4 + 12 + Pad 4 = 64 bytes.
        /// </summary>
        public const int STRIDE = 64;
    }

    public struct FallingTreeInstance
    {
        public Vector3 Pos;
        public float Scale;
        public Vector4 Rot;
        public Vector3 Color;
        public float Pad;
        /// <summary>
        /// Pos with Scale 16, Rot 16, Color with Pad 16: 48 bytes.
        /// </summary>
        public const int STRIDE = 48;
    }

    public struct TreeInstance
    {
        public Vector3 Pos;
        public float Yaw;
        public Vector3 Color;
        public float Scale;
        /// <summary>
        /// Two 16-byte halves: Pos with Yaw, and Color with Scale.
        /// </summary>
        public const int STRIDE = 32;
    }

    /// <summary>
    /// Declares no STRIDE; its layout is 12 + 12 + 16 = 40 bytes.
    /// </summary>
    public struct TerrainVertex
    {
        public float3 Pos;
        public float3 Nor;
        public float4 Col;
    }

    /// <summary>
    /// 12 + 12 + 16 + 16 + 8 = 64 bytes per vertex.
    /// </summary>
    public struct WaterVertex
    {
        public float3 Pos;
        public float3 Nor;
        public float4 Tan;
        public float4 Col;
        public float2 Uv;
    }

    public struct AnimalAnimState
    {
        public float LastAtkCd;
        public float LastHit;
        public float AmbientCd;
        public bool Ambient;
        public bool Init;
    }

    public enum InteractKind : int
    {
        None = 0,
        Grave = 1,
        Door = 2,
        CaveExit = 3,
        Hostile = 4,
        Rival = 5,
        Site = 6,
        Fish = 7,
        Water = 8,
        Survivor = 9,
        Pet = 10,
        Pen = 11,
        Storage = 12,
        Building = 13,
        BaseCore = 14
    }

    public struct PartCollider
    {
        public Vector3 Center;
        public Quaternion Rot;
        public Vector3 Size;
        public float Radius, Height;
        public int Axis;
        public PartColliderShape Shape;
    }
    public enum PartColliderShape : byte { Box, Capsule }

    public struct MergedBox
    {
        /// <summary>
        /// HalfExtents is half of each side, so the box spans Center ± HalfExtents on each axis.
        /// </summary>
        public Vector3 Center, HalfExtents;
    }

    public struct FallNeighbor
    {
        public float Wx, Wz, BaseY, Radius, Height;
    }
}
