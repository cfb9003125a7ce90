/*
 * Animates and draws the ambient creatures around the camera: butterflies, drifting pollen, night
 * fireflies and an occasional meteor. Update is called each frame with the camera's ground-plane
 * centre. On the first call it places every creature, then it eases three fade levels toward
 * targets set by hour, weather and season. It steps each population on the CPU and copies the
 * result into per-population structured buffers. Fireflies and the meteor share one additive
 * buffer and are drawn after both have filled it. Static accessors expose the butterflies most
 * recently written by the last constructed instance.
 */
using System;
using FenleZo.Core;
using FenleZo.Sim;
using FenleZo.World;
using UnityEngine;
using UnityEngine.Rendering;
using Random = UnityEngine.Random;

namespace FenleZo.Render.Ambient
{
    // AmbientLife — the world's small living things, in one class with one GPU path:
    //   Butterflies — cruise over the meadow, seek out flowers and settle on them for a while.
    //   Pollen      — lazy drifting motes carried by the wind.
    //   Fireflies   — night only: a soft blinking glow over the grass,
    //                 plus an occasional meteor crossing the sky.
    //
    // Motion runs on the CPU; each population is uploaded to one structured buffer and
    // drawn with ONE RenderMeshPrimitives call (one mesh, one material, one
    // MaterialPropertyBlock per population).
    //
    //   Butterflies  = 10                            (mobile: 5)
    //   Pollen       = 48                            (mobile: 24)
    //   Fireflies    = 26 + 1 meteor * 2             (mobile: 13)
    public sealed class AmbientLife
    {
        // ──────────────────────────────────────────── knobs
        const int   BFLY_N = 10, POLLEN_N = 48, FIREFLY_N = 26;
        /// <summary>
        /// Spawn radii in tiles around the camera. A sample lands between 2 and 2 + R tiles away,
        /// so butterflies use 2..17.
        /// </summary>
        const float BFLY_R = 15.0f, POLLEN_R = 16.0f, FIREFLY_R = 13.0f;
        /// <summary>
        /// Number of random samples PickFlowerSpot scores before choosing a spot.
        /// </summary>
        const int BFLY_FLOWER_TRIES = 5;
        // Chance that a butterfly reaching its target settles there: high on a flower,
        // low on plain ground.
        const float BFLY_PERCH_P_FLOWER = 0.70f;
        const float BFLY_PERCH_P_PLAIN = 0.12f;

        // Firefly placement: most fireflies look for a low shore or wetland spot.
        const int FIREFLY_SHORE_TRIES = 6;
        /// <summary>
        /// A roll at or above 0.75 sends the remaining quarter of fireflies straight to PickLand.
        /// </summary>
        const float FIREFLY_SHORE_FRAC = 0.75f, FIREFLY_SHORE_BAND = 2.2f;

        /// <summary>
        /// Global toggles, read on every placement or frame. Turning PlaceByHabitat off reduces
        /// both butterfly and firefly placement to plain land picks.
        /// </summary>
        public static bool PlaceByHabitat = true;
        public static bool ButterflyFlowers = true;
        public static bool FireflyWaterside = true;
        /// <summary>
        /// When false, butterflies draw with BFLY_WING_FLAT, which has zero Y scale, and with shade
        /// and pattern at 0.
        /// </summary>
        public static bool ButterflyShaped = true;

        /// <summary>
        /// Reads the instance most recently constructed. It is 0 when there is none, or while
        /// butterflies are faded out, because UpdateButterflies then sets _bfLive to 0.
        /// </summary>
        public static int ButterflyCount
        {
            get { var b = _live; return b == null ? 0 : b._bfLive; }
        }

        /// <summary>
        /// The X half-extent 0.20 doubled, giving a span of 0.4.
        /// </summary>
        public static float ButterflyWingSpan { get { return BFLY_WING_SCALE.x * 2f; } }

        /// <summary>
        /// Returns the pose written to _bfCpu on the last UpdateButterflies call, including sway
        /// and the perch or cruise height. Indices run from 0 to ButterflyCount - 1.
        /// </summary>
        public static bool TryGetButterfly(int i, out Vector3 pos, out float yaw, out float flap)
        {
            var b = _live;
            if (b == null || i < 0 || i >= b._bfLive) { pos = Vector3.zero; yaw = 0f; flap = 0f; return false; }
            ref WingInstance w = ref b._bfCpu[i];
            pos = w.Pos; yaw = w.Yaw; flap = w.Flap;
            return true;
        }

        /// <summary>
        /// Linear scan by squared planar-and-height distance. On ties the lower index wins. Returns
        /// false when no butterfly is live.
        /// </summary>
        public static bool TryGetNearestButterfly(Vector3 from, out Vector3 pos, out float yaw, out float flap)
        {
            pos = Vector3.zero; yaw = 0f; flap = 0f;
            var b = _live; if (b == null) return false;
            int idx = -1; float best = float.MaxValue;
            for (int i = 0; i < b._bfLive; i++)
            {
                float dSq = (b._bfCpu[i].Pos - from).sqrMagnitude;
                if (dSq < best) { best = dSq; idx = i; }
            }
            return idx >= 0 && TryGetButterfly(idx, out pos, out yaw, out flap);
        }

        /// <summary>
        /// World seed passed to WorldGen and GrassCellBuilder, so every height, biome and flower
        /// lookup matches the generated terrain.
        /// </summary>
        readonly int    _seed;

