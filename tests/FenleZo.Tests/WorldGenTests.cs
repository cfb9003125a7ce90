using System;
using System.Collections.Generic;
using System.Text;
using FenleZo.Core;
using FenleZo.Sim;
using FenleZo.World;
using Xunit;

namespace FenleZo.Tests
{
    [Collection("Sim")]
    public class WorldGenTests
    {
        /// <summary>
        /// The island round the origin as a Sim holds it once the four chunks there are loaded the
        /// way the chunk streamer loads them: its resource nodes, then biome and height on a grid.
        /// </summary>
        static string Island(int seed, out int nodes)
        {
            var sim = new Sim.Sim(seed);
            for (int cy = -1; cy <= 0; cy++)
                for (int cx = -1; cx <= 0; cx++)
                    sim.SpawnChunk(cx, cy, WorldGen.GenerateChunk(seed, cx, cy).Nodes);
            nodes = sim.Nodes.Count;
            var sb = new StringBuilder();
            foreach (var n in sim.Nodes) sb.Append(n.X).Append(',').Append(n.Y).Append(' ').Append(n.Type).Append(n.Tier).Append(';');
            for (int y = -64; y < 64; y += 4)
                for (int x = -64; x < 64; x += 4)
                    sb.Append(SimDefs.CachedBiomeAt(seed, x, y)).Append(SimDefs.CachedHeightAt(seed, x, y)).Append(';');
            return sb.ToString();
        }

        [Fact]
        public void SameSeed_GivesTheSameIsland_AnotherSeedADifferentOne()
        {
            string a = Island(1234, out int nodes);
            Assert.True(nodes > 20, $"only {nodes} nodes round the origin");
            Assert.NotEqual(BiomeType.Water, WorldGen.BiomeAt(1234, 0, 0));   // the home island
            Assert.Equal(a, Island(1234, out _));
            Assert.NotEqual(a, Island(98765, out _));
        }

        [Fact]
        public void EveryNewWorld_HasWaterWithinTheCharactersReachOfItsStart()
        {
            for (int i = 0; i < 30; i++)
            {
                int seed = 1 + i * 66_666_667;
                FenleZo.Render.GameRoot.FindLivableStart(seed, out float hx, out float hy, out _);
                var sim = new Sim.Sim(seed);
                int sx = MathJs.RoundI(hx), sy = MathJs.RoundI(hy);
                bool found = false;
                // The 49x49 square the character searches for water (WATER_SEEK_R = 24).
                for (int y = sy - 24; y <= sy + 24 && !found; y++)
                    for (int x = sx - 24; x <= sx + 24 && !found; x++)
                        found = sim.HasWaterAt(x, y);
                Assert.True(found, $"seed {seed}: no water within 24 tiles of the start ({hx}, {hy})");
            }
        }

        [Fact]
        public void Water_IsWhereTheTileLiesUnderTheSea_AndStreamsStayWadeable()
        {
            int streams = 0;
            for (int y = -300; y <= 300; y += 3)
                for (int x = -300; x <= 300; x += 3)
                {
                    double h = WorldGen.HeightAt(1234, x, y);
                    Assert.Equal(h < 3.0, WorldGen.BiomeAt(1234, x, y) == BiomeType.Water);
                    if (!WorldGen.IsStreamWater(1234, x, y)) continue;
                    streams++;
                    Assert.InRange(h, 1.0, 2.99);
                }
            Assert.True(streams > 0);
        }

        [Fact]
        public void CaveSystem_HasAnEntranceOnTheSurface_AndItsStairsDeepInATunnel()
        {
            Int2 e = WorldGen.DebugTestCaveEntrance(1234).Value;
            Assert.False(double.IsNaN(WorldGen.CaveEntranceCarveAt(1234, e.X, e.Y)));
            Assert.True(WorldGen.HeightAt(1234, e.X, e.Y) >= 3.0);
            CaveSystem cs = WorldGen.CaveSystemAt(1234, e.X, e.Y).Value;
            Assert.Equal(e, WorldGen.CaveEntranceTile(1234, (int)cs.Cx, (int)cs.Cy).Value);

            Int2 sw = WorldGen.CaveSwitchTile(1234, e.X, e.Y).Value;
            Assert.True(WorldGen.IsTunnelAt(1234, sw.X, sw.Y));
            Assert.True(WorldGen.CaveDepthAt(1234, sw.X, sw.Y) >= 11);
            Assert.True(WorldGen.GroundHeightAt(1234, sw.X, sw.Y) < WorldGen.HeightAt(1234, sw.X, sw.Y));
            // Past the widest system's rim (radius 26 + 2) nothing is cave.
            Assert.Null(WorldGen.CaveSystemAt(1234, (int)cs.Cx + 30, (int)cs.Cy));
        }

        /// <summary>A wall at x = 3 from y = -5 to 5 on open ground.</summary>
        sealed class WallCtx : INavCtx
        {
            public bool Blocked(int tx, int ty) => tx == 3 && ty >= -5 && ty <= 5;
            public bool Passable(int fx, int fy, int tx, int ty) => true;
            public void QueryMovers(float x, float y, float r, List<INavMover> outList) => outList.Clear();
            public bool StrictCorner() => true;
        }

        [Fact]
        public void Nav_GoesRoundAWall_WithoutEnteringIt()
        {
            var ctx = new WallCtx();
            List<Int2> path = Nav.FindPath(0, 0, 6, 0, ctx);
            Assert.Equal(new Int2(6, 0), path[path.Count - 1]);
            foreach (Int2 t in path) Assert.False(ctx.Blocked(t.X, t.Y), $"path enters the wall at {t}");

            var m = new Mover { X = 0, Y = 0 };
            float left = float.MaxValue;
            for (int i = 0; i < 400 && left > 0.05f; i++)
            {
                left = Nav.NavMove(m, 6f, 0f, 4f, 0.05f, ctx);
                Assert.False(ctx.Blocked((int)Math.Floor(m.X + 0.5f), (int)Math.Floor(m.Y + 0.5f)));
            }
            Assert.True(left <= 0.05f, $"stopped {left} short at ({m.X}, {m.Y})");
        }
    }
}
