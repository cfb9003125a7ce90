using System.Collections.Generic;
using FenleZo.Build;
using FenleZo.Render.Builder3D;
using UnityEngine;

namespace FenleZo.Render
{
    /// <summary>
    /// Voxel model (items, weapons, ride blocks) → MeshBuf of its exposed cube faces, one colour
    /// per voxel. Voxel X/Y/Z map to world x/z/y, one cell a voxel, centred on the middle of the
    /// visible voxels (callers move the result: RideView to the grid, weapons to the mount).
    /// "mount" voxels are markers, not geometry: their centre comes back in mount (null if none).
    /// Returns null when nothing visible is left.
    /// </summary>
    public static class VoxelItemMesh
    {
        public const string MOUNT_MAT = "mount";

        static readonly (int x, int y, int z)[] DIRS =
        {
            (1, 0, 0), (-1, 0, 0), (0, 1, 0),
            (0, -1, 0), (0, 0, 1), (0, 0, -1),
        };

        public static MeshBuf Build(List<Voxel> vox, float cell, out Vector3? mount)
        {
            mount = null;
            if (vox == null || vox.Count == 0) return null;
            var solid = new HashSet<(int x, int y, int z)>();
            int mnX = int.MaxValue, mxX = int.MinValue, mnY = int.MaxValue, mxY = int.MinValue, mnZ = int.MaxValue, mxZ = int.MinValue;
            Vector3 mountSum = Vector3.zero; int mountN = 0;
            for (int i = 0; i < vox.Count; i++)
            {
                var v = vox[i];
                if (v.Mat == MOUNT_MAT) { mountSum += new Vector3(v.X, v.Y, v.Z); mountN++; continue; }
                solid.Add((v.X, v.Y, v.Z));
                if (v.X < mnX) mnX = v.X; if (v.X > mxX) mxX = v.X;
                if (v.Y < mnY) mnY = v.Y; if (v.Y > mxY) mxY = v.Y;
                if (v.Z < mnZ) mnZ = v.Z; if (v.Z > mxZ) mxZ = v.Z;
            }
            if (solid.Count == 0) return null;
            float midX = (mnX + mxX) * 0.5f, midY = (mnY + mxY) * 0.5f, midZ = (mnZ + mxZ) * 0.5f;
            // Voxel (X, Y, Z) → world (x, y, z) = (X, Z, Y), relative to the middle.
            Vector3 ToWorld(float x, float y, float z) => new Vector3((x - midX) * cell, (z - midZ) * cell, (y - midY) * cell);
            if (mountN > 0) { var m = mountSum / mountN; mount = ToWorld(m.x, m.y, m.z); }

            var g = new MeshBuf(solid.Count * 8, solid.Count * 12);
            g.EnsureColor();
            var seen = new HashSet<(int x, int y, int z)>();
            for (int i = 0; i < vox.Count; i++)
            {
                var v = vox[i];
                if (v.Mat == MOUNT_MAT) continue;
                var p = (x: v.X, y: v.Y, z: v.Z);
                if (!seen.Add(p)) continue;             // a duplicated voxel draws once
                Color col = MeshBuf.HexLin(v.VoxelColor());
                Vector3 c = ToWorld(v.X, v.Y, v.Z);
                for (int d = 0; d < 6; d++)
                {
                    var dv = DIRS[d];
                    if (solid.Contains((p.x + dv.x, p.y + dv.y, p.z + dv.z))) continue;
                    // Face normal in world axes (voxel Y is world z).
                    var n = new Vector3(dv.x, dv.z, dv.y);
                    Face(g, c, n, cell * 0.5f, col);
                }
            }
            return g;
        }

        static void Face(MeshBuf g, Vector3 c, Vector3 n, float h, Color col)
        {
            // Two axes spanning the face, ordered so the corners run clockwise seen from outside.
            Vector3 u = Mathf.Abs(n.y) > 0.5f ? Vector3.right : Vector3.up;
            Vector3 w = Vector3.Cross(n, u);
            Vector3 fc = c + n * h;
            int a = g.Vert(fc + (-u - w) * h), b = g.Vert(fc + (-u + w) * h), cc = g.Vert(fc + (u + w) * h), d = g.Vert(fc + (u - w) * h);
            g.C[a] = col; g.C[b] = col; g.C[cc] = col; g.C[d] = col;
            // Emitted directly (not through Tri) so the static FlipWinding switch cannot turn it.
            if (Vector3.Dot(Vector3.Cross(g.V[b] - g.V[a], g.V[cc] - g.V[a]), n) > 0f)
            { g.I.Add(a); g.I.Add(b); g.I.Add(cc); g.I.Add(a); g.I.Add(cc); g.I.Add(d); }
            else
            { g.I.Add(a); g.I.Add(cc); g.I.Add(b); g.I.Add(a); g.I.Add(d); g.I.Add(cc); }
        }
    }
}
