using Unity.Burst;
using Unity.Collections;
using Unity.Jobs;
using Unity.Mathematics;
using UnityEngine;

namespace FenleZo.Render
{
    // TerrainChunkBuilder's three jobs. Grids: corner heights 131×131 (half-tile steps, one halo
    // sample each side), biomes 80×80 tiles (8-tile halo), vertices 129×129 chunk-local.
    static class TerrainGrid
    {
        public const int CORN = 131, VERT = 129, QUAD = 128, BIO = 80, HALO = 8, BIOMES = TerrainPalette.BIOME_COUNT;
        public const float SEA_LAYERS = 3f;         // WorldGen's sea level, in height layers
        public const int BLEND_R = 4;               // box radius of the biome blend, in tiles

        public static float H(NativeArray<float> cornH, int vx, int vy) => cornH[(vy + 1) * CORN + (vx + 1)];
    }

    // One-hot biome ids → per-tile weights of the eight WorldGen biomes, a separable box blur.
    [BurstCompile]
    public struct BiomeBlendJob : IJob
    {
        [ReadOnly] public NativeArray<byte> BiomeRaw;
        public NativeArray<float> Tmp;
        public NativeArray<float> W;

        public void Execute()
        {
            const int N = TerrainGrid.BIO, B = TerrainGrid.BIOMES, R = TerrainGrid.BLEND_R;
            // Horizontal pass: counts of each biome within ±R along the row.
            for (int y = 0; y < N; y++)
                for (int x = 0; x < N; x++)
                {
                    int o = (y * N + x) * B;
                    for (int b = 0; b < B; b++) Tmp[o + b] = 0f;
                    int n = 0;
                    for (int dx = -R; dx <= R; dx++)
                    {
                        int sx = x + dx;
                        if (sx < 0 || sx >= N) continue;
                        int id = BiomeRaw[y * N + sx];
                        // Biomes past the first eight are not drawn by the palette; they count as grassland.
                        if (id >= B) id = TerrainPalette.B_GRASSLAND;
                        Tmp[o + id] += 1f;
                        n++;
                    }
                    for (int b = 0; b < B; b++) Tmp[o + b] /= n;
                }
            // Vertical pass over the row averages.
            for (int y = 0; y < N; y++)
                for (int x = 0; x < N; x++)
                {
                    int o = (y * N + x) * B;
                    for (int b = 0; b < B; b++)
                    {
                        float s = 0f; int n = 0;
                        for (int dy = -R; dy <= R; dy++)
                        {
                            int sy = y + dy;
                            if (sy < 0 || sy >= N) continue;
                            s += Tmp[(sy * N + x) * B + b];
                            n++;
                        }
                        W[o + b] = s / n;
                    }
                }
        }
    }

    // Per corner: chunk-local position, normal from the halo heights, and the blended biome colour;
    // plus the water sheet vertex at the same corner.
    [BurstCompile]
    public struct TerrainVertexJob : IJobParallelFor
    {
        [ReadOnly] public NativeArray<float> CornH;
        [ReadOnly] public NativeArray<float> W;
        public int Ox, Oy;
        public float3 OriginW;
        public float3 WaterMask;    // x = shore alpha, y = open-water alpha, z = ramp length (m)
        public float2 WaterDeep;    // x = deep alpha, y = layers under the sea to reach it
        public float3 TerrainTune;  // x = sand max horizontal distance (m), y/z = snow start/full
        public float2 WetBand;      // x = wet band width (m), y = darkening at the waterline
        [WriteOnly] public NativeArray<TerrainVertex> Verts;
        [WriteOnly] public NativeArray<WaterVertex> WaterVerts;

