/*
 * Bakes the synthesized sounds on a worker task and turns the results into Unity clips in bounded
 * batches. BeginBake sizes one clip and gain slot per variant, then starts a task for the sounds
 * in ORDER, plus the pad chords if BakePads asked for them. Each task pushes finished PCM through
 * a concurrent queue that Poll drains. Ready becomes true once every ORDER variant has arrived,
 * pads excluded. Pick and At return a clip together with the makeup gain it was baked with.
 */
using System.Collections.Concurrent;
using System.Threading.Tasks;
using FenleZo.Core;
using UnityEngine;

namespace FenleZo.Audio
{
    // Procedurally synthesized sounds. The synthesis runs on a background thread into float
    // arrays; the clips are created on the main thread in Poll, a few per frame.
    public sealed class ProcClipBank
    {
        /// <summary>
        /// Pads are baked apart from ORDER, only after BakePads is called, and do not count toward
        /// Ready.
        /// </summary>
        static readonly ProcSound[] PADS = { ProcSound.PadDay, ProcSound.PadNight };

        static readonly ProcSound[] ORDER =
        {
            ProcSound.Footstep,
            ProcSound.GatherWood, ProcSound.GatherOre, ProcSound.GatherStone,
            ProcSound.FellWood,   ProcSound.FellStone,
            ProcSound.BuildWood,  ProcSound.BuildStone, ProcSound.BuildMetal,
            ProcSound.FenceWood,  ProcSound.FenceStone, ProcSound.FenceMetal,
            ProcSound.RollWood,   ProcSound.RollStone,  ProcSound.RollMetal,
            ProcSound.Crackle, ProcSound.Clash,
            ProcSound.Growl, ProcSound.Bird, ProcSound.Cricket, ProcSound.Owl,
            ProcSound.FireBed, ProcSound.MonsterDrone,
        };

        readonly AudioClip[][] _clips = new AudioClip[(int)ProcSound.Count][];
        readonly float[][]     _gain  = new float[(int)ProcSound.Count][];
        /// <summary>
        /// Clips received per sound. A task enqueues variants in ascending order through a FIFO
        /// queue, so slots 0 to _have-1 are the filled ones.
        /// </summary>
        readonly int[]         _have  = new int[(int)ProcSound.Count];
        readonly ConcurrentQueue<Baked> _q = new ConcurrentQueue<Baked>();

        struct Baked
        {
            public ProcSound S;
            public int V;
            public float[] Pcm;
            public float Gain;
            public bool Loop;
        }

        bool _started;

        public bool Ready { get; private set; }
        public bool PadsRequested { get; private set; }

        int _sr = WebAudioDsp.SR;

        public void BeginBake(int sampleRate)
        {
            // Once.
            if (_started) return;
            _started = true;
            _sr = sampleRate;
            for (int i = 0; i < (int)ProcSound.Count; i++)
            {
                int n = ProcSynth.VariantCount((ProcSound)i);
                _clips[i] = new AudioClip[n];
                _gain[i] = new float[n];
            }
            RunBake(ORDER);
            // Catches a BakePads call made before BeginBake, which only set the flag.
            if (PadsRequested) RunBake(PADS);
        }

        public void BakePads() { if (!PadsRequested) { PadsRequested = true; if (_started) RunBake(PADS); } }

        void RunBake(ProcSound[] order)
        {
            // Copied to locals so the task reads the rate fixed at start.
            int sr = _sr; var q = _q;
            Task.Run(() =>
            {
                for (int o = 0; o < order.Length; o++)
                {
                    ProcSound s = order[o];
                    int n = ProcSynth.VariantCount(s);
                    for (int v = 0; v < n; v++)
                    {
                        ProcPcm p = ProcSynth.Bake(s, v, sr);
                        q.Enqueue(new Baked { S = s, V = v, Pcm = p.Data, Gain = p.Gain, Loop = p.Loop });
                    }
                }
            });
        }

        public void Poll(int maxPerFrame)
        {
            int done = 0;
            Baked b;
            while (done < maxPerFrame && _q.TryDequeue(out b))
            {
                AudioClip clip = AudioClip.Create(ClipName(b.S, b.V), b.Pcm.Length, 1, _sr, false);
                clip.SetData(b.Pcm, 0);
                _clips[(int)b.S][b.V] = clip;
                _gain[(int)b.S][b.V] = b.Gain;
                _have[(int)b.S]++;
                done++;
            }

            // An empty queue can still mean a task is mid-bake, so readiness is decided by
            // counting received variants; once true it is not checked again.
            if (!Ready && _q.IsEmpty)
            {
                bool all = true;
                for (int i = 0; i < ORDER.Length; i++)
                    if (_have[(int)ORDER[i]] < ProcSynth.VariantCount(ORDER[i])) all = false;
                Ready = all;
            }
        }

        static string ClipName(ProcSound s, int v)
        {
            return "proc_" + s + "_" + v;
        }

        public AudioClip Pick(ProcSound s, ref Mulberry32 rng, out float gain)
        {
            int i = (int)s, n = _have[i];
            gain = 1f;
            if (n <= 0) return null;
            AudioClip[] arr = _clips[i];
            // A single variant skips the draw, so the generator is not advanced.
            int at = n == 1 ? 0 : rng.NextInt(n);
            gain = _gain[i][at];
            return arr[at];
        }

        public AudioClip At(ProcSound s, int variant, out float gain)
        {
            int i = (int)s;
            AudioClip[] arr = _clips[i];
            gain = 1f;
            // Before BeginBake arr is null. For a variant not yet received the clip is null and
            // the gain reads 0.
            if (arr == null || (uint)variant >= (uint)arr.Length) return null;
            gain = _gain[i][variant];
            return arr[variant];
        }
    }
}
