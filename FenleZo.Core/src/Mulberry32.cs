using System;

namespace FenleZo.Core
{
    // mulberry32 — 32비트 상태의 작고 빠른 결정적 난수(JS 원본과 같은 수열).
    // 값 타입이라 넘길 때는 ref 로(복사하면 수열이 갈라진다).
    public struct Mulberry32
    {
        uint _a;

        public Mulberry32(uint seed) { _a = seed; }

        uint NextUInt()
        {
            unchecked
            {
                _a += 0x6D2B79F5u;
                uint t = _a;
                t = (t ^ (t >> 15)) * (t | 1u);
                t ^= t + (t ^ (t >> 7)) * (t | 61u);
                return t ^ (t >> 14);
            }
        }

        /// <summary>Uniform in [0, 1).</summary>
        public double NextDouble() => NextUInt() / 4294967296.0;

        /// <summary>Uniform in [0, 1).</summary>
        public float NextFloat()
        {
            // Float rounding could turn a value just below 1 into 1; keep the range half-open.
            float f = (float)NextDouble();
            return f < 1f ? f : 0.99999994f;
        }

        /// <summary>Uniform in [min, max).</summary>
        public float Range(float min, float max) => min + NextFloat() * (max - min);

        /// <summary>Uniform integer in [0, n); 0 when n is 0 or less.</summary>
        public int NextInt(int n) => n <= 0 ? 0 : (int)Math.Floor(NextDouble() * n);
    }

    // 난수원 생성 도우미.
    public static class Rng
    {
        public static Mulberry32 Mulberry(uint seed) => new Mulberry32(seed);

        /// <summary>
        /// One repeatable stream per (seed, chunk): the same world seed and chunk always roll the
        /// same values, and neighbouring chunks differ.
        /// </summary>
        public static Mulberry32 ChunkRng(int seed, int cx, int cy)
        {
            unchecked
            {
                uint h = (uint)seed;
                h ^= (uint)cx * 0x9E3779B1u;
                h = (h ^ (h >> 16)) * 0x85EBCA6Bu;
                h ^= (uint)cy * 0xC2B2AE35u;
                h = (h ^ (h >> 13)) * 0x27D4EB2Fu;
                h ^= h >> 16;
                return new Mulberry32(h);
            }
        }
    }
}