        // ──────────────────────────────────────────── state
        struct Butterfly
        {
            public float X, Y;                 // world tile coords (0.5 = tile centre)
            /// <summary>
            /// Current steering target in tile coords. While perched on a flower, X/Y slide toward
            /// it.
            /// </summary>
            public float Tx, Ty;
            /// <summary>
            /// Cruise height above the grass tuft tops, fixed per butterfly in 0.12..0.62.
            /// </summary>
            public float AltOverGrass;
            public float Phase, Flap, Bob;
            public float Speed, PerchT, Land;  // Land: 0 airborne .. 1 settled
            public float WanderT, Yaw;
            public Vector3 Color;
            public bool   OnFlower;
        }

        /// <summary>
        /// Active butterfly count, fixed by Init: 10, or CeilToInt(5.0) = 5 on mobile.
        /// </summary>
        int _bfN;
        /// <summary>
        /// Eased 0..1 visibility. It also serves as the shader alpha, and at 0.02 or below
        /// butterflies stop updating and drawing.
        /// </summary>
        float _bflyFade;
        // Body height above the ground once fully settled.
        static float BflyPerchY { get { return 0.24599999f; } }
        /// <summary>
        /// Fixed-capacity pools sized for the desktop counts. Only the first _bfN, _pollenN or _ffN
        /// entries are used.
        /// </summary>
        readonly Butterfly[] _bf = new Butterfly[BFLY_N];

        int _pollenN; float _pollenFade;
        /// <summary>
        /// Packed x, height, z triples, one per mote. The first and third entries map to world x
        /// and z.
        /// </summary>
        readonly float[] _pollenPos = new float[POLLEN_N * 3];
        readonly float[] _pollenPh  = new float[POLLEN_N];

        int _ffN; float _ffFade;
        /// <summary>
        /// Same xyz packing as pollen. _ffVel holds planar (x, z) velocity pairs and _ffPh holds
        /// per-firefly phase offsets.
        /// </summary>
        readonly float[] _ffPos = new float[FIREFLY_N * 3];
        readonly float[] _ffVel = new float[FIREFLY_N * 2];
        readonly float[] _ffPh  = new float[FIREFLY_N];

        // Meteor (night only): two crossed quads streaking across the sky on irregular gaps.
        bool    _meteorOn;
        Vector3 _meteorPos, _meteorDir;
        Quaternion _meteorRot;           // turns the card's +X onto the direction of motion
        /// <summary>
        /// _meteorT counts up to _meteorLife while a meteor is on. _meteorTimer counts down to the
        /// next spawn.
        /// </summary>
        float _meteorSpeed, _meteorT, _meteorLife, _meteorTimer;

        /// <summary>
        /// Fixed seed, independent of worldSeed, so the draw order of Rnd calls determines every
        /// placement.
        /// </summary>
        Mulberry32 _rng = Rng.Mulberry(20260703u);
        /// <summary>
        /// Camera centre in tile coords, stored each Update before anything is placed. _t is
        /// accumulated clamped time that drives every sine.
        /// </summary>
        float _camCx, _camCy, _t;
        bool _inited;
        /// <summary>
        /// Number of entries in _bfCpu written this frame. The static accessors bound their reads
        /// by it.
        /// </summary>
        int _bfLive;

        // ──────────────────────────────────────────── GPU state
        static readonly int[]  BFLY_COLORS = { 0xFFF2F8, 0xFFD9E8, 0xFFF3B8, 0xD9E8FF, 0xF3D9FF, 0xFFE0B8, 0xFFA54A };
        /// <summary>
        /// Hex unpacks 0xRRGGBB into 0..1 RGB.
        /// </summary>
        static readonly Vector3 BFLY_BODY_COLOR = Hex(0x3A3230);

        /// <summary>
        /// Wing and body scales for the butterfly mesh instance. BFLY_WING_FLAT zeroes Y for the
        /// flat variant.
        /// </summary>
        static readonly Vector3 BFLY_BODY_SCALE = new Vector3(0.030f, 0.030f, 0.14f);
        static readonly Vector3 BFLY_WING_SCALE = new Vector3(0.20f, 0.20f, 0.28f);
        static readonly Vector3 BFLY_WING_FLAT  = new Vector3(0.20f, 0.00f, 0.28f);
        const float BFLY_SHADE = 0.85f, BFLY_PATTERN = 1f;

        static readonly Vector3 POLLEN_RGB = new Vector3(1.0f, 0.9882353f, 0.9411765f);
        const float POLLEN_SIZE = 0.085f;
        /// <summary>
        /// Range for AltOverGrass.
        /// </summary>
        const float BFLY_OVER_MIN = 0.12f, BFLY_OVER_MAX = 0.62f;

        /// <summary>
        /// Firefly core and rim colours, scaled per frame by the glow shade. The rim alpha is
        /// always 0.
        /// </summary>
        static readonly Vector3 FF_RGB_IN  = new Vector3(0.84705883f, 1.0f, 0.54901963f);
        static readonly Vector3 FF_RGB_OUT = new Vector3(0.7058824f, 1.0f, 0.3137255f);
        const float FF_SIZE_BASE = 0.155f, FF_SIZE_PULSE = 0.111f;
        /// <summary>
        /// Meteor card length and width, passed as the point instance's Sx and Sy.
        /// </summary>
        const float METEOR_LEN = 8.0f, METEOR_W = 0.24f;

        /// <summary>
        /// Land eases at up to 2.6 per second toward 0 or 1. Rest flap is the slow phase rate used
        /// while perched.
        /// </summary>
        const float BFLY_LAND_RATE = 2.6f, BFLY_REST_FLAP_SPD = 1.7f;

        readonly WingInstance[] _bfCpu = new WingInstance[BFLY_N];
        readonly PointInstance[] _pollenCpu = new PointInstance[POLLEN_N];
        /// <summary>
        /// Holds up to 26 fireflies plus the meteor's two crossed quads.
        /// </summary>
        readonly PointInstance[] _addCpu = new PointInstance[FIREFLY_N + 2];

