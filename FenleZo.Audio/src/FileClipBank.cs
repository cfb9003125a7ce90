/*
 * Loads every fixed clip, clip-group variant, music track and optional procedural override from
 * Resources, then serves them by enum index. BeginLoad starts one asynchronous request per path
 * and records where each result belongs. Poll, called repeatedly until Loading turns false, moves
 * finished results into the matching array. Lookups work during loading and return null for
 * anything not yet arrived or missing on disk, and Pick chooses only among group variants that
 * actually loaded.
 */
using System.Collections.Generic;
using FenleZo.Core;
using UnityEngine;

namespace FenleZo.Audio
{
    // Disk-loaded audio, requested asynchronously through Resources in one batch at boot.
    public sealed class FileClipBank
    {
        /// <summary>
        /// Indexed by ClipId.
        /// </summary>
        readonly AudioClip[] _single = new AudioClip[(int)ClipId.Count];
        /// <summary>
        /// Allocated per group in BeginLoad with one slot per listed path; a slot stays null if its
        /// file failed to load.
        /// </summary>
        readonly AudioClip[][] _group = new AudioClip[(int)ClipGroup.Count][];
        /// <summary>
        /// Number of non-null slots per group, counted by Poll; Pick uses it to step over missing
        /// files.
        /// </summary>
        readonly int[] _groupCount = new int[(int)ClipGroup.Count];
        readonly AudioClip[] _bgm = new AudioClip[(int)BgmTrack.Count];
        readonly AudioClip[] _override = new AudioClip[(int)ProcSound.Count];

        readonly List<Pending> _pending = new List<Pending>(64);

        struct Pending
        {
            public ResourceRequest Req;
            /// <summary>
            /// Which array the result goes to: 0 single, 1 group, 2 music, 3 override. A is the
            /// enum index and B the variant slot, so both must fit in a short.
            /// </summary>
            public byte Kind;
            public short A;
            public short B;
        }

        public bool Loading { get { return _pending.Count > 0; } }
        public bool AnyBgm { get; private set; }

        public void BeginLoad()
        {
            for (int i = 0; i < (int)ClipId.Count; i++)
                Kick(AudioPaths.Path((ClipId)i), 0, i, 0);

            for (int g = 0; g < (int)ClipGroup.Count; g++)
            {
                string[] paths = AudioPaths.Paths((ClipGroup)g);
                _group[g] = new AudioClip[paths.Length];
                for (int v = 0; v < paths.Length; v++)
                    Kick(paths[v], 1, g, v);
            }

            for (int i = 0; i < (int)BgmTrack.Count; i++)
                Kick(AudioPaths.Path((BgmTrack)i), 2, i, 0);

            for (int i = 0; i < (int)ProcSound.Count; i++)
            {
                string p = AudioPaths.OverridePath((ProcSound)i);
                // Only sounds with an override path get a request; the rest keep a null override.
                if (p != null) Kick(p, 3, i, 0);
            }
        }

        void Kick(string path, byte kind, int a, int b)
        {
            ResourceRequest req = Resources.LoadAsync<AudioClip>(path);
            _pending.Add(new Pending { Req = req, Kind = kind, A = (short)a, B = (short)b });
        }

        public void Poll()
        {
            // Walking backwards lets RemoveAt drop finished entries without skipping the entry
            // that follows.
            for (int i = _pending.Count - 1; i >= 0; i--)
            {
                Pending p = _pending[i];
                if (!p.Req.isDone) continue;

                AudioClip clip = p.Req.asset as AudioClip;
                switch (p.Kind)
                {
                    case 0: _single[p.A] = clip; break;
                    case 1:
                        _group[p.A][p.B] = clip;
                        if (clip != null) _groupCount[p.A]++;
                        break;
                    case 2:
                        _bgm[p.A] = clip;
                        // Set once any track loads, and never cleared.
                        if (clip != null) AnyBgm = true;
                        break;
                    case 3: _override[p.A] = clip; break;
                }
                _pending.RemoveAt(i);
            }
        }

        public AudioClip Get(ClipId id) { return _single[(int)id]; }
        public AudioClip Bgm(BgmTrack t) { return t == BgmTrack.None ? null : _bgm[(int)t]; }
        public AudioClip Override(ProcSound s) { return _override[(int)s]; }

        // Gaps from missing files are packed out on the fly rather than compacted at load.
        public AudioClip Pick(ClipGroup g, ref Mulberry32 rng)
        {
            int gi = (int)g;
            int n = _groupCount[gi];
            if (n <= 0) return null;

            AudioClip[] arr = _group[gi];
            if (n == arr.Length) return arr[rng.NextInt(n)];

            // Example: four slots with slot 1 missing gives n = 3. A draw of 2 counts down at slot
            // 0, passes null slot 1, counts down at slot 2 and returns slot 3.
            int want = rng.NextInt(n);
            for (int i = 0; i < arr.Length; i++)
            {
                if (arr[i] == null) continue;
                if (want == 0) return arr[i];
                want--;
            }
            return null;
        }

        public AudioClip At(ClipGroup g, int index)
        {
            AudioClip[] arr = _group[(int)g];
            // The unsigned cast turns a negative index into a huge value, so one comparison
            // rejects both ends. At and Length need BeginLoad to have allocated the group.
            return (uint)index < (uint)arr.Length ? arr[index] : null;
        }

        public int Length(ClipGroup g) { return _group[(int)g].Length; }
    }
}
