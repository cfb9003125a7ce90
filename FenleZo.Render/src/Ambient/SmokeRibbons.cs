using System.Collections.Generic;
using FenleZo.Core;
using UnityEngine;

namespace FenleZo.Render.Ambient
{
    /// <summary>
    /// Billowing smoke plumes rising from structures in one instanced draw, drifting
    /// with the wind. Each plume is a small set of soft puffs, each forming, expanding,
    /// rising and drifting away from its emitter.
    /// </summary>
    public sealed class SmokeRibbons
    {
        // ---- plume geometry --------------------------------------------------
        private const float LEN = 2.1f;                  // render height of a unit plume (TS parity)
        private const float SEG_LIFE = 2.7f;             // a young puff's whole rise, seconds
        /// <summary>
        /// One puff is emitted every 2.7/38, about 0.071 s, so a steady plume holds about 38 puffs.
        /// </summary>
        private const int SEG_PER_PLUME = 38;            // the shared per-plume puff budget
        private const int MAX_INST = 900;                // instanced puffs

        // ---- puffy billow growth --------------------------------------------
        private const float RISE_JITTER = 0.12f;         // sine sway amplitude of a puff
        /// <summary>Hard per-plume ceiling for the emit loop, so a long frame cannot
        /// emit an unbounded number of puffs at once.</summary>
        private const int SEG_CAP = 42;

        public const float DEFAULT_HEIGHT = 3.4f;
        public const float DEFAULT_WIDTH = 0.34f;
        public const float DEFAULT_OPACITY = 0.5f;
        public const int DEFAULT_COLOR = 0xF2EFE8;

        private sealed class Plume
        {
            // Fixed puff storage; expired puffs are swap-removed.
            public readonly Seg[] Segs = new Seg[SEG_CAP];
            public int N;                               // live puff count
            public float EmitAcc;
            public bool Touched;
            public float Vis;
            public float TargetOpacity;
            public float Bx, By, Bz;
            public float Height;
            public float Width;
            public Vector3 Color;
        }

        private struct Seg
        {
            public float Age;
            public float Life;
            public float Sx, Sz;                     // local drift since spawn
            public float Seed;
            public float Rise;                       // per-puff rise-rate factor
        }

        private readonly Dictionary<int, Plume> _active = new Dictionary<int, Plume>(16);
        private readonly Stack<Plume> _pool = new Stack<Plume>(16);
        private readonly List<int> _dead = new List<int>(8);

        // ---- rendering -------------------------------------------------------
        private GraphicsBuffer _buf;
        private Mesh _mesh;
        private Material _mat;
        private MaterialPropertyBlock _mpb;
        private RenderParams _rp;
        private readonly PuffInstance[] _cpu = new PuffInstance[MAX_INST];
        private bool _ready;
        private Mulberry32 _rng = Rng.Mulberry(20260709u);

        public SmokeRibbons()
        {
            _mesh = AmbientMeshes.BuildSmokePuffMesh();
            _mat = AmbientShaders.NewMaterial("FenleZo/SmokePuff", "RF_SmokePuff");
            if (_mat == null) return;
            // Stride 48 bytes must match the PuffInstance layout the smoke shader reads.
            _buf = new GraphicsBuffer(GraphicsBuffer.Target.Structured, MAX_INST, 48);
            _mpb = new MaterialPropertyBlock();
            _mpb.SetBuffer(AmbientShaders.ID_PuffBuf, _buf);
            _rp = new RenderParams(_mat)
            {
                matProps = _mpb,
                shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off,
                receiveShadows = false,
                lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off,
                reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off,
                worldBounds = new Bounds(Vector3.zero, Vector3.one * 200f),
                layer = 0,
            };
            _ready = true;
        }

        public void Dispose()
        {
            _buf?.Release(); _buf = null;
            if (_mesh != null) { Object.Destroy(_mesh); _mesh = null; }
            if (_mat != null) { Object.Destroy(_mat); _mat = null; }
            _active.Clear();
            _pool.Clear();
            _ready = false;
        }

        private float Rnd() { return (float)_rng.NextDouble(); }

        /// <summary>Flag every plume untouched at the top of a frame's Show() pass.</summary>
        public void BeginFrame()
        {
            // Plumes not shown again before Update fade to zero and are then returned to the pool.
            foreach (KeyValuePair<int, Plume> kv in _active) kv.Value.Touched = false;
        }

