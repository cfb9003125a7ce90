using System.Collections.Generic;
using FenleZo.Core;

namespace FenleZo.World
{
    /// <summary>
    /// One resource node to place when a chunk loads. X and Y are whole tiles measured from the
    /// chunk's origin tile (0..63); Sim adds the origin and makes a ResourceNode from it.
    /// Tier is zero-based (ore tier 0 yields "ore_T1"); trees and rocks use 0.
    /// </summary>
    public sealed class NodeSpawn
    {
        public float X;
        public float Y;
        public ResourceNodeType T;
        public int Tier;

        public NodeSpawn(float x, float y, ResourceNodeType t, int tier) { X = x; Y = y; T = t; Tier = tier; }
    }

    /// <summary>What WorldGen.GenerateChunk makes for one chunk: its coordinates and its nodes.</summary>
    public sealed class ChunkGen
    {
        public int Cx;
        public int Cy;
        public List<NodeSpawn> Nodes = new List<NodeSpawn>();
    }
}
