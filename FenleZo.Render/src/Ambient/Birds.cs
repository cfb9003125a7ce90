/*
 * Simulates and draws ambient bird flocks high over the camera, plus an occasional eagle that
 * dives at a small animal nearby. Update runs the whole frame. It spawns flocks on a timer, then
 * UpdateFlocks writes one wing instance per bird into the shared _cpu array. UpdateEagle appends
 * the eagle and any carried prey after those, and Submit uploads that many instances and issues a
 * single instanced draw. The running instance count is passed through each step and capped at
 * MAX_INST. Flock slots own fixed ranges of _birds, and the eagle is a three-phase state machine
 * held in the _eagle* fields.
 */
using FenleZo.Core;
using FenleZo.Sim;
using FenleZo.World;
using UnityEngine;

namespace FenleZo.Render.Ambient
{
    /// <summary>
    /// Wildlife aloft: distant bird flocks and an occasional eagle hunt. Flocks ride
    /// <see cref="WindSystem"/> aloft so they read the same air the player does.
    /// Pure 2-D sim x/y -> render (x, height/8, y).
    /// </summary>
    public sealed class Birds
    {
        /// <summary>When set, flocks drift and head with the wind aloft.
        /// Static — survives new Birds instances.</summary>
        public static bool RideWind = true;

        // ---- tuning (pinned to the TS) ---------------------------------------
        private const float FLOCK_ALT_MIN = 13f, FLOCK_ALT_MAX = 18f, FLOCK_SPAN = 90f, FLOCK_SPEED = 7f;
        /// <summary>
        /// Two full flocks make 28 instances, and the eagle plus its carried prey make two more, so
        /// 30 is exactly the worst case.
        /// </summary>
        private const int MAX_FLOCKS = 2, MAX_PER_FLOCK = 14, MAX_INST = 30;
        private const float WIND_HEADING_BIAS = 0.45f;
        /// <summary>
        /// ALT_WIND_W has two roles: it weights the random heading against the wind, and it pulls
        /// the altitude toward the wind alignment. FLAP_HEAD applies into a headwind (align 0) and
        /// FLAP_TAIL with a tailwind (align 1).
        /// </summary>
        private const float WIND_DRIFT_SPEED = 5f, WIND_DRIFT_MAX = 4.6f, ALT_WIND_W = 0.55f, FLAP_HEAD = 1.3f, FLAP_TAIL = 0.8f;
        /// <summary>
        /// With aloft strength 0.9 or less the spawn-interval multiplier is 1, and at 1.9 or more
        /// it is 4. For example, strength 1.4 gives t = 0.5 and a multiplier of 2.5, so storms
        /// space flocks further apart.
        /// </summary>
        private const float CALM_ALOFT = 0.9f;
        private const float STORM_ALOFT = 1.9f;
        private const float STORM_SPAWN_MUL = 4f;
        private const float FLOCK_DESPAWN = 115f, FLOCK_LIFE_MAX = 90f;
        /// <summary>
        /// Altitude at which wind is sampled for spawn heading and spawn rate.
        /// </summary>
        private const float FLOCK_ALT_MID = 15.5f; // mid of band

        /// <summary>
        /// Phase is the flap angle in radians, Flap its rate per second, Off the bird's offset in
        /// the flock's local frame (x along the heading), and Bob a vertical bobbing phase.
        /// </summary>
        private struct Bird { public float Phase; public float Flap; public Vector3 Off; public float Bob; }
        private struct Flock
        {
            public bool Active;
            public int N;
            public Vector3 Pos, Dir;
            public float Life;
            public Vector3 Color;
            public float WingLen, BodyLen;
        }

        private readonly int _seed;
        private readonly Flock[] _flocks = new Flock[MAX_FLOCKS];
        /// <summary>
        /// Slot f owns indices f*14 through f*14+13, so a flock's birds never overlap another
        /// slot's.
        /// </summary>
        private readonly Bird[] _birds = new Bird[MAX_FLOCKS * MAX_PER_FLOCK];
        /// <summary>
        /// A fixed seed, so the spawn sequence does not depend on the world seed. _seed is used
        /// only for terrain height lookups.
        /// </summary>
        private Mulberry32 _rng = Rng.Mulberry(20260704u);

