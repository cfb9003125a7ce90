using System;

namespace FenleZo.World
{
    /// <summary>
    /// Seeded integer hashing and value noise for world generation. Everything is a pure function
    /// of (seed, coordinates, salt), so the same seed always gives the same terrain.
    /// </summary>
    internal static class WorldNoise
    {
        const double INV_2_32 = 1.0 / 4294967296.0;

        internal static uint Hash(int seed, int x, int y, uint salt)
        {
            unchecked
            {
                uint h = (uint)seed * 0x9E3779B1u ^ salt * 0x85EBCA77u;
                h ^= (uint)x * 0xC2B2AE3Du;
                h = ((h << 17) | (h >> 15)) * 0x27D4EB2Fu;
                h ^= (uint)y * 0x165667B1u;
                h = ((h << 13) | (h >> 19)) * 0x9E3779B1u;
                h ^= h >> 15; h *= 0x85EBCA77u;
                h ^= h >> 13; h *= 0xC2B2AE3Du;
                h ^= h >> 16;
                return h;
            }
        }

        /// <summary>Uniform value in [0,1) for one lattice point.</summary>
        internal static double Rand(int seed, int x, int y, uint salt) => Hash(seed, x, y, salt) * INV_2_32;

        /// <summary>Smooth value noise in [-1,1] (quintic fade between lattice values).</summary>
        internal static double Value(int seed, double x, double y, uint salt)
        {
            double fx = Math.Floor(x), fy = Math.Floor(y);
            int ix = (int)fx, iy = (int)fy;
            double tx = x - fx, ty = y - fy;
            double sx = tx * tx * tx * (tx * (tx * 6 - 15) + 10);
            double sy = ty * ty * ty * (ty * (ty * 6 - 15) + 10);
            double a = Rand(seed, ix, iy, salt), b = Rand(seed, ix + 1, iy, salt);
            double c = Rand(seed, ix, iy + 1, salt), d = Rand(seed, ix + 1, iy + 1, salt);
            double ab = a + (b - a) * sx, cd = c + (d - c) * sx;
            return (ab + (cd - ab) * sy) * 2 - 1;
        }

        /// <summary>Fractal sum of value noise, normalised back to about [-1,1].</summary>
        internal static double Fbm(int seed, double x, double y, uint salt, int octaves)
        {
            double sum = 0, norm = 0, amp = 1, freq = 1;
            for (int i = 0; i < octaves; i++)
            {
                // Each octave is offset so lattice points of different octaves don't line up.
                sum += amp * Value(seed, x * freq + i * 17.31, y * freq - i * 11.77, salt + (uint)i * 101u);
                norm += amp;
                amp *= 0.5;
                freq *= 2.03;
            }
            return sum / norm;
        }

        internal static double SmoothStep(double e0, double e1, double x)
        {
            double t = (x - e0) / (e1 - e0);
            if (t <= 0) return 0;
            if (t >= 1) return 1;
            return t * t * (3 - 2 * t);
        }

        /// <summary>JS Math.round: halves go up.</summary>
        internal static int RoundI(double v) => (int)Math.Floor(v + 0.5);

        /// <summary>Small deterministic sequence (splitmix32) for per-chunk rolls.</summary>
        internal struct Seq
        {
            uint _s;
            internal Seq(uint state) { _s = state; }
            internal double Next()
            {
                unchecked
                {
                    _s += 0x9E3779B9u;
                    uint z = _s;
                    z = (z ^ (z >> 16)) * 0x85EBCA6Bu;
                    z = (z ^ (z >> 13)) * 0xC2B2AE35u;
                    z ^= z >> 16;
                    return z * INV_2_32;
                }
            }
        }
    }
}
