// Stand-in for Unity's math (Unity.Mathematics: scalar and component-wise functions).
using System;

namespace Unity.Mathematics
{
    public static class math
    {
        public const float PI = (float)Math.PI;

        public static int max(int x, int y) { return x > y ? x : y; }
        public static float max(float x, float y) { return float.IsNaN(y) || x > y ? x : y; }
        public static double max(double x, double y) { return double.IsNaN(y) || x > y ? x : y; }
        public static float3 max(float3 x, float3 y) { return new float3(max(x.x, y.x), max(x.y, y.y), max(x.z, y.z)); }

        public static int min(int x, int y) { return x < y ? x : y; }
        public static float min(float x, float y) { return float.IsNaN(y) || x < y ? x : y; }
        public static double min(double x, double y) { return double.IsNaN(y) || x < y ? x : y; }
        public static float3 min(float3 x, float3 y) { return new float3(min(x.x, y.x), min(x.y, y.y), min(x.z, y.z)); }

        public static float sin(float x) { return (float)Math.Sin(x); }
        public static double sin(double x) { return Math.Sin(x); }
        public static float cos(float x) { return (float)Math.Cos(x); }
        public static double cos(double x) { return Math.Cos(x); }

        // math.round rounds halves to even, as Math.Round does.
        public static float round(float x) { return (float)Math.Round(x); }
        public static double round(double x) { return Math.Round(x); }
        public static float ceil(float x) { return (float)Math.Ceiling(x); }
        public static double ceil(double x) { return Math.Ceiling(x); }

        public static float saturate(float x) { return clamp(x, 0f, 1f); }
        public static double saturate(double x) { return clamp(x, 0.0, 1.0); }
        public static float3 saturate(float3 x) { return new float3(saturate(x.x), saturate(x.y), saturate(x.z)); }

        public static float clamp(float x, float a, float b) { return max(a, min(b, x)); }
        public static double clamp(double x, double a, double b) { return max(a, min(b, x)); }
    }
}
