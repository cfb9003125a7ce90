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
    }
}