        /// <summary>
        /// Each buffer element is 80 bytes, so the instance structs uploaded with SetData must keep
        /// that size.
        /// </summary>
        GraphicsBuffer _bfBuf, _pollenBuf, _addBuf;
        Mesh _wingMesh, _quadMesh;
        Material _wingMat, _pollenMat, _addMat;
        MaterialPropertyBlock _bfMpb, _pollenMpb, _addMpb;
        RenderParams _bfRp, _pollenRp, _addRp;
        bool _ready;

        /// <summary>
        /// The instance served by the static accessors: the last one constructed, until that one is
        /// disposed.
        /// </summary>
        static AmbientLife _live;

        /// <summary>
        /// Sets _live and the first meteor delay (14..36 s) before the GPU setup. If any material
        /// comes back null, it returns early with _ready false and no buffers, and Update then does
        /// nothing.
        /// </summary>
        public AmbientLife(int worldSeed)
        {
            _seed = worldSeed;
            _live = this;
            _meteorTimer = 14f + Rnd() * 22f;
            _wingMesh = AmbientMeshes.BuildButterflyMesh();
            _quadMesh = AmbientMeshes.BuildQuadMesh("RF_AmbientPointQuad");
            _wingMat = AmbientShaders.NewMaterial("FenleZo/AmbientWing", "RF_Butterfly");
            _pollenMat = AmbientShaders.NewMaterial("FenleZo/AmbientPoint", "RF_Pollen");
            _addMat = AmbientShaders.NewMaterial("FenleZo/AmbientPoint", "RF_FireflyMeteor");
            if (_wingMat == null || _pollenMat == null || _addMat == null)
                return;
            AmbientShaders.SetAlphaBlend(_pollenMat);
            AmbientShaders.SetAdditiveBlend(_addMat);
            _bfBuf = new GraphicsBuffer(GraphicsBuffer.Target.Structured, BFLY_N, 80);
            _pollenBuf = new GraphicsBuffer(GraphicsBuffer.Target.Structured, POLLEN_N, 80);
            _addBuf = new GraphicsBuffer(GraphicsBuffer.Target.Structured, FIREFLY_N + 2, 80);
            _bfMpb = new MaterialPropertyBlock(); _bfMpb.SetBuffer(AmbientShaders.ID_WingBuf, _bfBuf);
            _pollenMpb = new MaterialPropertyBlock(); _pollenMpb.SetBuffer(AmbientShaders.ID_PointBuf, _pollenBuf);
            _addMpb = new MaterialPropertyBlock(); _addMpb.SetBuffer(AmbientShaders.ID_PointBuf, _addBuf);
            _bfRp = MakeRp(_wingMat, _bfMpb);
            _pollenRp = MakeRp(_pollenMat, _pollenMpb);
            _addRp = MakeRp(_addMat, _addMpb);
            _ready = true;
        }

        /// <summary>
        /// The 200-unit bounds are only a starting value; each draw replaces worldBounds with a box
        /// around the camera. Shadows and probes are off for all three populations.
        /// </summary>
        static RenderParams MakeRp(Material m, MaterialPropertyBlock mpb)
        {
            return new RenderParams(m)
            {
                matProps = mpb,
                shadowCastingMode = ShadowCastingMode.Off, receiveShadows = false,
                lightProbeUsage = LightProbeUsage.Off, reflectionProbeUsage = ReflectionProbeUsage.Off,
                worldBounds = new Bounds(Vector3.zero, Vector3.one * 200f), layer = 0,
            };
        }

        /// <summary>
        /// Frees the buffers, meshes and materials, and clears _live only if it still points here,
        /// so a newer instance stays reachable. _ready false turns later Update calls into no-ops.
        /// </summary>
        public void Dispose()
        {
            if (_live == this) _live = null;
            _bfBuf?.Release(); _bfBuf = null;
            _pollenBuf?.Release(); _pollenBuf = null;
            _addBuf?.Release(); _addBuf = null;
            if (_wingMesh != null) { UnityEngine.Object.Destroy(_wingMesh); _wingMesh = null; }
            if (_quadMesh != null) { UnityEngine.Object.Destroy(_quadMesh); _quadMesh = null; }
            if (_wingMat != null) { UnityEngine.Object.Destroy(_wingMat); _wingMat = null; }
            if (_pollenMat != null) { UnityEngine.Object.Destroy(_pollenMat); _pollenMat = null; }
            if (_addMat != null) { UnityEngine.Object.Destroy(_addMat); _addMat = null; }
            _ready = false;
        }

        /// <summary>
        /// Single source of randomness for all placement and motion choices.
        /// </summary>
        float Rnd() { return (float)_rng.NextDouble(); }

        /// <summary>
        /// World y of the terrain at tile coords. Heights below 3 are raised to 3, so anything over
        /// water sits at that floor level instead of on the lake bed.
        /// </summary>
        float GroundY(float x, float y)
        {
            return Mathf.Max((float)WorldGen.RenderHeightAt(_seed, x, y), 3f) * RenderConst.HEIGHT_UNIT;
        }

        // Land test: terrain above the water level.
        bool IsLand(float x, float y)
        {
            // Compares raw render height against 3.1, slightly above GroundY's floor of 3.
            return WorldGen.RenderHeightAt(_seed, x, y) > 3.1;
        }