        // eagle
        private bool _eagleOn;
        private EaglePhase _eaglePhase;
        private Vector3 _eaglePos;
        private Animal _eagleTarget;
        /// <summary>
        /// _eagleTx/_eagleTy hold the last known target position in sim x/y. _eagleT is the time
        /// spent in the current phase.
        /// </summary>
        private float _eagleTx, _eagleTy, _eagleT, _eagleFlapPhase;
        private float _eagleYaw;
        private bool _eagleHasPrey;
        private static readonly Vector3 EAGLE_COLOR = Hex(0x4A3526);
        private const float EAGLE_WING = 1.7f, EAGLE_BODY = 1.3f;
        private static readonly Vector3 PREY_SCALE = new Vector3(0.30f, 0.25f, 0.40f);
        private static readonly Vector3 PREY_COLOR = Hex(0xD9C089);

        private float _flockTimer, _eagleTimer;
        private float _camCx, _camCy;
        /// <summary>
        /// Reused each call to PickPrey to avoid allocating per search.
        /// </summary>
        private readonly System.Collections.Generic.List<Animal> _preyCands = new System.Collections.Generic.List<Animal>(32);

        // rendering
        private GraphicsBuffer _buf;
        private Mesh _mesh;
        private Material _mat;
        private MaterialPropertyBlock _mpb;
        private RenderParams _rp;
        private readonly WingInstance[] _cpu = new WingInstance[MAX_INST];
        private bool _ready;

        private enum EaglePhase { Enter, Dive, Leave }

        public Birds(int worldSeed)
        {
            _seed = worldSeed;
            // The first flock comes after 8–20 s and the first eagle attempt after 60–180 s.
            _flockTimer = 8f + Rnd() * 12f;
            _eagleTimer = 60f + Rnd() * 120f;

            _mesh = AmbientMeshes.BuildWingMesh();
            _mat = AmbientShaders.NewMaterial("FenleZo/AmbientWing", "RF_Birds");
            // Without a material _ready stays false, so Update does nothing and Dispose only
            // cleans up what exists.
            if (_mat == null) return;

            // One element per instance, 80 bytes each, filled from _cpu in Submit.
            _buf = new GraphicsBuffer(GraphicsBuffer.Target.Structured, MAX_INST, 80);
            _mpb = new MaterialPropertyBlock();
            _mpb.SetBuffer(AmbientShaders.ID_WingBuf, _buf);
            _rp = new RenderParams(_mat)
            {
                matProps = _mpb,
                shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off,
                receiveShadows = false,
                lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off,
                reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off,
                worldBounds = new Bounds(Vector3.zero, Vector3.one * 400f),
                layer = 0,
            };
            _ready = true;
        }

        /// <summary>
        /// Clearing _ready makes any later Update a no-op.
        /// </summary>
        public void Dispose()
        {
            _buf?.Release(); _buf = null;
            if (_mesh != null) { Object.Destroy(_mesh); _mesh = null; }
            if (_mat != null) { Object.Destroy(_mat); _mat = null; }
            _eagleTarget = null;
            _ready = false;
        }

        private float Rnd() => (float)_rng.NextDouble();
        /// <summary>
        /// Unpacks 0xRRGGBB into 0–1 channels. For example, 0x4A3526 gives (74, 53, 38)/255 ≈
        /// (0.29, 0.21, 0.15).
        /// </summary>
        private static Vector3 Hex(int hex) => new Vector3(((hex >> 16) & 0xff) / 255f, ((hex >> 8) & 0xff) / 255f, (hex & 0xff) / 255f);

        /// <summary>Tick flocks + eagle and submit. Call once per render frame.</summary>
        public void Update(Sim.Sim sim, float dt, float camCx, float camCy)
        {
            if (!_ready || sim == null) return;
            _camCx = camCx; _camCy = camCy;
            // Capping dt at 0.1 s keeps a frame hitch from jumping flocks and the eagle far along
            // their paths. With dt of zero or less nothing is submitted, so no birds draw that
            // frame.
            if (dt > 0.1f) dt = 0.1f;
            if (dt <= 0f) return;

            // ---- spawn ----
            _flockTimer -= dt;
            // While both slots are busy the timer keeps running negative, so a flock spawns on the
            // first frame a slot frees up.
            if (_flockTimer <= 0f && ActiveFlocks() < MAX_FLOCKS)
            {
                SpawnFlock();
                // The base gap is 22–67 s, stretched up to 4× by wind aloft.
                _flockTimer = (22f + Rnd() * 45f) * WindSpawnMul();
            }

            // ---- flocks ----
            int count = UpdateFlocks(dt, 0);

            // ---- eagle ----
            _eagleTimer -= dt;
            if (_eagleTimer <= 0f && !_eagleOn)
            {
                Animal prey = PickPrey(sim);
                // After a hunt the next attempt waits 180–420 s. With no prey in range it retries
                // after 20–50 s.
                if (prey != null) { SpawnEagle(prey); _eagleTimer = 180f + Rnd() * 240f; }
                else _eagleTimer = 20f + Rnd() * 30f;
            }
            // The eagle is appended after the flocks, so it goes at the end of the instance array.
            if (_eagleOn) count = UpdateEagle(sim, dt, count);

            Submit(count);
        }

