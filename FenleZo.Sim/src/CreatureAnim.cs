/*
 * Declares the serializable data for voxel creature animation. A CreatureAnim holds bones and one
 * clip per state key. Each bone has a rest pivot and a list of voxel coordinate strings. Each clip
 * maps a bone id to its keyframe track. AnimStateKeyExt converts state keys to and from lowercase
 * strings. Two small structs carry a rotation, position and scale triple, and four floats.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace FenleZo.Sim
{
    /*
     * FenleZo.Sim.Anim — 生き物アニメーションの型定義（純 C#）。
     *
     *  - ボーン + 変換トラック（pos/rot/scl）のキーフレーム。
     *  - クリップは状態キー（idle/move/eat）ごとに 1 本ずつ保持する。
     */

    [Serializable]
    public struct AnimKey
    {
        public float T;        // 秒
        public Vector3 Rot;    // ピボット子オフセット（ラジアン）
        public Vector3 Pos;    // ピボット子オフセット（tanks）
        public float Scl;      // 均一倍率

        public AnimKey(float t, Vector3 rot, Vector3 pos, float scl)
        {
            T = t; Rot = rot; Pos = pos; Scl = scl;
        }
    }

    [Serializable]
    public class AnimBone
    {
        public string Id;
        public string Name;
        public Vector3 Pivot;                                  // リグ静止時のピボット（tanks・ボーンローカル）
        public List<string> Voxels = new List<string>();       // ボーンローカルのボクセル座標 "x,y,z"
    }

    [Serializable]
    public class AnimClip
    {
        public float Length;
        public bool Loop;
        public Dictionary<string, List<AnimKey>> Tracks = new Dictionary<string, List<AnimKey>>();   // boneId → キー [T 昇順]
    }

    /// <summary>アニメ状態キー。</summary>
    public enum AnimStateKey { Idle, Move, Eat }

    /// <summary>JS 側に保存される状態キー文字列との往復変換。</summary>
    public static class AnimStateKeyExt
    {
        public static string ToJsKey(this AnimStateKey k)
        {
            // Any value other than Move or Eat, including undefined enum values, maps to "idle".
            switch (k) { case AnimStateKey.Move: return "move"; case AnimStateKey.Eat: return "eat"; default: return "idle"; }
        }
        public static bool TryFromJsKey(string s, out AnimStateKey key)
        {
            // Matching is exact and case-sensitive; null or unknown text yields Idle and false, so
            // callers must check the result.
            switch (s) { case "idle": key = AnimStateKey.Idle; return true; case "move": key = AnimStateKey.Move; return true; case "eat": key = AnimStateKey.Eat; return true; default: key = AnimStateKey.Idle; return false; }
        }
    }

    [Serializable]
    public class CreatureAnim
    {
        public List<AnimBone> Bones = new List<AnimBone>();
        /// <summary>
        /// Being a dictionary, it holds at most one clip per state.
        /// </summary>
        public Dictionary<AnimStateKey, AnimClip> Clips = new Dictionary<AnimStateKey, AnimClip>();  // 状態キー → クリップ
    }

    /// <summary>
    /// Same transform fields as AnimKey, without its time.
    /// </summary>
    public struct BoneTransform { public Vector3 Rot; public Vector3 Pos; public float Scl; public BoneTransform(Vector3 rot, Vector3 pos, float scl) { Rot = rot; Pos = pos; Scl = scl; } }
    public struct VoxelPose { public float X, Y, Z, S; public VoxelPose(float x, float y, float z, float s) { X = x; Y = y; Z = z; S = s; } }
}