        /// <summary>
        /// Up to six random samples in a ring 2..2 + r tiles from the camera, stopping at the first
        /// land hit. If none is land, the last sample is returned, water or not.
        /// </summary>
        void PickLand(float r, out float px, out float py)
        {
            float bx = _camCx, by = _camCy;
            for (int tries = 0; tries < 6; tries++)
            {
                float a = Rnd() * Mathf.PI * 2f, d = 2f + Rnd() * r;
                bx = _camCx + Mathf.Cos(a) * d; by = _camCy + Mathf.Sin(a) * d;
                if (IsLand(bx, by)) break;
            }
            px = bx; py = by;
        }

        // Samples a few land points around the camera, keeps the cell with the highest
        // flower richness and asks for a flower spot inside it. Falls back to the best
        // sample, then to the first land sample.
        void PickFlowerSpot(float r, out float px, out float py, out bool onFlower)
        {
            // onFlower is true only when GrassCellBuilder returns an actual flower spot.
            onFlower = false;
            if (!PlaceByHabitat || !ButterflyFlowers)
            {
                PickLand(r, out px, out py);
                return;
            }
            // Drawn before the sampling loop, so it consumes one Rnd value even when no cell
            // qualifies.
            float fineRoll = Rnd();
            px = _camCx; py = _camCy;
            float idleX = px, idleY = py;
            bool anyLand = false;
            int bestScore = 0;
            int bestX = 0;
            int bestY = 0;
            float bestPx = px, bestPy = py;
            for (int tries = 0; tries < BFLY_FLOWER_TRIES; tries++)
            {
                float a = Rnd() * Mathf.PI * 2f, d = 2f + Rnd() * r;
                float sampleX = _camCx + Mathf.Cos(a) * d;
                float sampleY = _camCy + Mathf.Sin(a) * d;
                // px/py track the latest sample, so if no sample is land the last one is returned.
                px = sampleX; py = sampleY;
                if (!IsLand(sampleX, sampleY)) continue;
                if (!anyLand)
                {
                    idleX = sampleX;
                    idleY = sampleY;
                    anyLand = true;
                }
                int cx = Mathf.FloorToInt(sampleX);
                int cy = Mathf.FloorToInt(sampleY);
                int score = GrassCellBuilder.FlowerRichnessAt(_seed, cx, cy);
                // Strict maximum: equal scores keep the first candidate.
                if (score > bestScore)
                {
                    bestScore = score;
                    bestX = cx;
                    bestY = cy;
                    bestPx = sampleX;
                    bestPy = sampleY;
                }
            }
            // The spot search uses the best cell's integer coords plus fineRoll. When it finds
            // nothing, the best land sample in that cell is used instead.
            if (bestScore > 0 && GrassCellBuilder.TryFlowerSpot(_seed, bestX, bestY,
                    fineRoll, out float sx, out float sy))
            {
                px = sx;
                py = sy;
                onFlower = true;
            }
            else if (bestScore > 0)
            {
                px = bestPx;
                py = bestPy;
            }
            else if (anyLand)
            {
                px = idleX;
                py = idleY;
            }
        }

        /// <summary>
        /// Three quarters of calls search for shore. A land sample with raw height in (3.1, 5.2),
        /// or one in the Wetlands biome, is returned at once. Otherwise the first land sample is
        /// used, and failing that the last sample.
        /// </summary>
        void PickWaterside(float r, out float px, out float py)
        {
            if (!PlaceByHabitat || !FireflyWaterside || Rnd() >= FIREFLY_SHORE_FRAC)
            {
                PickLand(r, out px, out py);
                return;
            }

            px = _camCx; py = _camCy;
            float idleX = px, idleY = py;
            bool anyLand = false;
            for (int tries = 0; tries < FIREFLY_SHORE_TRIES; tries++)
            {
                float a = Rnd() * Mathf.PI * 2f, d = 2f + Rnd() * r;
                float bx = _camCx + Mathf.Cos(a) * d;
                float by = _camCy + Mathf.Sin(a) * d;
                px = bx; py = by;
                float h = (float)WorldGen.RenderHeightAt(_seed, bx, by);
                if (h <= 3.1f) continue;
                if (!anyLand) { idleX = bx; idleY = by; anyLand = true; }
                if (h < 5.2f ||
                    WorldGen.BiomeAt(_seed, bx, by) == BiomeType.Wetlands) return;
            }
            if (anyLand) { px = idleX; py = idleY; }
        }

        /// <summary>
        /// Runs once, on the first Update, after the camera centre is known, so every population
        /// spawns around it. Mobile halves each count with rounding up.
        /// </summary>
        void Init(bool mobile)
        {
            _inited = true;
            _bfN = mobile ? Mathf.CeilToInt(BFLY_N * 0.5f) : BFLY_N;
            for (int i = 0; i < _bfN; i++)
            {
                PickFlowerSpot(BFLY_R, out float x, out float y, out bool onFlower);
                _bf[i] = new Butterfly
                {
                    X = x, Y = y, Tx = x, Ty = y, OnFlower = onFlower,
                    AltOverGrass = BFLY_OVER_MIN + Rnd() * (BFLY_OVER_MAX - BFLY_OVER_MIN),
                    Phase = Rnd() * Mathf.PI * 2f,
                    Flap = 15f + Rnd() * 7f,
                    Bob = Rnd() * Mathf.PI * 2f,
                    Speed = 1.1f + Rnd() * 0.9f,
                    PerchT = 0f,
                    WanderT = 0.5f + Rnd() * 2f,
                    Yaw = Rnd() * Mathf.PI * 2f,
                    Color = Hex(BFLY_COLORS[i % BFLY_COLORS.Length])
                };
            }

            _pollenN = mobile ? Mathf.CeilToInt(POLLEN_N * 0.5f) : POLLEN_N;
            for (int i = 0; i < _pollenN; i++)
            {
                _pollenPos[i * 3]     = _camCx + (Rnd() * 2f - 1f) * POLLEN_R;
                // A placeholder height. Pollen only moves up or down from here until its ground
                // check triggers a respawn, while fireflies ease toward their hover height.
                _pollenPos[i * 3 + 1] = 2f;
                _pollenPos[i * 3 + 2] = _camCy + (Rnd() * 2f - 1f) * POLLEN_R;
                _pollenPh[i] = Rnd() * Mathf.PI * 2f;
            }

            _ffN = mobile ? Mathf.CeilToInt(FIREFLY_N * 0.5f) : FIREFLY_N;
            for (int i = 0; i < _ffN; i++)
            {
                PickWaterside(FIREFLY_R, out float x, out float y);
                _ffPos[i * 3]     = x;
                _ffPos[i * 3 + 1] = 2f;
                _ffPos[i * 3 + 2] = y;
                _ffPh[i] = Rnd() * Mathf.PI * 2f;
                float heading = Rnd() * Mathf.PI * 2f;
                // Fixed planar speed of 0.25..0.65 tiles/s. UpdateFireflies only rotates this
                // vector, so the speed never changes.
                float speed = 0.25f + Rnd() * 0.4f;
                _ffVel[i * 2]     = Mathf.Cos(heading) * speed;
                _ffVel[i * 2 + 1] = Mathf.Sin(heading) * speed;
            }
        }