        private int ActiveFlocks()
        { int n = 0; for (int i = 0; i < MAX_FLOCKS; i++) if (_flocks[i].Active) n++; return n; }

        private void SpawnFlock()
        {
            int slot = -1;
            for (int i = 0; i < MAX_FLOCKS; i++) if (!_flocks[i].Active) { slot = i; break; }
            if (slot < 0) return;

            bool large = Rnd() < 0.4f;
            // Large flocks have 8–14 birds and small ones 3–5. A large flock is chosen 40% of the
            // time.
            int n = large ? (8 + (int)(Rnd() * 7f)) : (3 + (int)(Rnd() * 3f));
            if (n > MAX_PER_FLOCK) n = MAX_PER_FLOCK;

            WindSystem winds = RideWind ? WindSystem.I : null;
            Vector2 wind = winds != null ? winds.DirAt(FLOCK_ALT_MID) : Vector2.zero;

            // heading leans toward the wind aloft when riding wind
            float heading = Rnd() * Mathf.PI * 2f;
            var dir = new Vector3(Mathf.Cos(heading), 0f, Mathf.Sin(heading));
            if (winds != null)
            {
                // Blends 0.55 of the random unit heading with 0.45 of the wind, then normalizes.
                // For example, random (1,0) with wind (0,1) gives (0.55, 0.45)/0.711 ≈ (0.77,
                // 0.63). If the blend nearly cancels, the random heading is kept.
                float bx = dir.x * ALT_WIND_W + wind.x * WIND_HEADING_BIAS;
                float by = dir.z * ALT_WIND_W + wind.y * WIND_HEADING_BIAS;
                float bl = Mathf.Sqrt(bx * bx + by * by);
                if (bl > 0.001f) dir = new Vector3(bx / bl, 0f, by / bl);
            }

            // For a unit wind direction this maps the dot product from [-1, 1] to [0, 1]: 1 is a
            // tailwind, 0 a headwind. The altitude leans 55% toward align, so tailwind flocks fly
            // higher. For example, Rnd 0.2 with align 1 gives 0.64, which is about 16.2 units.
            float align = winds != null ? (0.5f + 0.5f * (dir.x * wind.x + dir.z * wind.y)) : 0.5f;
            float alt = Mathf.Lerp(FLOCK_ALT_MIN, FLOCK_ALT_MAX, Mathf.Lerp(Rnd(), align, ALT_WIND_W));
            float cx = _camCx * 1f, cy = _camCy * 1f;
            // The flock starts 90 units behind the camera along its heading, so it crosses the
            // view.
            var start = new Vector3(cx - dir.x * FLOCK_SPAN, alt, cy - dir.z * FLOCK_SPAN);

            // Adds the same 0–15 to each channel of a dark slate. The highest channel reaches
            // 0x47, so nothing carries into the next channel.
            int tint = 0x2A2F38 + (int)(Rnd() * 16f) * 0x010101;
            float wingLen = large ? 0.85f : 0.6f;
            float flapMul = Mathf.Lerp(FLAP_HEAD, FLAP_TAIL, align);

            int baseIdx = slot * MAX_PER_FLOCK;
            for (int j = 0; j < n; j++)
            {
                Vector3 off;
                if (large)
                {
                    // V formation: j=0 leads at the center, then j=1,2 form row 1 on opposite
                    // sides, j=3,4 form row 2, and so on. Each row sits 1.1 further back and 1.3
                    // further out per side.
                    int side = (j % 2 == 0) ? 1 : -1;
                    int row = Mathf.CeilToInt(j / 2f);
                    off = new Vector3(-row * 1.1f, (Rnd() - 0.5f) * 0.6f, side * row * 1.3f);
                }
                else
                {
                    // Small flocks form a loose cluster within ±1.5 units horizontally.
                    off = new Vector3((Rnd() - 0.5f) * 3f, (Rnd() - 0.5f) * 1.2f, (Rnd() - 0.5f) * 3f);
                }
                _birds[baseIdx + j] = new Bird
                {
                    Phase = Rnd() * Mathf.PI * 2f,
                    Flap = (9f + Rnd() * 5f) * flapMul,
                    Off = off,
                    Bob = Rnd() * Mathf.PI * 2f,
                };
            }

            // Without wind a flock lives 200/7 ≈ 28.6 s, roughly the time to fly 200 units at
            // FLOCK_SPEED from its start 90 behind the camera.
            _flocks[slot] = new Flock
            {
                Active = true,
                N = n,
                Pos = start,
                Dir = dir,
                Life = RideWind ? FLOCK_LIFE_MAX : (200f / FLOCK_SPEED),
                Color = Hex(tint),
                WingLen = wingLen,
                BodyLen = wingLen * 0.7f,
            };
        }

