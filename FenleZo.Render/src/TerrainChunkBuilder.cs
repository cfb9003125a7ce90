using System;
using System.Diagnostics;
using Unity.Burst;
using Unity.Collections;
using Unity.Jobs;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Rendering;
using FenleZo.Core;
using FenleZo.World;

namespace FenleZo.Render
{
    // One chunk's CPU work, time-sliced: height → biome rows (main thread) → then the Burst jobs
    // (blend + vertices, index builder) scheduled in one call and polled. Owns all scratch arrays for its lifetime, freed on Dispose.
    public sealed class TerrainChunkBuilder : IDisposable
    {
        public enum Phase { Idle, SampleHeight, SampleBiome, Scheduled, Ready }

        public Phase State { get; private set; } = Phase.Idle;
        public int Cx { get; private set; }
        public int Cy { get; private set; }

        // SetVertexBufferData/SetIndexBufferData flags — skip bounds recompute, mesh-user notification and index validation.
        const MeshUpdateFlags FLAGS = MeshUpdateFlags.DontRecalculateBounds | MeshUpdateFlags.DontNotifyMeshUsers | MeshUpdateFlags.DontValidateIndices;
        static readonly VertexAttributeDescriptor[] TERRAIN_LAYOUT =
        {
            new VertexAttributeDescriptor(VertexAttribute.Position, VertexAttributeFormat.Float32, 3),
            new VertexAttributeDescriptor(VertexAttribute.Normal,   VertexAttributeFormat.Float32, 3),
            new VertexAttributeDescriptor(VertexAttribute.Color,    VertexAttributeFormat.Float32, 4),
        };
        static readonly VertexAttributeDescriptor[] WATER_LAYOUT =
        {
            new VertexAttributeDescriptor(VertexAttribute.Position, VertexAttributeFormat.Float32, 3),
            new VertexAttributeDescriptor(VertexAttribute.Normal,   VertexAttributeFormat.Float32, 3),
            new VertexAttributeDescriptor(VertexAttribute.Tangent,  VertexAttributeFormat.Float32, 4),
            new VertexAttributeDescriptor(VertexAttribute.Color,    VertexAttributeFormat.Float32, 4),
            new VertexAttributeDescriptor(VertexAttribute.TexCoord0,VertexAttributeFormat.Float32, 2),
        };

        NativeArray<float> _cornH;      // 131×131 corner heights, vertex-res index
        NativeArray<byte> _biomeRaw;    // 80×80 raw biome ids (64 chunk + 8 halo each side)
        NativeArray<float> _blendW;     // blend output
        NativeArray<float> _blendTmp;
        NativeArray<TerrainVertex> _verts;
        NativeArray<WaterVertex> _wverts;
        NativeArray<int> _tris, _wtris;
        NativeArray<int> _counts;       // [0]=terrain tri count, [1]=water
        NativeArray<float> _minMaxY;    // [0]=terrain min h, [1]=water surface Y (scaled by 0.125 on read)

        JobHandle _handle;
        bool _jobsRunning;
        /// <summary>
        /// Counts Step calls while Scheduled; at 2 the jobs are completed even if unfinished, so a
        /// chunk never waits more than two frames.
        /// </summary>
        int _schedSteps;                // Step calls since scheduling — completion is forced on the 2nd
        int _seed;
        int _ox, _oy;                   // chunk origin tile
        int _row;
        float3 _originW;