        /// <summary>Ensure plume <paramref name="id"/> exists and is fresh. Emitter stays
        /// anchored at its own (wx, wy, wz); opacity fades toward target when touched.</summary>
        public void Show(int id, float wx, float wy, float wz,
            float height = DEFAULT_HEIGHT, float width = DEFAULT_WIDTH, float opacity = DEFAULT_OPACITY, int color = DEFAULT_COLOR, float sway = 0f)
        {
            if (!_ready) return;
            Plume p;
            if (!_active.TryGetValue(id, out p))
            {
                // Pooled plumes may hold old puffs, so the count, emit timer and visibility are
                // reset here.
                p = _pool.Count > 0 ? _pool.Pop() : new Plume();
                p.N = 0;
                p.EmitAcc = 0f;
                p.Vis = 0f;
                _active[id] = p;
            }
            p.Touched = true;
            p.Bx = wx; p.By = wy; p.Bz = wz;
            p.Height = height; p.Width = width;
            p.TargetOpacity = opacity;
            p.Color = new Vector3(((color >> 16) & 0xff) / 255f, ((color >> 8) & 0xff) / 255f, (color & 0xff) / 255f);
        }

        /// <summary>Advance all plumes, then submit. Call once per render frame.</summary>
        public void Update(float dt, float windX, float windZ, float windStrength)
        {
            if (!_ready) return;
            // A zero or negative dt is treated as one 60 Hz frame, so smoke still moves when
            // paused.
            if (dt <= 0f) dt = 1f / 60f;

            // Ground wind strength is clamped to 0.35 to 3, so smoke always drifts a little even
            // in calm air.
            float mul = Mathf.Max(0.35f, Mathf.Min(windStrength, 3f));
            float wx = windX * mul, wz = windZ * mul;
            // Separate high-altitude wind for the drift near the top.
            WindSystem winds = WindSystem.I;
            Vector2 aloft = winds != null ? winds.AloftDir : new Vector2(1f, 0f);
            float aloftStrength = winds != null ? winds.AloftStrength : 0.95f;
            float mulT = Mathf.Max(0.5f, Mathf.Min(aloftStrength, 5f));
            float wxT = aloft.x * mulT, wzT = aloft.y * mulT;
            float wlen = Mathf.Sqrt(wx * wx + wz * wz);
            // invMul is at least 0.15 and grows with wind speed, increasing sway speed and
            // amplitude.
            float invMul = Mathf.Max(0.15f, wlen);
            // Sway runs perpendicular to the ground wind; with no wind there is no sway axis and
            // sway is zero.
            float nx = wlen != 0f ? (-wz / wlen) : 0f, nz = wlen != 0f ? (wx / wlen) : 0f;

            int n = 0;
            _dead.Clear();
            foreach (KeyValuePair<int, Plume> kv in _active)
            {
                Plume p = kv.Value;
                float target = p.Touched ? p.TargetOpacity : 0f;
                // Visibility eases toward its target at 3 per second, capped so a long frame
                // cannot overshoot.
                p.Vis += (target - p.Vis) * Mathf.Min(1f, dt * 3.0f);

                // Emit puffs at the plume base; SEG_CAP bounds the loop.
                if (p.Touched && p.Vis > 0.001f)
                {
                    p.EmitAcc += dt;
                    while (p.EmitAcc >= SEG_LIFE / SEG_PER_PLUME && p.N < SEG_CAP)
                    {
                        p.EmitAcc -= SEG_LIFE / SEG_PER_PLUME;
                        p.Segs[p.N++] = new Seg
                        {
                            Age = 0f,
                            Life = SEG_LIFE * (0.88f + Rnd() * RISE_JITTER * 2f),
                            Sx = 0f, Sz = 0f,
                            Seed = Rnd() * 6.2831855f,
                            Rise = 0.88f + Rnd() * RISE_JITTER * 2f,
                        };
                    }
                }

                // Age, expire, drift (ground wind at the base, blending to the wind aloft at the top)
                for (int i = p.N - 1; i >= 0; i--)
                {
                    ref Seg sg = ref p.Segs[i];
                    sg.Age += dt;
                    // Swap-remove with the last puff; walking backward means the moved puff was
                    // already aged this frame.
                    if (sg.Age >= sg.Life) { p.Segs[i] = p.Segs[--p.N]; continue; }
                    float t01 = sg.Age / sg.Life;
                    // Drift speeds up from 0.55 to 1.45 times with age, bending the plume over as
                    // it rises.
                    float k = 0.55f + t01 * 0.9f;
                    sg.Sx += Mathf.Lerp(wx, wxT, t01) * dt * k;
                    sg.Sz += Mathf.Lerp(wz, wzT, t01) * dt * k;
                }

                // A plume is freed only after it is hidden, fully faded and out of puffs, so smoke
                // finishes rising after its source stops.
                if (!p.Touched && p.Vis < 0.02f && p.N == 0) { _dead.Add(kv.Key); continue; }

                // Expand each segment's geometry into its puff instance
                float s = p.Height * LEN;
                for (int i = 0; i < p.N; i++)
                {
                    // Puffs past MAX_INST are not drawn this frame but keep aging.
                    if (n >= MAX_INST) break;
                    ref Seg sg = ref p.Segs[i];
                    float t = sg.Age / sg.Life;                 // 0 base -> 1 tip
                    float y = p.By + t * s * sg.Rise;
                    float sway = Mathf.Sin(sg.Age * (2.2f + invMul * 1.6f) + sg.Seed) * (RISE_JITTER + invMul * 0.5f) * t;
                    float px = p.Bx + sg.Sx + nx * sway;
                    float pz = p.Bz + sg.Sz + nz * sway;
                    // Puff radius grows with age; the per-puff seed gives each an uneven, lumpy shape.
                    float scale = 0.9f + 0.28f * Mathf.Sin(sg.Seed * 3.1f);
                    float rad = p.Width * (0.95f + t * 1.5f) * scale;

                    float rx = rad * (0.92f + 0.24f * Mathf.Sin(sg.Seed));
                    float ry = rad * (0.9f + t * 0.45f) * (0.92f + 0.22f * Mathf.Sin(sg.Seed * 2.3f));
                    float rzs = rad * (0.92f + 0.24f * Mathf.Cos(sg.Seed * 1.7f));
                    float yawSeed = sg.Seed;

                    // Alpha fades in quickly, then fades out over the second half of life
                    float lifeF = Mathf.Min(1f, t / 0.1f) * (1f - Mathf.Max(0f, (t - 0.5f) / 0.5f));
                    // Visibility is boosted 1.7 times and capped at 1, so the default 0.5 opacity
                    // reaches 0.85.
                    float alpha = Mathf.Min(1f, p.Vis * 1.7f) * Mathf.Max(0f, lifeF);

                    _cpu[n++] = new PuffInstance
                    {
                        Pos = new Vector3(px, y, pz),
                        RotY = yawSeed,
                        Scale = new Vector3(rx, ry, rzs),
                        Alpha = alpha,
                        Color = p.Color,
                    };
                }
            }

            // Removal waits until after the loop because the dictionary cannot change during
            // enumeration.
            for (int i = 0; i < _dead.Count; i++)
            {
                Plume pr;
                if (_active.TryGetValue(_dead[i], out pr)) { _active.Remove(_dead[i]); _pool.Push(pr); }
            }

            if (n <= 0) return;

            _buf.SetData(_cpu, 0, 0, n);
            _rp.worldBounds = ComputeBounds();
            Graphics.RenderMeshPrimitives(in _rp, _mesh, 0, n);
        }