        // ──────────────────────────────────────────── PUBLIC: per-frame tick
        public void Update(Sim.Sim sim, float dt, float camCx, float camCy)
        {
            // Init runs before the dt checks, so a first call with dt 0 still places everything.
            if (!_ready || sim == null) return;
            _camCx = camCx; _camCy = camCy;
            if (!_inited) Init(sim.Mobile);
            // Caps a long frame at 0.1 s so that steps, fades and respawn tests stay small.
            if (dt > 0.1f) dt = 0.1f;
            if (dt <= 0f) return;
            _t += dt;

            float hr = sim.Time.Hour;
            bool stormy = sim.Weather.Kind == WeatherKind.Rain || sim.Weather.Kind == WeatherKind.Storm;
            // warmth ramps from 0 at hour 6.8 to 1 at 7.8, then back to 0 between 17.8 and 18.8.
            float warmth = Smooth01((hr - 6.8f) / 1.0f) * (1f - Smooth01((hr - 17.8f) / 1.0f));
            // Afternoon and evening ramp up between 19.2 and 20.0, e.g. hour 19.6 gives 0.4/0.8 =
            // 0.5. Before noon it holds at 1 until 4.2 and reaches 0 at 5.2.
            float twi = hr >= 12f ? Smooth01((hr - 19.2f) / 0.8f) : (1f - Smooth01((hr - 4.2f) / 1.0f));
            // Rain or storm sends all three targets to 0. Butterflies are also scaled by the
            // season's bloom.
            float targetButterfly = stormy ? 0f : warmth * GrassSeason.Bloom;
            float targetPollen = stormy ? 0f : Smooth01((hr - 6.8f) / 1.0f) * (1f - Smooth01((hr - 19f) / 1.0f));
            float targetFirefly = stormy ? 0f : twi;
            // Exponential easing: at dt 0.1 each fade moves 16% of the way to its target.
            float fadeGain = Mathf.Min(1f, dt * 1.6f);
            _bflyFade += (targetButterfly - _bflyFade) * fadeGain;
            _pollenFade += (targetPollen - _pollenFade) * fadeGain;
            _ffFade += (targetFirefly - _ffFade) * fadeGain;

            // Butterflies and pollen draw inside their own methods. Fireflies fill _addCpu from 0,
            // the meteor appends after them, and only then is the shared buffer submitted.
            UpdateButterflies(dt);
            UpdatePollen(dt);
            int n = UpdateFireflies(dt);
            n = UpdateMeteor(dt, n);
            SubmitAdditive(n);
        }