        public TerrainChunkBuilder()
        {
            // Corner grid is 131 per side: 129 half-tile samples over 64 tiles (0, 0.5 .. 64) plus
            // one halo sample on each side.
            _cornH = new NativeArray<float>(TerrainGrid.CORN * TerrainGrid.CORN, Allocator.Persistent, NativeArrayOptions.UninitializedMemory);
            _biomeRaw = new NativeArray<byte>(TerrainGrid.BIO * TerrainGrid.BIO, Allocator.Persistent, NativeArrayOptions.UninitializedMemory);
            // Eight floats per biome cell, matching the 80×80 biome grid; the blend job reads its
            // input from _biomeRaw.
            _blendW = new NativeArray<float>(TerrainGrid.BIO * TerrainGrid.BIO * TerrainGrid.BIOMES, Allocator.Persistent, NativeArrayOptions.UninitializedMemory);
            _blendTmp = new NativeArray<float>(TerrainGrid.BIO * TerrainGrid.BIO * TerrainGrid.BIOMES, Allocator.Persistent, NativeArrayOptions.UninitializedMemory);
            _verts = new NativeArray<TerrainVertex>(TerrainGrid.VERT * TerrainGrid.VERT, Allocator.Persistent, NativeArrayOptions.UninitializedMemory);
            _wverts = new NativeArray<WaterVertex>(TerrainGrid.VERT * TerrainGrid.VERT, Allocator.Persistent, NativeArrayOptions.UninitializedMemory);
            // 128×128 quads at two triangles (6 indices) each is the upper bound; the index job
            // writes the real count into _counts.
            _tris = new NativeArray<int>(TerrainGrid.QUAD * TerrainGrid.QUAD * 6, Allocator.Persistent, NativeArrayOptions.UninitializedMemory);
            _wtris = new NativeArray<int>(TerrainGrid.QUAD * TerrainGrid.QUAD * 6, Allocator.Persistent, NativeArrayOptions.UninitializedMemory);
            _counts = new NativeArray<int>(2, Allocator.Persistent, NativeArrayOptions.ClearMemory);
            _minMaxY = new NativeArray<float>(2, Allocator.Persistent, NativeArrayOptions.ClearMemory);
        }

        public void Begin(int seed, int cx, int cy)
        {
            _seed = seed; Cx = cx; Cy = cy;
            Int2 o = Coords.ChunkOriginTile(cx, cy);
            _ox = o.X; _oy = o.Y;
            Vector3 v = RenderConst.TileToWorld(_ox, _oy, 0f);
            _originW = new float3(v.x, v.y, v.z);
            // Height sampling starts at row -1 so the halo row below the chunk is filled at _cornH
            // row 0.
            _row = -1;
            State = Phase.SampleHeight;
        }

        // Advance until the sw budget is exhausted; returns true when Ready (caller can Apply) — the caller treats each Step as its
        // whole per-frame CPU budget, so a single chunk's Step may stop at a row boundary; the next frame's Step resumes.
        public bool Step(Stopwatch sw, double budgetMs)
        {
            switch (State)
            {
                case Phase.SampleHeight: StepSampleHeight(sw, budgetMs); break;
                case Phase.SampleBiome:  StepSampleBiome(sw, budgetMs);  break;
                case Phase.Scheduled:
                    _schedSteps++;
                    // The first Scheduled Step only polls; the second calls Complete, which blocks
                    // the main thread until both jobs finish.
                    if (_handle.IsCompleted || _schedSteps >= 2)
                    {
                        _handle.Complete();
                        _jobsRunning = false;
                        State = Phase.Ready;
                    }
                    break;
            }
            return State == Phase.Ready;
        }

        // WorldGen.RenderHeightAt per vertex-res corner, batched by row: half-tile steps from origin-0.5 .. origin+64.5 so both halo columns/rows exist.
        void StepSampleHeight(Stopwatch sw, double budgetMs)
        {
            double startMs = sw.Elapsed.TotalMilliseconds;
            // Rows -1..129 inclusive give all 131 rows; the budget is checked only after a whole
            // row, so one Step may overrun by up to one row.
            while (_row <= 129)
            {
                int rowi = _row; // -1..129 → vy = oy + rowi*0.5
                double vy = _oy + rowi * 0.5;
                // Row -1 maps to offset 0, so index = (row+1)*131 + (i+1); for example row 0, i =
                // 0 gives 132.
                int dst = (rowi + 1) * TerrainGrid.CORN;
                for (int i = -1; i <= 129; i++)
                    _cornH[dst + (i + 1)] = (float)WorldGen.RenderHeightAt(_seed, _ox + i * 0.5, vy);
                _row++;
                if (sw.Elapsed.TotalMilliseconds - startMs >= budgetMs) return;
            }
            // _row is reset to 0 because biome rows start at 0, unlike height rows.
            _row = 0;
            State = Phase.SampleBiome;
        }

