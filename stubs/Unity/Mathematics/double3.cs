// Stand-in for Unity's double3 (Unity.Mathematics: 3 doubles, component-wise addition).
using System;

namespace Unity.Mathematics
{
    public struct double3 : IEquatable<double3>
    {
        public double x;
        public double y;
        public double z;

        public double3(double x, double y, double z) { this.x = x; this.y = y; this.z = z; }

        public static readonly double3 zero;

        public static double3 operator +(double3 a, double3 b) { return new double3(a.x + b.x, a.y + b.y, a.z + b.z); }

        public bool Equals(double3 o) { return x == o.x && y == o.y && z == o.z; }
        public override bool Equals(object o) { return o is double3 v && Equals(v); }
        public override int GetHashCode() { return HashCode.Combine(x, y, z); }
        /// <summary>
        /// Formats with the invariant culture; Unity's double3.ToString uses the current culture.
        /// </summary>
        public override string ToString() { return string.Format(System.Globalization.CultureInfo.InvariantCulture, "double3({0}, {1}, {2})", x, y, z); }
    }
}
