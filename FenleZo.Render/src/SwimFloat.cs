using FenleZo.World;
using UnityEngine;

namespace FenleZo.Render
{
    /// <summary>
    /// Body height of a character in water. Wading, the feet stay on the ground; once the ground is
    /// deeper than SINK under the surface the body floats with its feet SINK under it (bobbing a
    /// little), and diving lowers it by the Sim's DiveDepth, never below the ground. Sim caps the
    /// dive at sea depth - 0.62, so a full dive still keeps the feet off the bottom.
    /// </summary>
    public static class SwimFloat
    {
        /// <summary>Height of a standing character in world units (foam and splash sizes scale with it).</summary>
        public const float CharHeight = 1.7f;
        /// <summary>Feet depth under the surface while floating.</summary>
        public const float SINK = 0.55f;
        const float BOB_AMP = 0.035f;
        const float BOB_HZ = 0.55f;

        /// <summary>Floor the body rests on: the ground, or the float depth when that is higher.</summary>
        public static float FloorFor(float terrainY, bool inWater, float diveDepth)
        {
            if (!inWater) return terrainY;
            return Mathf.Max(terrainY, Constants.WATER_SURFACE - SINK - Mathf.Max(0f, diveDepth));
        }

        /// <summary>FloorFor plus a slow bob while actually floating.</summary>
        public static float Apply(float terrainY, bool inWater, float diveDepth, float time)
        {
            float y = FloorFor(terrainY, inWater, diveDepth);
            if (!inWater || y <= terrainY + 0.001f) return y;
            // The bob fades in over the first 0.1 above the ground, so touching bottom does not jitter.
            float k = Mathf.Clamp01((y - terrainY) / 0.1f);
            return y + Mathf.Sin(time * BOB_HZ * 2f * Mathf.PI) * BOB_AMP * k;
        }
    }
}
