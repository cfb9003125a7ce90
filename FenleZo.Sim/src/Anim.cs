/*
 * Keeps a shared static registry of creature animations keyed by id, and turns a clip at a given
 * time into a position for each voxel. SampleCreaturePose calls SampleBone for each bone to get a
 * blended rotation, offset and scale, then scales, rotates and shifts that bone's voxels about its
 * pivot. PutKey edits a clip's tracks and keeps each one sorted by time, which the forward scan in
 * SampleBone depends on. SetCreatureAnim and LoadCreatureAnims only store animations that have at
 * least one bone.
 */
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace FenleZo.Sim
{
    /// <summary>Per-creature animation registry + the bone/track sampler.</summary>
    public static class Anim
    {
        /// <summary>
        /// Returned for bones with no keys: zero rotation, zero offset and scale 1, so the bone's
        /// voxels stay where they are.
        /// </summary>
        static readonly BoneTransform IDENT = new BoneTransform(Vector3.zero, Vector3.zero, 1f);
        static readonly Dictionary<string, CreatureAnim> _registry = new Dictionary<string, CreatureAnim>();

        public static CreatureAnim GetCreatureAnim(string id)
        {
            CreatureAnim a;
            return _registry.TryGetValue(id, out a) ? a : null;
        }

        public static void SetCreatureAnim(string id, CreatureAnim a)
        {
            // A null or boneless animation removes the id instead of being stored.
            if (a != null && a.Bones != null && a.Bones.Count > 0) _registry[id] = a;
            else _registry.Remove(id);
        }

        /// <summary>
        /// Hands out the registry dictionary itself, so changes made by callers change the
        /// registry.
        /// </summary>
        public static Dictionary<string, CreatureAnim> AllCreatureAnims() { return _registry; }

        public static void LoadCreatureAnims(Dictionary<string, CreatureAnim> map)
        {
            // Clearing happens before the null check, so passing null leaves the registry empty.
            _registry.Clear();
            if (map == null) return;
            foreach (var kv in map)
                if (kv.Value != null && kv.Value.Bones != null && kv.Value.Bones.Count > 0) _registry[kv.Key] = kv.Value;
        }

        static float Lerp(float a, float b, float f) { return a + (b - a) * f; }

        public static BoneTransform SampleBone(AnimClip clip, string boneId, float time)
        {
            List<AnimKey> ks;
            if (!clip.Tracks.TryGetValue(boneId, out ks) || ks == null || ks.Count == 0) return IDENT;
            if (ks.Count == 1)
                return new BoneTransform(ks[0].Rot, ks[0].Pos, ks[0].Scl);
            // A zero or negative clip length is treated as 1.
            float len = clip.Length > 0f ? clip.Length : 1f;
            // The double modulo maps negative times into [0, len): with len 2, time -0.5 gives
            // 1.5. Clips that do not loop clamp time to [0, len] instead.
            float t = clip.Loop ? ((time % len) + len) % len : Mathf.Max(0f, Mathf.Min(time, len));
            int i = (clip.Loop && t < ks[0].T) ? ks.Count - 1 : 0;
            // Takes the last key with T <= t and stops at the first later key, so keys must be
            // sorted by time.
            for (int n = 0; n < ks.Count; n++) { if (ks[n].T <= t) i = n; else break; }
            AnimKey A = ks[i];
            AnimKey B = (i + 1 < ks.Count) ? ks[i + 1] : (clip.Loop ? ks[0] : A);
            bool wrap = (i + 1 >= ks.Count) && clip.Loop;
            // For a looping blend past the last key, the span runs across the clip end. With len
            // 2, keys at 0.5 and 1.5 and t 1.8, span is 1 and f is 0.3. At t 0.2, f is (0.2 + 2 -
            // 1.5) / 1 = 0.7.
            float span = wrap ? (len - A.T + B.T) : (B.T - A.T);
            float f = span > 1e-6f ? (t - A.T) / span : 0f;
            // Looped time before the first key selects the last key, so the blend is measured
            // across the clip end from that key.
            if (wrap && t < A.T) f = span > 1e-6f ? (t + len - A.T) / span : 0f;
            // Clamping keeps the blend between the two keys.
            f = Mathf.Max(0f, Mathf.Min(1f, f));
            // Each Euler angle is blended on its own, so a blend from 0 to 6 goes the long way
            // round instead of wrapping.
            return new BoneTransform(new Vector3(Lerp(A.Rot.x, B.Rot.x, f), Lerp(A.Rot.y, B.Rot.y, f), Lerp(A.Rot.z, B.Rot.z, f)),
                                     new Vector3(Lerp(A.Pos.x, B.Pos.x, f), Lerp(A.Pos.y, B.Pos.y, f), Lerp(A.Pos.z, B.Pos.z, f)),
                                     Lerp(A.Scl, B.Scl, f));
        }

        // rotate p around pivot by euler axis (0=x,1=y,2=z) angle
        static Vector3 RotAround(Vector3 p, Vector3 piv, int axis, float ang)
        {
            if (ang == 0f) return p;
            float cs = Mathf.Cos(ang), sn = Mathf.Sin(ang);
            float x = p.x - piv.x, y = p.y - piv.y, z = p.z - piv.z;
            float nx = x, ny = y, nz = z;
            // Rotation about the x, y or z axis, applied to the point after the pivot is
            // subtracted.
            if (axis == 0) { ny = y * cs - z * sn; nz = y * sn + z * cs; }
            else if (axis == 1) { nx = x * cs + z * sn; nz = -x * sn + z * cs; }
            else { nx = x * cs - y * sn; ny = x * sn + y * cs; }
            return new Vector3(nx + piv.x, ny + piv.y, nz + piv.z);
        }

        // apply bone transforms onto each bone's voxels (scale, rotation about the pivot, then offset)
        public static Dictionary<string, VoxelPose> SampleCreaturePose(CreatureAnim anim, AnimClip clip, float time)
        {
            var pose = new Dictionary<string, VoxelPose>();
            for (int bi = 0; bi < anim.Bones.Count; bi++)
            {
                AnimBone b = anim.Bones[bi];
                var tr = SampleBone(clip, b.Id, time);
                // A blended scale of exactly 0 is treated as 1, so voxels do not collapse onto the
                // pivot.
                float s = tr.Scl != 0f ? tr.Scl : 1f;
                var pv = b.Pivot;
                for (int v = 0; v < b.Voxels.Count; v++)
                {
                    string vid = b.Voxels[v];
                    // Voxel ids are "x,y,z" with invariant-culture numbers. An id with fewer than
                    // three parts or text that is not a number throws.
                    var o = vid.Split(',');
                    float x = float.Parse(o[0], CultureInfo.InvariantCulture);
                    float y = float.Parse(o[1], CultureInfo.InvariantCulture);
                    float z = float.Parse(o[2], CultureInfo.InvariantCulture);
                    var w = new Vector3(pv.x + (x - pv.x) * s, pv.y + (y - pv.y) * s, pv.z + (z - pv.z) * s);
                    // Scaling happens first, then rotation about x, y and z in that order, then
                    // the offset is added.
                    w = RotAround(w, pv, 0, tr.Rot.x);
                    w = RotAround(w, pv, 1, tr.Rot.y);
                    w = RotAround(w, pv, 2, tr.Rot.z);
                    // The pose is keyed by voxel id, so a voxel listed under two bones takes the
                    // later bone's position.
                    pose[vid] = new VoxelPose(w.x + tr.Pos.x, w.y + tr.Pos.y, w.z + tr.Pos.z, s);
                }
            }
            return pose;
        }

        /// <summary>Set/replace a keyframe on a track (kept sorted by time).</summary>
        public static void PutKey(AnimClip clip, string boneId, AnimKey key)
        {
            List<AnimKey> ks;
            if (!clip.Tracks.TryGetValue(boneId, out ks) || ks == null) { ks = new List<AnimKey>(); clip.Tracks[boneId] = ks; }
            // A key within 0.0001 of an existing key's time replaces that key instead of being
            // added.
            int dup = ks.FindIndex(k => Mathf.Abs(k.T - key.T) < 0.0001f);
            if (dup >= 0) ks[dup] = key; else ks.Add(key);
            // Sorting after each change keeps the track in time order for SampleBone.
            ks.Sort((p, q) => p.T.CompareTo(q.T));
        }
    }
}