        public void Execute(int i)
        {
            int vx = i % TerrainGrid.VERT, vy = i / TerrainGrid.VERT;
            float h = TerrainGrid.H(CornH, vx, vy);
            float hl = TerrainGrid.H(CornH, vx - 1, vy), hr = TerrainGrid.H(CornH, vx + 1, vy);
            float hd = TerrainGrid.H(CornH, vx, vy - 1), hu = TerrainGrid.H(CornH, vx, vy + 1);
            // Neighbours are 0.5 apart, so central differences span 1 unit.
            float gx = (hr - hl) * RenderConst.HEIGHT_UNIT, gz = (hu - hd) * RenderConst.HEIGHT_UNIT;
            float3 n = new float3(-gx, 1f, -gz);
            float nl = Mathf.Sqrt(n.x * n.x + n.y * n.y + n.z * n.z);
            n = n / nl;
            float slope = 1f - n.y;
            float my = h * RenderConst.HEIGHT_UNIT;
            float lx = vx * 0.5f, lz = vy * 0.5f;

            // Nearest biome cell (tile centres are on whole coordinates).
            int bx = Mathf.Clamp((int)Mathf.Floor(lx + 0.5f) + TerrainGrid.HALO, 0, TerrainGrid.BIO - 1);
            int by = Mathf.Clamp((int)Mathf.Floor(lz + 0.5f) + TerrainGrid.HALO, 0, TerrainGrid.BIO - 1);
            int wo = (by * TerrainGrid.BIO + bx) * TerrainGrid.BIOMES;
            float wWater = W[wo + TerrainPalette.B_WATER];
            // Horizontal distance to water, estimated from how much water the blend window holds.
            float shoreHoriz = h < TerrainGrid.SEA_LAYERS ? 0f : (1f - wWater) * (TerrainGrid.BLEND_R + 0.5f) * 2f;
            float heightNorm = math.saturate((h - TerrainGrid.SEA_LAYERS) / RenderConst.MAX_HEIGHT);
            int tx = Ox + (int)Mathf.Floor(lx + 0.5f), ty = Oy + (int)Mathf.Floor(lz + 0.5f);
            float jitter = TerrainPalette.TileVariance(tx, ty);

            float3 col = new float3(0f);
            float wsum = 0f;
            for (int b = 0; b < TerrainGrid.BIOMES; b++)
            {
                if (b == TerrainPalette.B_WATER) continue;
                float w = W[wo + b];
                if (w <= 0f) continue;
                col += TerrainPalette.LpFaceColor(my, slope, jitter, b, heightNorm, shoreHoriz, TerrainTune) * w;
                wsum += w;
            }
            if (wsum > 0f) col = col / wsum;
            else col = TerrainPalette.LpFaceColor(my, slope, jitter, TerrainPalette.B_GRASSLAND, heightNorm, 0f, TerrainTune);

            // Wet band: ground just above the waterline darkens towards WetBand.y.
            float above = (h - TerrainGrid.SEA_LAYERS) * RenderConst.HEIGHT_UNIT;
            float wet = WetBand.x > 0f ? 1f - math.saturate(above * 8f / WetBand.x) : 0f;
            if (h < TerrainGrid.SEA_LAYERS) wet = 1f;
            col = col * (1f - wet * (1f - WetBand.y));
            Verts[i] = new TerrainVertex { Pos = new float3(lx, my, lz), Nor = n, Col = new float4(col.x, col.y, col.z, wet) };

            // Water alpha: shore → open over the ramp, then → deep over the deep layers.
            float depthL = TerrainGrid.SEA_LAYERS - h;
            float depthM = depthL * RenderConst.HEIGHT_UNIT;
            float a = WaterMask.x + (WaterMask.y - WaterMask.x) * math.saturate(depthM / math.max(0.01f, WaterMask.z));
            if (WaterDeep.y > 0f) a += (WaterDeep.x - a) * math.saturate(depthL / WaterDeep.y);
            WaterVerts[i] = new WaterVertex
            {
                Pos = new float3(lx, WaterSurface.SURFACE_Y, lz),
                Nor = new float3(0f, 1f, 0f),
                Tan = new float4(1f, 0f, 0f, 1f),
                Col = new float4(1f, 1f, 1f, depthL > 0f ? a : 0f),
                Uv = new float2(OriginW.x + lx, OriginW.z + lz),
            };
        }
    }

    // Index lists: terrain quads except those deep under water, water quads where any corner is
    // under the sea. Counts = index counts; MinMaxY = lowest terrain height and the top of the
    // chunk (highest ground or the water surface), both in layers (y × 8).
    [BurstCompile]
    public struct TerrainIndexJob : IJob
    {
        [ReadOnly] public NativeArray<float> CornH;
        public NativeArray<int> Tris, WaterTris, Counts;
        public NativeArray<float> MinMaxY;
        public float UnderwaterSkip;

        public void Execute()
        {
            int nt = 0, nw = 0;
            float minH = float.MaxValue, maxH = float.MinValue;
            float deep = TerrainGrid.SEA_LAYERS - UnderwaterSkip;
            bool anyWater = false;
            for (int qy = 0; qy < TerrainGrid.QUAD; qy++)
                for (int qx = 0; qx < TerrainGrid.QUAD; qx++)
                {
                    float h0 = TerrainGrid.H(CornH, qx, qy), h1 = TerrainGrid.H(CornH, qx + 1, qy);
                    float h2 = TerrainGrid.H(CornH, qx, qy + 1), h3 = TerrainGrid.H(CornH, qx + 1, qy + 1);
                    float lo = math.min(math.min(h0, h1), math.min(h2, h3));
                    float hi = math.max(math.max(h0, h1), math.max(h2, h3));
                    int a = qy * TerrainGrid.VERT + qx, b = a + 1, c = a + TerrainGrid.VERT, d = c + 1;
                    if (hi >= deep)
                    {
                        // Clockwise seen from above (Unity's front face).
                        Tris[nt++] = a; Tris[nt++] = c; Tris[nt++] = b;
                        Tris[nt++] = b; Tris[nt++] = c; Tris[nt++] = d;
                        if (lo < minH) minH = lo;
                        if (hi > maxH) maxH = hi;
                    }
                    if (lo < TerrainGrid.SEA_LAYERS)
                    {
                        anyWater = true;
                        WaterTris[nw++] = a; WaterTris[nw++] = c; WaterTris[nw++] = b;
                        WaterTris[nw++] = b; WaterTris[nw++] = c; WaterTris[nw++] = d;
                    }
                }
            Counts[0] = nt; Counts[1] = nw;
            if (nt == 0) { minH = 0f; maxH = 0f; }
            float top = maxH;
            if (anyWater) top = math.max(top, WaterSurface.SURFACE_Y / RenderConst.HEIGHT_UNIT);
            MinMaxY[0] = minH;
            MinMaxY[1] = top;
        }
    }
}
