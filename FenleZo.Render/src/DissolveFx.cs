/*
 * Fades objects out by swapping their materials for dissolve versions and driving a clip value
 * from 0 toward 1 over a set time. Each entry point gathers renderers and calls Begin, which swaps
 * the slots, records the originals in a pooled Job and starts a hidden runner. When Begin
 * declines, the caller releases the object or invokes the callback immediately. The runner calls
 * Tick every LateUpdate. Tick advances each job, and once a job reaches its duration, Finish
 * restores the materials and hands the object back to its pool or callback.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace FenleZo.Render
{
    /// <summary>
    /// 디졸브 트윈 런타임. View/ViewPool/CharRig/CharPool 어디에도 코루틴을 쌓지 않고
    /// 숨은 러너 하나가 매 프레임 진행한다. 대상의 재질 슬롯을 디졸브 재질로 잠시 바꾸고,
    /// 끝나면 원본 슬롯을 되돌린 뒤 풀에 회수하거나 콜백을 부른다.
    /// </summary>
    public static class DissolveFx
    {
        /// <summary>동시 이펙트 상한 — 초과분은 트윈 없이 즉시 회수/파기한다.</summary>
        public const int MAX_ACTIVE = 24;

        /// <summary>끄면 디졸브 없이 즉시 회수한다.</summary>
        public static bool Enabled = true;

        /// <summary>
        /// Jobs that are running. Tick and CancelAll walk it from the end so removing entries does
        /// not skip any.
        /// </summary>
        private static readonly List<Job> _active = new List<Job>(8);
        /// <summary>
        /// Finished Job objects kept for reuse so new effects do not allocate.
        /// </summary>
        private static readonly Stack<Job> _free = new Stack<Job>(8);
        /// <summary>
        /// Shared buffer for GetComponentsInChildren. Begin copies what it needs into the job, so
        /// the buffer can be reused by the next call.
        /// </summary>
        private static readonly List<Renderer> _scratchRends = new List<Renderer>(8);
        /// <summary>
        /// A single property block, created on first use. Each write first reads the renderer's
        /// current block, so other values set on the renderer are kept.
        /// </summary>
        private static MaterialPropertyBlock _mpb;
        private static Runner _runner;

        public static int ActiveCount => _active.Count;

        private sealed class Job
        {
            public float T;
            public float Dur;
            public int Count;
            /// <summary>
            /// Start with room for four renderers and are replaced by larger arrays when an object
            /// has more. They are never shrunk.
            /// </summary>
            public Renderer[] Rends = new Renderer[4];
            public Material[][] Saved = new Material[4][];   // 복원용 원본 슬롯 배열
            public CharPool CPool;
            public CharRig Rig;
            public ViewPool VPool;
            public GameObject Go;
            public Action OnDone;

            public void Clear()
            {
                for (int i = 0; i < Count; i++)
                {
                    Rends[i] = null;
                    Saved[i] = null;
                }
                Count = 0;
                T = 0f;
                Dur = 0f;
                CPool = null;
                Rig = null;
                VPool = null;
                Go = null;
                OnDone = null;
            }
        }

        private sealed class Runner : MonoBehaviour
        {
            private void LateUpdate()
            {
                // Uses scaled delta time, so dissolves stop while Time.timeScale is 0.
                Tick(Time.deltaTime);
            }

            private void OnDestroy()
            {
                // Only the registered runner cancels and clears the reference, so destroying some
                // other stray Runner leaves running jobs alone.
                if (_runner == this)
                {
                    CancelAll();
                    _runner = null;
                }
            }
        }

        // ---------------- 공개 진입점 ----------------

        public static void ReleaseWithDissolve(CharPool pool, CharRig rig, in DissolveStyle style)
        {
            if (pool == null || rig == null || rig.Go == null) return;

            // A null job means no dissolve could start, and the rig goes straight back to its
            // pool.
            Job job = Begin(in style, rig.Rends);
            if (job == null)
            {
                pool.Release(rig);
                return;
            }
            job.CPool = pool;
            job.Rig = rig;

            // The death clip plays only when the dissolve started and the animator has that state
            // on layer 0. It crossfades in over 0.08 s from the clip's start.
            if (style.PlayDeathClip && rig.An != null && rig.An.isActiveAndEnabled
                && rig.An.HasState(0, CharAnim.H_DEATH))
            {
                rig.An.CrossFadeInFixedTime(CharAnim.H_DEATH, 0.08f, 0, 0f);
            }
        }

        public static void ReleaseWithDissolve(ViewPool pool, GameObject go, in DissolveStyle style)
        {
            if (pool == null || go == null) return;

            _scratchRends.Clear();
            // Passing true includes renderers on inactive children.
            go.GetComponentsInChildren(true, _scratchRends);
            Job job = Begin(in style, _scratchRends);
            if (job == null)
            {
                pool.Release(go);
                return;
            }
            job.VPool = pool;
            job.Go = go;
        }

        /// <summary>디졸브를 재생하고 끝나면 onDone을 부른다. 재생하지 못하면 즉시 부르고 false.</summary>
        public static bool Play(GameObject go, in DissolveStyle style, Action onDone)
        {
            if (go == null)
            {
                onDone?.Invoke();
                return false;
            }

            _scratchRends.Clear();
            go.GetComponentsInChildren(true, _scratchRends);
            Job job = Begin(in style, _scratchRends);
            if (job == null)
            {
                onDone?.Invoke();
                return false;
            }
            job.OnDone = onDone;
            return true;
        }

        public static void CancelAll()
        {
            for (int i = _active.Count - 1; i >= 0; i--)
                Finish(_active[i]);
            _active.Clear();
        }

        // ---------------- 내부 ----------------

        private static Job Begin(in DissolveStyle style, IReadOnlyList<Renderer> rends)
        {
            // Begin returns null, and the caller then releases the object at once, when effects
            // are disabled, the duration is zero or less, there are no renderers, MAX_ACTIVE jobs
            // are already running, or the dissolve materials are unavailable.
            if (!Enabled || style.Duration <= 0f) return null;
            if (rends == null || rends.Count == 0) return null;
            if (_active.Count >= MAX_ACTIVE) return null;
            if (!DissolveMaterials.Available) return null;

            // Reuses a pooled job when one is free, and clears it first so no references from its
            // last use remain.
            Job job = _free.Count > 0 ? _free.Pop() : new Job();
            job.Clear();
            job.Dur = style.Duration;
            if (_mpb == null) _mpb = new MaterialPropertyBlock();

            int n = rends.Count;
            // Sized for every renderer passed in, even though null renderers and renderers without
            // a mappable slot take no slot.
            if (job.Rends.Length < n)
            {
                job.Rends = new Renderer[n];
                job.Saved = new Material[n][];
            }

            for (int i = 0; i < n; i++)
            {
                Renderer r = rends[i];
                if (r == null) continue;
                Material[] orig = r.sharedMaterials;
                if (orig == null || orig.Length == 0) continue;

                // 디졸브 대응 재질이 있는 슬롯만 바꾼다. 하나도 없으면 이 렌더러는 건드리지 않는다.
                Material[] swapped = null;
                for (int m = 0; m < orig.Length; m++)
                {
                    // Each slot is mapped on its own. Slots with no dissolve version keep their
                    // original material in the copy.
                    Material dm = DissolveMaterials.For(orig[m]);
                    if (dm == null) continue;
                    if (swapped == null)
                    {
                        swapped = new Material[orig.Length];
                        // The copy is made only when the first mappable slot is found, so
                        // renderers with nothing to swap cost no allocation.
                        Array.Copy(orig, swapped, orig.Length);
                    }
                    swapped[m] = dm;
                }
                if (swapped == null) continue;

                int slot = job.Count++;
                job.Rends[slot] = r;
                // Keeps the original array as read from sharedMaterials, and Finish puts it back.
                job.Saved[slot] = orig;
                r.sharedMaterials = swapped;

                r.GetPropertyBlock(_mpb);
                _mpb.SetFloat(DissolveMaterials.P_Clip, 0f);
                _mpb.SetVector(DissolveMaterials.P_Map1Tiling, new Vector4(style.NoiseTiling, style.NoiseTiling, 1f, 0f));
                _mpb.SetFloat(DissolveMaterials.P_EdgeWidth, style.EdgeWidth);
                _mpb.SetColor(DissolveMaterials.P_EdgeColor, style.EdgeColor);
                _mpb.SetVector(DissolveMaterials.P_EdgeIntensity, new Vector4(style.EdgeIntensity, style.EdgeIntensity, 0f, 0f));
                r.SetPropertyBlock(_mpb);
            }

            // When no renderer had a mappable slot, the job goes back to the pool and the caller
            // treats the effect as not started.
            if (job.Count == 0)
            {
                job.Clear();
                _free.Push(job);
                return null;
            }

            _active.Add(job);
            EnsureRunner();
            return job;
        }

        public static void Tick(float dt)
        {
            if (_active.Count == 0) return;
            if (_mpb == null) _mpb = new MaterialPropertyBlock();

            for (int i = _active.Count - 1; i >= 0; i--)
            {
                Job job = _active[i];
                job.T += dt;
                // Progress is elapsed time over duration, clamped to 1. For example, a 0.5 s job
                // at T = 0.25 gives a clip value of 0.5, and the job finishes on the first tick
                // where T reaches 0.5.
                float k = job.Dur > 0f ? Mathf.Clamp01(job.T / job.Dur) : 1f;
                if (k >= 1f)
                {
                    Finish(job);
                    _active.RemoveAt(i);
                    continue;
                }

                for (int r = 0; r < job.Count; r++)
                {
                    Renderer rend = job.Rends[r];
                    if (rend == null) continue;
                    rend.GetPropertyBlock(_mpb);
                    _mpb.SetFloat(DissolveMaterials.P_Clip, k);
                    rend.SetPropertyBlock(_mpb);
                }
            }
        }

        private static void Finish(Job job)
        {
            if (_mpb == null) _mpb = new MaterialPropertyBlock();

            for (int i = 0; i < job.Count; i++)
            {
                Renderer r = job.Rends[i];
                if (r == null) continue;
                // The original slots go back before the clip is reset to 0, so the object is fully
                // visible again when it returns to a pool.
                if (job.Saved[i] != null) r.sharedMaterials = job.Saved[i];
                r.GetPropertyBlock(_mpb);
                _mpb.SetFloat(DissolveMaterials.P_Clip, 0f);
                r.SetPropertyBlock(_mpb);
            }

            // Exactly one handoff happens per job, in priority order: the character pool, then the
            // view pool, then the callback. CancelAll therefore also releases pooled objects and
            // fires callbacks right away.
            if (job.CPool != null && job.Rig != null) job.CPool.Release(job.Rig);
            else if (job.VPool != null && job.Go != null) job.VPool.Release(job.Go);
            else job.OnDone?.Invoke();

            job.Clear();
            _free.Push(job);
        }

        private static void EnsureRunner()
        {
            if (_runner != null) return;
            // Hidden and kept across scene loads, so one runner keeps ticking jobs through scene
            // changes.
            var go = new GameObject("DissolveFx (FenleZo)") { hideFlags = HideFlags.HideAndDontSave };
            UnityEngine.Object.DontDestroyOnLoad(go);
            _runner = go.AddComponent<Runner>();
        }
    }
}