        /// <summary>
        /// Steps each active butterfly as perched or wandering, converts tile coords to a world
        /// pose and writes it to _bfCpu at the same index. It then uploads and draws all of them in
        /// one instanced call.
        /// </summary>
        void UpdateButterflies(float dt)
        {
            // Faded out: no motion, no draw, and the static accessors report none.
            if (_bflyFade <= 0.02f) { _bfLive = 0; return; }
            Vector3 wingScale = ButterflyShaped ? BFLY_WING_SCALE : BFLY_WING_FLAT;
            float shade = ButterflyShaped ? BFLY_SHADE : 0f;
            float flat = ButterflyShaped ? 1f : 0f;
            float grassTip = GrassCellBuilder.TuftTopY;

            int outc = 0;
            for (int i = 0; i < _bfN; i++)
            {
                ref Butterfly b = ref _bf[i];
                // Respawn butterflies that fell too far behind the camera.
                float rdx = b.X - _camCx, rdy = b.Y - _camCy;
                // Beyond 23 tiles from the camera it respawns within 2..12.5 tiles, airborne, with
                // no rest time.
                if (rdx * rdx + rdy * rdy > 23 * 23)
                {
                    PickFlowerSpot(10.5f, out float rx, out float ry, out bool rOnFlower);
                    b.X = rx; b.Y = ry; b.Tx = rx; b.Ty = ry;
                    b.PerchT = 0f; b.Land = 0f; b.OnFlower = rOnFlower;
                }

                float x, z, ay;
                float yaw = b.Yaw;
                // At dt 0.1 this gain is 0.26, so Land moves about a quarter of the way toward 0
                // or 1 each such frame.
                float landGain = Mathf.Min(1f, dt * BFLY_LAND_RATE);

                if (b.PerchT > 0f)
                {
                    b.PerchT -= dt;
                    // Wings settled: a slow trembling breath.
                    b.Phase += BFLY_REST_FLAP_SPD * dt;
                    b.Bob += 3.1f * dt;
                    b.Land += (1f - b.Land) * landGain;
                    if (b.OnFlower)
                    {
                        // Only flower perches slide onto the exact flower spot; a plain-ground
                        // perch stays where it was.
                        b.X += (b.Tx - b.X) * landGain;
                        b.Y += (b.Ty - b.Y) * landGain;
                    }
                    float wy = GroundY(b.X, b.Y);
                    x = b.X;
                    z = b.Y;
                    ay = wy + CruiseToPerchY(in b, grassTip);
                    // When rest ends, a new target is chosen but the butterfly stays put this
                    // frame; wandering starts on the next one.
                    if (b.PerchT <= 0f)
                    {
                        PickFlowerSpot(BFLY_R, out float nx, out float ny, out bool nOnFlower);
                        b.Tx = nx; b.Ty = ny; b.OnFlower = nOnFlower;
                    }
                }
                else
                {
                    // Wandering — steering: head for the current target; reaching it
                    // may end the leg with a rest there.
                    b.WanderT -= dt;
                    float dx = b.Tx - b.X, dy = b.Ty - b.Y;
                    float dist = Mathf.Sqrt(dx * dx + dy * dy);
                    // A leg ends on arrival within 0.5 tiles or when WanderT runs out. A perch is
                    // possible only on arrival over land: 70% for a flower target, 12% otherwise.
                    // Flower rests last 1.5..6 s, other rests 1.5..4 s.
                    if (dist < 0.5f || b.WanderT <= 0f)
                    {
                        if (dist < 0.5f && Rnd() < (b.OnFlower ? BFLY_PERCH_P_FLOWER : BFLY_PERCH_P_PLAIN) && IsLand(b.X, b.Y))
                            { b.PerchT = 1.5f + Rnd() * (b.OnFlower ? 4.5f : 2.5f); }
                        else { PickFlowerSpot(BFLY_R, out float nx, out float ny, out bool nOnFlower); b.Tx = nx; b.Ty = ny; b.OnFlower = nOnFlower; }
                        b.WanderT = 2f + Rnd() * 3.5f;
                    }
                    // Moves at a constant Speed toward the target. At the top speed of 2 and the
                    // capped dt of 0.1, a step is 0.2, less than the 0.5 arrival radius, so it
                    // cannot jump past the target.
                    if (dist > 0.001f)
                    {
                        b.X += dx / dist * b.Speed * dt;
                        b.Y += dy / dist * b.Speed * dt;
                    }
                    b.Phase += b.Flap * dt;
                    b.Bob += 3.1f * dt;
                    b.Land += (0f - b.Land) * landGain;
                    float worldGround = GroundY(b.X, b.Y);
                    // Slight side-to-side sway across the direction of travel.
                    float sway = Mathf.Sin(b.Bob * 1.7f) * 0.05f;
                    // Unit vector perpendicular to travel, (-dy, dx)/dist. The sway is applied
                    // only to the drawn position, not to the stored X/Y.
                    float sideX = dist > 0.001f ? -dy / dist : 0f;
                    float sideZ = dist > 0.001f ? dx / dist : 0f;
                    x = b.X + sideX * sway;
                    ay = worldGround + CruiseToPerchY(in b, grassTip);
                    z = b.Y + sideZ * sway;
                    if (dist > 0.001f)
                    {
                        // Atan2(dx, dy) measures yaw from the +Y (world z) axis toward +X.
                        yaw = Mathf.Atan2(dx, dy);
                        b.Yaw = yaw;
                    }
                }

                // Flying flap swings about -0.55..1.35 with a skewed sine. Resting flap stays in
                // 0.73..1.57, and Land blends between the two.
                float flyFlap = 0.4f + Mathf.Sin(b.Phase + 0.42f * Mathf.Sin(b.Phase)) * 0.95f;
                float restFlap = 1.15f + Mathf.Sin(b.Phase) * 0.42f;
                float flap = Mathf.Lerp(flyFlap, restFlap, b.Land);
                _bfCpu[outc++] = new WingInstance
                {
                    Pos = new Vector3(x, ay, z),
                    Yaw = yaw, BodyScale = BFLY_BODY_SCALE, Flap = flap, WingScale = wingScale,
                    Alpha = _bflyFade, WingColor = b.Color, BodyColor = BFLY_BODY_COLOR,
                    Shade = shade, Pattern = flat
                };
            }
            _bfLive = outc;
            if (outc == 0) return;
            _bfBuf.SetData(_bfCpu, 0, 0, outc);
            // Culling box 50 wide around the camera, covering the 23-tile respawn distance.
            _bfRp.worldBounds = new Bounds(new Vector3(_camCx, 4f, _camCy),
                                           new Vector3(50f, 24f, 50f));
            Graphics.RenderMeshPrimitives(in _bfRp, _wingMesh, 0, outc);
        }

