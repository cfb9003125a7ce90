// Stand-in for Unity's math (Unity.Mathematics: scalar and component-wise functions).
using System;

namespace Unity.Mathematics
{
    public static class math
    {
        public const float PI = (float)Math.PI;

        public static float max(float x, float y) { return float.IsNaN(y) || x > y ? x : y; }

        public static float min(float x, float y) { return float.IsNaN(y) || x < y ? x : y; }

        public static float sin(float x) { return (float)Math.Sin(x); }
        public static float cos(float x) { return (float)Math.Cos(x); }

        // math.round rounds halves to even, as Math.Round does.
        public static float round(float x) { return (float)Math.Round(x); }
        public static float ceil(float x) { return (float)Math.Ceiling(x); }

        public static float saturate(float x) { return clamp(x, 0f, 1f); }
        public static float3 saturate(float3 x) { return new float3(saturate(x.x), saturate(x.y), saturate(x.z)); }

        public static float clamp(float x, float a, float b) { return max(a, min(b, x)); }
    }
}
