// Stand-in for Unity's float2 (Unity.Mathematics: 2 floats, component-wise operators).
using System;

namespace Unity.Mathematics
{
    public struct float2 : IEquatable<float2>
    {
        public float x;
        public float y;

        public float2(float x, float y) { this.x = x; this.y = y; }
        public float2(float v) { x = v; y = v; }

        public static readonly float2 zero;

        public static float2 operator +(float2 a, float2 b) { return new float2(a.x + b.x, a.y + b.y); }
        public static float2 operator +(float2 a, float b) { return new float2(a.x + b, a.y + b); }
        public static float2 operator +(float a, float2 b) { return new float2(a + b.x, a + b.y); }
        public static float2 operator -(float2 a, float2 b) { return new float2(a.x - b.x, a.y - b.y); }
        public static float2 operator -(float2 a, float b) { return new float2(a.x - b, a.y - b); }
        public static float2 operator -(float a, float2 b) { return new float2(a - b.x, a - b.y); }
        public static float2 operator *(float2 a, float2 b) { return new float2(a.x * b.x, a.y * b.y); }
        public static float2 operator *(float2 a, float b) { return new float2(a.x * b, a.y * b); }
        public static float2 operator *(float a, float2 b) { return new float2(a * b.x, a * b.y); }
        public static float2 operator /(float2 a, float2 b) { return new float2(a.x / b.x, a.y / b.y); }
        public static float2 operator /(float2 a, float b) { return new float2(a.x / b, a.y / b); }
        public static float2 operator /(float a, float2 b) { return new float2(a / b.x, a / b.y); }
        public static float2 operator -(float2 a) { return new float2(-a.x, -a.y); }

        public bool Equals(float2 o) { return x == o.x && y == o.y; }
        public override bool Equals(object o) { return o is float2 v && Equals(v); }
        public override int GetHashCode() { return HashCode.Combine(x, y); }
        public override string ToString() { return string.Format(System.Globalization.CultureInfo.InvariantCulture, "float2({0}, {1})", x, y); }

        public static implicit operator UnityEngine.Vector2(float2 v) { return new UnityEngine.Vector2(v.x, v.y); }
        public static implicit operator float2(UnityEngine.Vector2 v) { return new float2(v.x, v.y); }
    }
}