        /// <summary>
        /// Appends instances starting at count and returns the new count.
        /// </summary>
        private int UpdateFlocks(float dt, int count)
        {
            WindSystem winds = RideWind ? WindSystem.I : null;
            float camRX = _camCx * 1f, camRY = _camCy * 1f;
            for (int f = 0; f < MAX_FLOCKS; f++)
            {
                ref Flock fl = ref _flocks[f];
                if (!fl.Active) continue;
                fl.Life -= dt;

                // travel with local cloud drift at flock altitude
                float mvx = fl.Dir.x * FLOCK_SPEED;
                float mvz = fl.Dir.z * FLOCK_SPEED;
                // Wind adds drift of strength × 5 per second, capped at 4.6. Dir is not changed,
                // so birds keep their spawn heading while drifting sideways.
                if (winds != null)
                {
                    var wd = winds.DirAt(fl.Pos.y);
                    float ws = winds.StrengthAt(fl.Pos.y) * WIND_DRIFT_SPEED;
                    if (ws > WIND_DRIFT_MAX) ws = WIND_DRIFT_MAX;
                    mvx += wd.x * ws; mvz += wd.y * ws;
                }
                // Pos.y is never updated, so each flock holds the altitude it spawned at.
                fl.Pos.x += mvx * dt; fl.Pos.z += mvz * dt;

                // Atan2(x, z) measures yaw from +z toward +x, so Dir = (sin h, 0, cos h).
                float heading = Mathf.Atan2(fl.Dir.x, fl.Dir.z);
                float cy = Mathf.Cos(heading), sy = Mathf.Sin(heading);
                var bodyScale = new Vector3(fl.WingLen * 0.18f, fl.WingLen * 0.12f, fl.BodyLen);
                var wingScale = new Vector3(fl.WingLen, fl.WingLen * 0.05f, fl.BodyLen * 0.55f);

                int baseIdx = f * MAX_PER_FLOCK;
                for (int i = 0; i < fl.N; i++)
                {
                    ref Bird b = ref _birds[baseIdx + i];
                    b.Phase += b.Flap * dt;
                    b.Bob += 2.4f * dt;
                    float flap = Mathf.Sin(b.Phase) * 0.9f;

                    // rotate local offset by yaw into world
                    float ox = b.Off.x * sy + b.Off.z * cy;
                    float oz = b.Off.x * cy - b.Off.z * sy;
                    // Flocks alone make at most 28 instances, so this guard never drops a bird.
                    if (count < MAX_INST)
                    {
                        _cpu[count++] = new WingInstance
                        {
                            Pos = new Vector3(fl.Pos.x + ox, fl.Pos.y + b.Off.y + Mathf.Sin(b.Bob) * 0.15f, fl.Pos.z + oz),
                            Yaw = heading,
                            BodyScale = bodyScale,
                            Flap = flap,
                            WingScale = wingScale,
                            Alpha = 1f,
                            WingColor = fl.Color,
                            BodyColor = fl.Color,
                        };
                    }
                }

                // An expiring flock is still drawn on its last frame, then its slot is freed.
                if (fl.Life <= 0f) { fl.Active = false; continue; }
                if (RideWind)
                {
                    // The flock starts 90 units out, inside the 115 radius. Only wind drift can
                    // carry it past that radius, which is why the check runs only when riding the
                    // wind.
                    float ddx = fl.Pos.x - camRX, ddz = fl.Pos.z - camRY;
                    // A flock that drifts beyond FLOCK_DESPAWN from the camera is freed early.
                    if (ddx * ddx + ddz * ddz > FLOCK_DESPAWN * FLOCK_DESPAWN) fl.Active = false;
                }
            }
            return count;
        }