        public void EndFrame() { } // submission happens inside Update

        private Bounds ComputeBounds()
        {
            bool any = false;
            float minX = 0f, maxX = 0f, minZ = 0f, maxZ = 0f, minY = 0f, maxY = 0f;
            foreach (KeyValuePair<int, Plume> kv in _active)
            {
                Plume p = kv.Value;
                // Padding is fixed per plume and does not grow with drift distance.
                float pad = p.Width * 4f + 6f;               // generous: wide plumes + mesh outline
                float yTop = p.By + p.Height * LEN + 2f;
                if (!any)
                {
                    minX = p.Bx - pad; maxX = p.Bx + pad;
                    minZ = p.Bz - pad; maxZ = p.Bz + pad;
                    minY = p.By - 1f; maxY = yTop;
                    any = true;
                }
                else
                {
                    if (p.Bx - pad < minX) minX = p.Bx - pad;
                    if (p.Bx + pad > maxX) maxX = p.Bx + pad;
                    if (p.Bz - pad < minZ) minZ = p.Bz - pad;
                    if (p.Bz + pad > maxZ) maxZ = p.Bz + pad;
                    if (p.By - 1f < minY) minY = p.By - 1f;
                    if (yTop > maxY) maxY = yTop;
                }
            }
            // With no plumes the unit bounds are returned.
            if (!any) return new Bounds(Vector3.zero, Vector3.one);
            var center = new Vector3((minX + maxX) * 0.5f, (minY + maxY) * 0.5f, (minZ + maxZ) * 0.5f);
            var size = new Vector3(maxX - minX + 8f, maxY - minY + 8f, maxZ - minZ + 8f);
            return new Bounds(center, size);
        }
    }
}
