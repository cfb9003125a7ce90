/*
 * Picks a colour for one terrain face from its height band, slope, biome, normalised height and
 * shoreline distance, and TileVariance gives a repeatable per-tile value. LpFaceColor tests its
 * cases in a fixed order: shoreline, low steep banks, cliffs, then flat ground per biome. The
 * first match returns. Most branches go through Out for slope darkening and brightness jitter,
 * while the two shoreline branches build colour with ShoreMix and skip the darkening.
 */
using Unity.Mathematics;
using static Unity.Mathematics.math;
namespace FenleZo.Render
{
    public static class TerrainPalette
    {
        public const int B_GRASSLAND = 0, B_FOREST = 1, B_DESERT = 2, B_TUNDRA = 3, B_VOLCANIC = 4,
                         B_SWAMP = 5, B_RUINS = 6, B_WATER = 7, BIOME_COUNT = 8;

        const float GRASS_LOW_R  = 0.41f,  GRASS_LOW_G  = 0.53f,  GRASS_LOW_B  = 0.26f;
        const float GRASS_HI_R   = 0.46f,  GRASS_HI_G   = 0.58f,  GRASS_HI_B   = 0.30f;
        const float GRASS_DK_R   = 0.33f,  GRASS_DK_G   = 0.45f,  GRASS_DK_B   = 0.22f;
        const float SAND_R = 0.83f, SAND_G = 0.78f, SAND_B = 0.66f;
        const float ROCK_R = 0.64f, ROCK_G = 0.61f, ROCK_B = 0.54f;
        const float SNOW_R = 0.96f, SNOW_G = 0.95f, SNOW_B = 0.92f;
        const int   SAND_BAND = 2;

        const float SHORE_SAND_R = 0.80f, SHORE_SAND_G = 0.75f, SHORE_SAND_B = 0.62f;
        const float SHORE_ROCK_R = 0.66f, SHORE_ROCK_G = 0.60f, SHORE_ROCK_B = 0.47f;
        const float SHORE_CLIFF_R = 0.55f, SHORE_CLIFF_G = 0.51f, SHORE_CLIFF_B = 0.45f;
        const int   SHORE_ROCK_BAND = 7;
        const float SNOW_ROCK_R = 0.72f, SNOW_ROCK_G = 0.74f, SNOW_ROCK_B = 0.76f;
        const float TUNDRA_GROUND_R = 0.46f, TUNDRA_GROUND_G = 0.47f, TUNDRA_GROUND_B = 0.38f;
        const float SANDSTONE_CLIFF_R = 0.70f, SANDSTONE_CLIFF_G = 0.58f, SANDSTONE_CLIFF_B = 0.38f;
        const float VOLCANIC_ROCK_R = 0.30f, VOLCANIC_ROCK_G = 0.25f, VOLCANIC_ROCK_B = 0.24f;

        public static float TileVariance(int tx, int ty)
        {
            // Mixes both coordinates by multiply and xor-shift with int overflow wrapping, then
            // divides by 2^32, so a given tile always maps to the same value in the unit range.
            int h = tx * 1610612741 + ty * 805306457;
            h = (h ^ (int)((uint)h >> 13)) * unchecked((int)0x9E3779B9);
            uint u = (uint)(h ^ (int)((uint)h >> 16));
            return u / 4294967296f;
        }

