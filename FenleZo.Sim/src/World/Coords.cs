using System;
using FenleZo.Core;

namespace FenleZo.World
{
    /// <summary>
    /// Tile and chunk coordinates. A tile is one world unit with its centre on the integer
    /// coordinate; a chunk is CHUNK x CHUNK tiles and chunk (cx, cy) starts at tile (cx*64, cy*64).
    /// </summary>
    public static class Coords
    {
        internal const int CHUNK = 64;

        /// <summary>Chunk that holds a world position. Negative positions floor, so -0.5 is chunk -1.</summary>
        public static Int2 WorldToChunk(float px, float py)
        {
            return new Int2((int)Math.Floor(px / (double)CHUNK), (int)Math.Floor(py / (double)CHUNK));
        }

        /// <summary>First (lowest) tile of a chunk.</summary>
        public static Int2 ChunkOriginTile(int cx, int cy)
        {
            return new Int2(cx * CHUNK, cy * CHUNK);
        }
    }
}