        // WorldGen.BiomeAt per tile over chunk+8 halo: dx,dy ∈ [0..79] → world tile (ox-8 .. ox+71, oy-8 .. oy+71).
        void StepSampleBiome(Stopwatch sw, double budgetMs)
        {
            double startMs = sw.Elapsed.TotalMilliseconds;
            while (_row < TerrainGrid.BIO)
            {
                // Row 0 is world tile oy-8, so the 8-tile halo sits before the chunk and 80 rows
                // reach oy+71.
                int ty = _oy + _row - TerrainGrid.HALO;
                int dst = _row * TerrainGrid.BIO;
                for (int dx = 0; dx < TerrainGrid.BIO; dx++)
                    _biomeRaw[dst + dx] = (byte)WorldGen.BiomeAt(_seed, _ox + dx - TerrainGrid.HALO, ty);
                _row++;
                if (sw.Elapsed.TotalMilliseconds - startMs >= budgetMs) return;
            }
            Schedule();
        }

        void Schedule()
        {
            // The vertex job depends on the blend job because it reads _blendW; the index job
            // reads only _cornH, so it runs alongside them.
            var blend = new BiomeBlendJob { BiomeRaw = _biomeRaw, Tmp = _blendTmp, W = _blendW }.Schedule();
            var terr = new TerrainVertexJob
            {
                CornH = _cornH, W = _blendW, Ox = _ox, Oy = _oy, OriginW = _originW,
                WaterMask = new float3(TerrainTuning.MaskShore, TerrainTuning.MaskOpen, TerrainTuning.MaskRampM),
                WaterDeep = new float2(TerrainTuning.MaskDeep, TerrainTuning.MaskDeepLayers),
                TerrainTune = new float3(TerrainTuning.SandMaxHorizM, TerrainTuning.SnowStart, TerrainTuning.SnowFull),
                WetBand = new float2(TerrainTuning.WetBandM, TerrainTuning.WetDarken),
                Verts = _verts, WaterVerts = _wverts,
            }.Schedule(TerrainGrid.VERT * TerrainGrid.VERT, 256, blend);
            var idx = new TerrainIndexJob
            {
                CornH = _cornH, Tris = _tris, WaterTris = _wtris, Counts = _counts, MinMaxY = _minMaxY,
                UnderwaterSkip = TerrainTuning.UnderwaterSkipLayers,
            }.Schedule();
            // Both handles are combined so Complete, Abort and Dispose wait on every job that
            // writes the shared arrays.
            _handle = JobHandle.CombineDependencies(terr, idx);
            _jobsRunning = true; _schedSteps = 0;
            JobHandle.ScheduleBatchedJobs(); // flush this chunk's jobs to the worker threads now
            State = Phase.Scheduled;
        }