        private static float WindSpawnMul()
        {
            WindSystem w = RideWind ? WindSystem.I : null;
            if (w == null) return 1f;
            // Sampled at mid-band altitude, as in SpawnFlock.
            float sAlt = w.StrengthAt(FLOCK_ALT_MID);
            float t = Mathf.Clamp01((sAlt - CALM_ALOFT) / (STORM_ALOFT - CALM_ALOFT));
            return Mathf.Lerp(1f, STORM_SPAWN_MUL, t);
        }

        private Animal PickPrey(Sim.Sim sim)
        {
            // Small prey only: chickens, rabbits and young animals near the camera.
            _preyCands.Clear();
            var animals = sim.Animals;
            for (int i = 0; i < animals.Count; i++)
            {
                Animal a = animals[i];
                if (a.Hp <= 0f || a.Stage == AnimalStage.Egg) continue;
                // Tamed animals and pets are never targeted. The eligible species or stage must
                // also lie within 40 units of the camera horizontally.
                if (a.Tamed || a.Pet) continue;
                if (!(a.Species == AnimalSpecies.Chicken || a.Species == AnimalSpecies.Rabbit || a.Stage == AnimalStage.Baby)) continue;
                float dx = a.X - _camCx, dz = a.Y - _camCy;
                if (dx * dx + dz * dz > 40f * 40f) continue;
                _preyCands.Add(a);
            }
            if (_preyCands.Count == 0) return null;
            // The modulo guards the case where a double just under 1 rounds to 1f and the index
            // would equal Count.
            return _preyCands[((int)(Rnd() * _preyCands.Count)) % _preyCands.Count];
        }

        private void SpawnEagle(Animal prey)
        {
            float ang = Rnd() * Mathf.PI * 2f;
            // The eagle appears 26 units from the prey on a random bearing, at height 20.
            float cx = prey.X * 1f + Mathf.Cos(ang) * 26f;
            float cy = prey.Y * 1f + Mathf.Sin(ang) * 26f;
            _eaglePos = new Vector3(cx, 20f, cy);
            _eagleOn = true;
            _eagleHasPrey = false;
            _eaglePhase = EaglePhase.Enter;
            _eagleTarget = prey;
            _eagleTx = prey.X; _eagleTy = prey.Y;
            _eagleT = 0f; _eagleFlapPhase = 0f; _eagleYaw = 0f;
        }