        /// <summary>
        /// Moves each mote with the wind plus its own sine wander. It respawns motes that leave the
        /// 16-tile circle or sink to within 0.1 of the ground, then draws all _pollenN in one
        /// alpha-blended call.
        /// </summary>
        void UpdatePollen(float dt)
        {
            if (_pollenFade <= 0.02f) return;
            WindSystem wind = WindSystem.I;
            // Without a WindSystem, pollen drifts toward +x at strength 0.5.
            Vector2 wd = wind != null ? wind.Dir : new Vector2(1f, 0f);
            float ws = wind != null ? wind.Strength : 0.5f;
            float driftX = wd.x * ws * 1.1f;
            float driftY = wd.y * ws * 1.1f;
            float d = POLLEN_R;
            float camX = _camCx, camY = _camCy;
            float useFade = _pollenFade * 0.8f;

            // Motes ride the wind, wander on their own sine, respawn upwind at the rim.
            for (int i = 0; i < _pollenN; i++)
            {
                int k = i * 3;
                float ph = _pollenPh[i];
                _pollenPos[k]     += (driftX + Mathf.Sin(_t * 0.7f + ph) * 0.14f) * dt;
                _pollenPos[k + 2] += (driftY + Mathf.Cos(_t * 0.6f + ph * 1.3f) * 0.14f) * dt;
                // Vertical drift is a ±0.10 sine minus a constant 0.035 sink, so motes slowly
                // settle until the ground test respawns them.
                _pollenPos[k + 1] += (Mathf.Sin(_t * 0.5f + ph * 2.1f) * 0.10f - 0.035f) * dt;

                float ox = _pollenPos[k] - camX, oz = _pollenPos[k + 2] - camY;
                float gy = GroundY(_pollenPos[k], _pollenPos[k + 2]);
                if (ox * ox + oz * oz > d * d || _pollenPos[k + 1] < gy + 0.1f)
                {
                    // Respawn upwind (-wind) of the camera, drifts toward the lens.
                    float a = Rnd() * Mathf.PI * 2f, rad = Rnd() * d * 0.9f;
                    // Respawn centre is shifted half the radius (8 tiles) against the wind
                    // direction, with a random offset up to 14.4 tiles. The new height is 0.4..2.8
                    // above the ground.
                    _pollenPos[k]     = camX + Mathf.Cos(a) * rad - wd.x * d * 0.5f;
                    _pollenPos[k + 2] = camY + Mathf.Sin(a) * rad - wd.y * d * 0.5f;
                    float newGY = GroundY(_pollenPos[k], _pollenPos[k + 2]);
                    _pollenPos[k + 1] = newGY + 0.4f + Rnd() * 2.4f;
                }
                else if (_pollenPos[k + 1] > gy + 3.4f)
                {
                    // Caps height at 3.4 above the local ground.
                    _pollenPos[k + 1] = gy + 3.4f;
                }
                _pollenCpu[i] = new PointInstance
                {
                    Pos = new Vector3(_pollenPos[k], _pollenPos[k + 1], _pollenPos[k + 2]),
                    Sx = POLLEN_SIZE, Sy = POLLEN_SIZE, Mode = 0f,
                    Rot = new Vector4(0f, 0f, 0f, 1f),
                    ColInner = new Vector4(POLLEN_RGB.x, POLLEN_RGB.y, POLLEN_RGB.z, 0.95f * useFade),
                    ColOuter = new Vector4(POLLEN_RGB.x, POLLEN_RGB.y, POLLEN_RGB.z, 0f)
                };
            }
            _pollenBuf.SetData(_pollenCpu, 0, 0, _pollenN);
            _pollenRp.worldBounds = new Bounds(new Vector3(camX, 4f, camY),
                                               new Vector3(d * 2.4f, 24f, d * 2.4f));
            Graphics.RenderMeshPrimitives(in _pollenRp, _quadMesh, 0, _pollenN);
        }

        // Returns the instance count for the mixed additive draw (fireflies + meteor).
        int UpdateFireflies(float dt)
        {
            // Returns 0 when faded out, so SubmitAdditive draws only a meteor, or nothing.
            if (_ffFade <= 0.02f) return 0;
            float d = FIREFLY_R;
            float camX = _camCx, camY = _camCy;
            int n = 0;

            for (int i = 0; i < _ffN; i++)
            {
                int k = i * 3, kv = i * 2;
                float ph = _ffPh[i];
                // Heading wander, then a gentle amble.
                float turn = Mathf.Sin(_t * 0.4f + ph * 3f) * 0.9f * dt;
                float vx = _ffVel[kv], vz = _ffVel[kv + 1];
                // Rotates velocity by the turn angle with a 2D rotation, which keeps the speed set
                // in Init. The turn rate follows a per-firefly sine up to 0.9 rad/s.
                _ffVel[kv]     = vx * Mathf.Cos(turn) - vz * Mathf.Sin(turn);
                _ffVel[kv + 1] = vx * Mathf.Sin(turn) + vz * Mathf.Cos(turn);
                _ffPos[k]     += _ffVel[kv]     * dt;
                _ffPos[k + 2] += _ffVel[kv + 1] * dt;
                // Hover a little above the ground with a slow bob.
                float gy = GroundY(_ffPos[k], _ffPos[k + 2]) + 0.55f +
                           Mathf.Sin(_t * 0.8f + ph * 4f) * 0.35f;
                // Height eases toward ground + 0.55 ± 0.35, at a rate of up to 2.2 per second.
                _ffPos[k + 1] += (gy - _ffPos[k + 1]) *
                                 Mathf.Min(1f, dt * 2.2f);

                float dx = _ffPos[k] - camX, dz = _ffPos[k + 2] - camY;
                if (dx * dx + dz * dz > d * d)
                {
                    // Respawn closer to the camera.
                    PickWaterside(d * 0.8f, out float nx, out float ny);
                    _ffPos[k] = nx; _ffPos[k + 2] = ny;
                    _ffPos[k + 1] = GroundY(nx, ny) + 0.6f;
                }

                // Pulse & blink: sine shaped toward a real off phase (cubed), so the glow
                // dies nearly dark between flashes rather than just brightening and dimming.
                float pulse = 0.5f + 0.5f * Mathf.Sin(_t * (1.1f + Frac(ph) * 0.9f) + ph * 7f);
                float glow = pulse * pulse * pulse;
                float size = FF_SIZE_BASE + FF_SIZE_PULSE * glow;
                // _ffFade folds the night-fade into the brightness — no separate per-instance field.
                float bright = (0.12f + 0.88f * glow) * _ffFade;
                // Colour multiplier from 0.35 up to 1.2 at full glow.
                float shade = 0.35f + BFLY_SHADE * glow;
                _addCpu[n++] = new PointInstance
                {
                    Pos = new Vector3(_ffPos[k], _ffPos[k + 1], _ffPos[k + 2]),
                    Sx = size, Sy = size, Mode = 0f,
                    Rot = new Vector4(0f, 0f, 0f, 1f),
                    ColInner = new Vector4(FF_RGB_IN.x * shade, FF_RGB_IN.y * shade, FF_RGB_IN.z * shade, 1f * bright),
                    ColOuter = new Vector4(FF_RGB_OUT.x * shade, FF_RGB_OUT.y * shade, FF_RGB_OUT.z * shade, 0f)
                };
            }
            return n;
        }

