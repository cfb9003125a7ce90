// Stand-in for Unity's Random (shared pseudo-random source; Range's int form excludes max).
using System;

namespace UnityEngine
{
    public static class Random
    {
        private static System.Random s_rng = new System.Random();

        /// <summary>Uniform in [0, 1].</summary>
        public static float value { get { return (float)s_rng.NextDouble(); } }

        /// <summary>Float: uniform in [min, max].</summary>
        public static float Range(float minInclusive, float maxInclusive)
        {
            return minInclusive + (float)s_rng.NextDouble() * (maxInclusive - minInclusive);
        }

        /// <summary>Int: min inclusive, max exclusive (min when max &lt;= min).</summary>
        public static int Range(int minInclusive, int maxExclusive)
        {
            if (maxExclusive <= minInclusive) return minInclusive;
            return s_rng.Next(minInclusive, maxExclusive);
        }
    }
}