        private int UpdateEagle(Sim.Sim sim, float dt, int count)
        {
            _eagleT += dt;
            // During the dive the wings flap slower (4 vs 11 rad/s) and shallower (0.25 vs 0.9
            // amplitude), reading as a glide.
            _eagleFlapPhase += (_eaglePhase == EaglePhase.Dive ? 4f : 11f) * dt;
            float flap = (_eaglePhase == EaglePhase.Dive ? 0.25f : 0.9f) * Mathf.Sin(_eagleFlapPhase);

            // Follows the target only while it is alive and still in sim.Animals. Otherwise it
            // keeps heading for the last known spot.
            if (_eagleTarget != null && _eagleTarget.Hp > 0f && sim.Animals.Contains(_eagleTarget))
            { _eagleTx = _eagleTarget.X; _eagleTy = _eagleTarget.Y; }

            // Ground height at the rounded target cell, floored at 0, in render units. The strike
            // point is 0.35 above it.
            float gy = Mathf.Max(0f, (float)WorldGen.RenderHeightAt(_seed, MathJs.RoundI(_eagleTx), MathJs.RoundI(_eagleTy))) * RenderConst.HEIGHT_UNIT;
            var tgt = new Vector3(_eagleTx * 1f, gy + 0.35f, _eagleTy * 1f);

            if (_eaglePhase == EaglePhase.Enter)
            {
                var above = new Vector3(tgt.x, 14f, tgt.z);
                MoveToward(ref _eaglePos, above, 11f * dt);
                FaceTo(ref _eagleYaw, _eaglePos, above);
                // Enter climbs or sinks toward a point 14 units up over the target at 11 u/s. It
                // switches to Dive on arrival within 1.2 or after 4 s.
                if (Vector3.Distance(_eaglePos, above) < 1.2f || _eagleT > 4f)
                { _eaglePhase = EaglePhase.Dive; _eagleT = 0f; }
            }
            else if (_eaglePhase == EaglePhase.Dive)
            {
                MoveToward(ref _eaglePos, tgt, 26f * dt);
                FaceTo(ref _eagleYaw, _eaglePos, tgt);
                if (Vector3.Distance(_eaglePos, tgt) < 0.8f)
                {
                    // Carried prey is shown only if the target is null, dead or gone from
                    // sim.Animals. A target still alive in the sim leaves the eagle empty-taloned.
                    _eagleHasPrey = _eagleTarget == null || _eagleTarget.Hp <= 0f || !sim.Animals.Contains(_eagleTarget);
                    _eagleTarget = null;
                    _eaglePhase = EaglePhase.Leave; _eagleT = 0f;
                }
            }
            else // Leave
            {
                // Recomputed every frame: the point mirrors the target through the eagle at height
                // 22, so the eagle keeps retreating and climbing. It leaves after 4 s or once
                // above 20, and is not drawn on that frame.
                var away = new Vector3(_eaglePos.x + (_eaglePos.x - tgt.x), 22f, _eaglePos.z + (_eaglePos.z - tgt.z));
                MoveToward(ref _eaglePos, away, 16f * dt);
                FaceTo(ref _eagleYaw, _eaglePos, away);
                if (_eagleT > 4f || _eaglePos.y > 20f) { _eagleOn = false; _eagleHasPrey = false; return count; }
            }

            if (count < MAX_INST)
            {
                _cpu[count++] = new WingInstance
                {
                    Pos = _eaglePos,
                    Yaw = _eagleYaw,
                    BodyScale = new Vector3(0.18f * EAGLE_WING, 0.12f * EAGLE_WING, EAGLE_BODY),
                    Flap = flap,
                    WingScale = new Vector3(EAGLE_WING, 0.05f * EAGLE_WING, EAGLE_BODY * 0.55f),
                    Alpha = 1f,
                    WingColor = EAGLE_COLOR,
                    BodyColor = EAGLE_COLOR,
                };
            }
            // The prey hangs 0.25 below the eagle. Its zero wing scale leaves only the body
            // visible.
            if (_eagleHasPrey && count < MAX_INST)
            {
                _cpu[count++] = new WingInstance
                {
                    Pos = new Vector3(_eaglePos.x, _eaglePos.y - 0.25f, _eaglePos.z),
                    Yaw = _eagleYaw,
                    BodyScale = PREY_SCALE,
                    Flap = 0f,
                    WingScale = Vector3.zero,
                    Alpha = 1f,
                    WingColor = PREY_COLOR,
                    BodyColor = PREY_COLOR,
                };
            }
            return count;
        }

        /// <summary>
        /// Snaps to the target when within one step, which avoids overshooting and dividing by a
        /// near-zero length. For example, with length 10 and step 2.6 it moves 26% of the way.
        /// </summary>
        private static void MoveToward(ref Vector3 pos, Vector3 tgt, float step)
        {
            Vector3 d = tgt - pos;
            float len = d.magnitude;
            if (len <= step || len < 0.0001f) { pos = tgt; return; }
            pos = pos + d * (step / len);
        }

        private static void FaceTo(ref float yaw, Vector3 from, Vector3 to)
        {
            float dx = to.x - from.x, dz = to.z - from.z;
            // Keeps the previous yaw when the target is almost directly above or below, so the yaw
            // does not jump during the final dive.
            if (dx * dx + dz * dz > 0.00001f) yaw = Mathf.Atan2(dx, dz);
        }

        private void Submit(int count)
        {
            if (count <= 0) return;
            _buf.SetData(_cpu, 0, 0, count);
            float cx = _camCx * 1f, cy = _camCy * 1f;
            // A box centered on the camera at height 12, spanning ±108 units horizontally and -12
            // to 36 vertically.
            _rp.worldBounds = new Bounds(new Vector3(cx, 12f, cy), new Vector3(FLOCK_SPAN * 2.4f, 48f, FLOCK_SPAN * 2.4f));
            // A single draw renders every flock bird, the eagle and its prey.
            Graphics.RenderMeshPrimitives(in _rp, _mesh, 0, count);
        }
    }
}