        public static float3 LpFaceColor(float my, float slope, float jitter, int b, float heightNorm, float shoreHorizM, float3 tune)
        {
            float lum = (jitter - 0.5f) * 0.030f;
            // Slope darkening factor: flat ground gives 1.03, slope 0.5 gives 0.9, and from slope
            // 0.9 up it stays at 0.82.
            float ao = (1f - min(0.18f, slope * 0.20f)) * (1f + (1f - min(1f, slope * 2f)) * 0.03f);

            float band = my / RenderConst.HEIGHT_UNIT;

            // Low faces within tune.x of the shore go from sand to rock to cliff colour as slope
            // grows; slope 0.57 gives rock mix 0.77 and cliff weight 0.5.
            if (band < 5 && shoreHorizM <= tune.x && b != B_TUNDRA && b != B_VOLCANIC)
            {
                float rk = min(1f, slope * 1.35f);
                float cl = saturate((slope - 0.42f) / 0.30f);
                float l0 = (jitter - 0.5f) * 0.045f;
                float3 sc0 = ShoreMix(rk, l0);
                sc0 += (new float3(SHORE_CLIFF_R, SHORE_CLIFF_G, SHORE_CLIFF_B) - sc0) * cl;
                return saturate(sc0);
            }

            // Rock weight runs from 0 at slope 0.5 to 1 at 0.86. A grass tint of up to 0.28 grows
            // with band from 3 toward 10 but fades as rock or cliff take over, so band 6.5 at
            // slope 0.5 gets about 0.13.
            if (band < 10 && slope > 0.50f && b != B_TUNDRA && b != B_VOLCANIC && b != B_DESERT)
            {
                float cw = min(1f, (slope - 0.50f) / 0.36f);
                float cl = saturate((slope - 0.48f) / 0.30f);
                float w  = saturate((band - 3f) / 7f) * 0.28f * (1f - max(cw, cl));
                float l0 = (jitter - 0.5f) * 0.05f;
                float3 rk = ShoreMix(cw, l0);
                rk += (new float3(SHORE_CLIFF_R, SHORE_CLIFF_G, SHORE_CLIFF_B) - rk) * cl;
                rk += (new float3(GRASS_LOW_R, GRASS_LOW_G, GRASS_LOW_B) - rk) * w;
                return saturate(rk);
            }
            // Only tundra, volcanic and desert faces and faces at band 10 or above can still reach
            // this cliff test.
            if (slope > 0.86f)
            {
                if (b == B_DESERT) return Out(new float3(SANDSTONE_CLIFF_R, SANDSTONE_CLIFF_G, SANDSTONE_CLIFF_B), ao, lum);
                if (b == B_TUNDRA) return Out(new float3(SNOW_ROCK_R, SNOW_ROCK_G, SNOW_ROCK_B), ao, lum);
                return Out(new float3(ROCK_R, ROCK_G, ROCK_B), ao, lum);
            }

            if (b == B_DESERT)
                return Out(new float3(SAND_R, SAND_G, SAND_B), ao, lum);
            if (b == B_VOLCANIC)
                return Out(new float3(VOLCANIC_ROCK_R, VOLCANIC_ROCK_G, VOLCANIC_ROCK_B), ao, lum);

            if (b == B_TUNDRA)
            {
                float bot = tune.y;
                // Keeps the top at least 0.01 above the bottom so the division below never divides
                // by zero.
                float top = max(tune.z, tune.y + 0.01f);
                float3 ground = new float3(TUNDRA_GROUND_R, TUNDRA_GROUND_G, TUNDRA_GROUND_B);

                if (heightNorm <= bot) return Out(ground, ao, lum);
                float3 snow = new float3(SNOW_R, SNOW_G, SNOW_B);
                float3 rock = new float3(SNOW_ROCK_R, SNOW_ROCK_G, SNOW_ROCK_B);
                if (heightNorm >= top) return Out(snow, ao, lum);
                // The first half of f blends ground to snow rock and the second half blends snow
                // rock to snow; f 0.25 is halfway to rock, and f 0.75 is rock halfway to snow.
                float f = (heightNorm - bot) / (top - bot);
                float3 rocky = ground + (rock - ground) * saturate(f * 2f);
                return Out(rocky + (snow - rocky) * saturate(f * 2f - 1f), ao, lum);
            }

            float t = saturate(heightNorm / 0.60f);
            float3 low = new float3(GRASS_DK_R, GRASS_DK_G, GRASS_DK_B);
            float3 mid = new float3(GRASS_LOW_R, GRASS_LOW_G, GRASS_LOW_B);
            float3 hi  = new float3(GRASS_HI_R, GRASS_HI_G, GRASS_HI_B);
            float3 gc = low + (mid - low) * t;
            float wHi = t * 0.45f;
            return Out(gc + (hi - gc) * wHi, ao, lum);
        }
        static float3 ShoreMix(float rockMix, float jc)
        {
            float3 sand = new float3(SHORE_SAND_R, SHORE_SAND_G, SHORE_SAND_B);
            float3 rock = new float3(SHORE_ROCK_R, SHORE_ROCK_G, SHORE_ROCK_B);
            return sand + (rock - sand) * rockMix + jc;
        }
        static float3 Out(float3 c, float aoMul, float jl)
        {
            return saturate(c * aoMul + jl);
        }
    }
}