        static float Frac(float v) { return v - Mathf.Floor(v); }

        // Meteor: one per ~16-46s, visible ~0.85-1.3s, streaks across a wide sky patch.
        int UpdateMeteor(float dt, int n)
        {
            if (_meteorOn)
            {
                _meteorT += dt;
                _meteorPos += _meteorDir * (_meteorSpeed * dt);
                // Opacity rises and falls as sin(π·t/life), peaking at 0.95 × _ffFade.
                float op = Mathf.Sin(Mathf.Min(1f, _meteorT / _meteorLife) * Mathf.PI) * 0.95f * _ffFade;
                // The expiry frame adds no quads.
                if (_meteorT >= _meteorLife) { _meteorOn = false; return n; }
                Quaternion q0 = _meteorRot;
                // The second card is the first turned 90° about its own +X, the direction of
                // motion, so the streak is visible edge-on.
                Quaternion q1 = _meteorRot * Quaternion.AngleAxis(90f, Vector3.right);
                n = PushMeteorQuad(n, q0, op);
                n = PushMeteorQuad(n, q1, op);
                return n;
            }
            // Below half the night fade the spawn timer pauses, so meteors start only once night
            // is well established.
            if (_ffFade < 0.5f) return n;
            _meteorTimer -= dt;
            if (_meteorTimer > 0f) return n;
            _meteorTimer = 16f + Rnd() * 30f;
            // Random left or right heading with a downward component of -0.5..-0.8 and a z spread
            // of ±0.5, normalised.
            Vector3 dir = new Vector3((Rnd() < 0.5f ? 1f : -1f) * (0.5f + Rnd() * 0.6f), -0.5f - Rnd() * 0.30f, (Rnd() * 2f - 1f) * 0.5f).normalized;
            _meteorDir = dir;
            // Starts 52..74 units up within ±38 tiles of the camera. At 46..66 units/s over
            // 0.85..1.3 s it travels roughly 39..86 units.
            _meteorPos = new Vector3(_camCx + (Rnd() * 2f - 1f) * 38f, 52f + Rnd() * 22f, _camCy + (Rnd() * 2f - 1f) * 38f);
            _meteorRot = Quaternion.FromToRotation(Vector3.right, dir);          // card +X → motion
            _meteorSpeed = 46f + Rnd() * 20f;
            _meteorT = 0f; _meteorLife = 0.85f + Rnd() * 0.45f;
            _meteorOn = true;
            return n;
        }

        int PushMeteorQuad(int n, Quaternion q, float op)
        {
            // _addCpu has two slots beyond the firefly maximum; any quad that would overflow them
            // is dropped.
            if (n >= _addCpu.Length) return n;
            _addCpu[n++] = new PointInstance
            {
                Pos = _meteorPos, Sx = METEOR_LEN, Sy = METEOR_W, Mode = 1f,
                Rot = new Vector4(q.x, q.y, q.z, q.w),
                ColInner = new Vector4(1f, 1f, 1f, op), ColOuter = Vector4.zero
            };
            return n;
        }

        void SubmitAdditive(int n)
        {
            if (n <= 0) return;
            _addBuf.SetData(_addCpu, 0, 0, n);
            float camX = _camCx, camY = _camCy;
            // Box centred at height 40 with a 60 half-extent, reaching up to 100, so high meteor
            // starts are not culled.
            _addRp.worldBounds = new Bounds(new Vector3(camX, 40f, camY),
                                            new Vector3(120f, 120f, 120f));
            Graphics.RenderMeshPrimitives(in _addRp, _quadMesh, 0, n);
        }

        static float CruiseToPerchY(in Butterfly b, float grassTip)
        {
            // Cruising bob, faded out as the butterfly settles.
            float aFly = (Mathf.Sin(b.Bob) * 0.09f + Mathf.Sin(b.Bob * 2.7f) * 0.04f) * (1f - b.Land);
            // Height above the ground: cruise height is tuft top + AltOverGrass + bob (the bob
            // reaches at most ±0.13), lerped by Land to BflyPerchY.
            return Mathf.Lerp(grassTip + b.AltOverGrass + aFly, BflyPerchY, b.Land);
        }

        /// <summary>
        /// Clamps to 0..1, so the day and night weights are linear ramps.
        /// </summary>
        static float Smooth01(float v) { return Mathf.Clamp01(v); }
        /// <summary>
        /// E.g. 0xFF8000 unpacks to (1, 0.502, 0).
        /// </summary>
        static Vector3 Hex(int hex) { return new Vector3(((hex >> 16) & 0xff) / 255f, ((hex >> 8) & 0xff) / 255f, (hex & 0xff) / 255f); }
    }
}
