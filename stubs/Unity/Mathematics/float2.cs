// Stand-in for Unity's float2 (Unity.Mathematics: 2 floats).
using System;

namespace Unity.Mathematics
{
    public struct float2 : IEquatable<float2>
    {
        public float x;
        public float y;

        public float2(float x, float y) { this.x = x; this.y = y; }

        public bool Equals(float2 o) { return x == o.x && y == o.y; }
        public override bool Equals(object o) { return o is float2 v && Equals(v); }
        public override int GetHashCode() { return HashCode.Combine(x, y); }
        /// <summary>
        /// Unlike Unity, prints no f suffix after each component.
        /// </summary>
        public override string ToString() { return string.Format(System.Globalization.CultureInfo.InvariantCulture, "float2({0}, {1})", x, y); }
    }
}