        // Mesh upload + bounds from the index job's min height and chunk top (highest ground or water surface) — main thread, after the jobs complete.
        // Outputs which renderers to enable.
        public void Apply(Mesh terrain, Mesh water, out bool hasTerrain, out bool hasWater)
        {
            // Valid only once State is Ready; earlier it reads counts that the jobs may still be
            // writing.
            int indexCount = _counts[0], waterIndexCount = _counts[1];
            // The index job stores heights scaled by 8, so 0.125 converts back; a stored 40 gives
            // y 5.
            float minY = _minMaxY[0] * RenderConst.HEIGHT_UNIT;
            float top = _minMaxY[1] * RenderConst.HEIGHT_UNIT;
            hasTerrain = indexCount > 0; hasWater = waterIndexCount > 0;
            if (hasTerrain)
            {
                // Bounds are chunk-local and span 64 units in x and z; the top is kept at least
                // 0.01 above minY so the box never has zero height.
                var b = new Bounds(); b.SetMinMax(new Vector3(0, minY, 0), new Vector3(64f, math.max(top, minY + 0.01f), 64f));
                UploadTerrain(terrain, indexCount, b);
            }
            else terrain.Clear();
            if (hasWater)
            {
                // Water bounds are a fixed thin band from 0.305 to 0.405 and do not use the chunk
                // top read above.
                var b = new Bounds(); b.SetMinMax(new Vector3(0, 0.305f, 0), new Vector3(64f, 0.405f, 64f));
                UploadWater(water, waterIndexCount, b);
            }
            else water.Clear();
            // The builder goes back to Idle after upload so the owner can Begin the next chunk
            // with the same arrays.
            State = Phase.Idle;
        }

        void UploadTerrain(Mesh m, int indexCount, Bounds b)
        {
            m.SetVertexBufferParams(TerrainGrid.VERT * TerrainGrid.VERT, TERRAIN_LAYOUT);
            m.SetVertexBufferData(_verts, 0, 0, TerrainGrid.VERT * TerrainGrid.VERT, 0, FLAGS);
            m.SetIndexBufferParams(indexCount, IndexFormat.UInt32);
            m.SetIndexBufferData(_tris, 0, 0, indexCount, FLAGS);
            m.subMeshCount = 1;
            m.SetSubMesh(0, new SubMeshDescriptor(0, indexCount, MeshTopology.Triangles) { vertexCount = TerrainGrid.VERT * TerrainGrid.VERT, bounds = b }, FLAGS);
            m.bounds = b;
        }

        void UploadWater(Mesh m, int indexCount, Bounds b)
        {
            m.SetVertexBufferParams(TerrainGrid.VERT * TerrainGrid.VERT, WATER_LAYOUT);
            m.SetVertexBufferData(_wverts, 0, 0, TerrainGrid.VERT * TerrainGrid.VERT, 0, FLAGS);
            m.SetIndexBufferParams(indexCount, IndexFormat.UInt32);
            m.SetIndexBufferData(_wtris, 0, 0, indexCount, FLAGS);
            m.subMeshCount = 1;
            m.SetSubMesh(0, new SubMeshDescriptor(0, indexCount, MeshTopology.Triangles) { vertexCount = TerrainGrid.VERT * TerrainGrid.VERT, bounds = b }, FLAGS);
            m.bounds = b;
        }

        public void Abort() // chunk left the visible window mid-build: drain (so no job touches arrays after we recycle) and idle
        {
            // Completing before Idle keeps running jobs from writing into arrays that the next
            // Begin reuses.
            if (_jobsRunning) { _handle.Complete(); _jobsRunning = false; }
            State = Phase.Idle;
        }

        public void Dispose()
        {
            // Jobs are completed first because disposing a NativeArray that a scheduled job is
            // still using fails.
            if (_jobsRunning) { _handle.Complete(); _jobsRunning = false; }
            if (_cornH.IsCreated) _cornH.Dispose();
            if (_biomeRaw.IsCreated) _biomeRaw.Dispose();
            if (_blendW.IsCreated) _blendW.Dispose();
            if (_blendTmp.IsCreated) _blendTmp.Dispose();
            if (_verts.IsCreated) _verts.Dispose();
            if (_wverts.IsCreated) _wverts.Dispose();
            if (_tris.IsCreated) _tris.Dispose();
            if (_wtris.IsCreated) _wtris.Dispose();
            if (_counts.IsCreated) _counts.Dispose();
            if (_minMaxY.IsCreated) _minMaxY.Dispose();
        }
    }
}
