// Stand-in for Unity's float3 (Unity.Mathematics: 3 floats, component-wise operators).
using System;

namespace Unity.Mathematics
{
    public struct float3 : IEquatable<float3>
    {
        public float x;
        public float y;
        public float z;

        public float3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public float3(float v) { x = v; y = v; z = v; }

        public static float3 operator +(float3 a, float3 b) { return new float3(a.x + b.x, a.y + b.y, a.z + b.z); }
        public static float3 operator +(float3 a, float b) { return new float3(a.x + b, a.y + b, a.z + b); }
        public static float3 operator -(float3 a, float3 b) { return new float3(a.x - b.x, a.y - b.y, a.z - b.z); }
        public static float3 operator *(float3 a, float b) { return new float3(a.x * b, a.y * b, a.z * b); }
        public static float3 operator /(float3 a, float b) { return new float3(a.x / b, a.y / b, a.z / b); }

        public bool Equals(float3 o) { return x == o.x && y == o.y && z == o.z; }
        public override bool Equals(object o) { return o is float3 v && Equals(v); }
        public override int GetHashCode() { return HashCode.Combine(x, y, z); }
        /// <summary>
        /// Unlike Unity's float3, which prints an f after each component, this writes plain numbers
        /// in the invariant culture.
        /// </summary>
        public override string ToString() { return string.Format(System.Globalization.CultureInfo.InvariantCulture, "float3({0}, {1}, {2})", x, y, z); }
    }
}
