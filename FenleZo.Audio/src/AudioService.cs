/*
 * Turns simulation state and queued game events into sound through Unity audio sources. Awake
 * builds a shared one-shot voice pool and eight dedicated child sources, starts the file and
 * procedural clip banks, and subscribes to SfxEvent and Thunder. Each Tick pumps the banks and
 * eases five bus faders toward their settings. It then runs the environment, rain, ambient, music,
 * swing, boss, drag, construction, footstep and fade updaters in a fixed order, and finishes with
 * ApplyPersistentVolumes, which multiplies each dedicated source's own gain by its bus gain.
 * One-shots read the bus gain once, when they start; dedicated sources are rescaled every tick.
 */
using System;
using FenleZo.Core;
using FenleZo.Sim;
using UnityEngine;
using UnityEngine.Audio;

namespace FenleZo.Audio
{
    /// <summary>
    /// Subscribes the <see cref="Core.Events"/> queue and renders the game's
    /// sound with Unity sources.
    ///
    /// One-shots come from a shared voice pool; looped beds, drag, construction
    /// and music use dedicated sources whose volumes are re-applied every tick
    /// from their own gains times the bus gains (Master, SFX, UI, Ambient, Music).
    /// </summary>
    public sealed class AudioService : MonoBehaviour
    {
        // ----- balance constants -----

        /// <summary>Master gain while unmuted.</summary>
        private const float MASTER_BASE = 0.65f;
        /// <summary>Ambient bus gain relative to the SFX volume setting.</summary>
        private const float AMB_RATIO = 0.47f;
        /// <summary>
        /// Tick maps camera zoom linearly from this range onto _zoom01: a zoom of 2.25 gives (2.25
        /// - 0.5) / 3.5 = 0.5, and values outside the range clamp to 0 or 1.
        /// </summary>
        private const float ZOOM_MIN = 0.5f;
        private const float ZOOM_MAX = 4.0f;
        /// <summary>
        /// Radius in tiles used by CamAtten for positioned events, weapon swings and construction;
        /// at this distance or beyond, the attenuation is zero.
        /// </summary>
        private const float CAM_SFX_RANGE = 16;
        private const float TILE_UNIT = 1f; // one tile == AudioListener at y 0

        // ----- subsystems -----
        private readonly FileClipBank _files = new();
        /// <summary>
        /// Procedural clips are baked across ticks by Poll, so Pick and At can return null until
        /// baking has produced them.
        /// </summary>
        private readonly ProcClipBank _proc = new();
        /// <summary>
        /// Created in Awake with 28 voices; Take is given the current unscaled time whenever a
        /// one-shot needs a voice.
        /// </summary>
        private VoicePool _pool;
        private Transform _listener;
        /// <summary>
        /// Countdown that limits the listener search to once per second while no AudioListener has
        /// been found.
        /// </summary>
        private float _listenerCheckT;

        // Dedicated voices for loops and music.
        private AudioSource _bonfire, _rain, _fireBed, _drone, _drag, _constr;
        /// <summary>
        /// Two music slots used alternately for crossfades; _bgmCur indexes the slot that holds the
        /// current track.
        /// </summary>
        private readonly AudioSource[] _bgm = new AudioSource[2];
        private int _bgmCur;

        // Loop gains; ApplyPersistentVolumes scales them by the bus gains
        // every tick.
        private float _gBonfire, _gRain, _gFireBed, _gDrone, _gDrag, _gConstr;
        /// <summary>
        /// Per-slot music gain, read by ApplyPersistentVolumes and eased by UpdateBgmFades.
        /// </summary>
        private readonly float[] _bgmGain = new float[2];
        /// <summary>
        /// Per-slot gain that UpdateBgmFades eases toward: 1 for the incoming track, 0 for the
        /// outgoing one.
        /// </summary>
        private readonly float[] _bgmTarget = new float[2];
        /// <summary>
        /// Per-slot fade rate passed to ApproachTarget; a value of 0 or less falls back to 0.5 in
        /// UpdateBgmFades.
        /// </summary>
        private readonly float[] _bgmTc = new float[2];
        /// <summary>
        /// Unscaled time at which a fading slot is stopped and cleared; -1 means no stop is
        /// scheduled.
        /// </summary>
        private readonly float[] _bgmStopAt = new float[2];
        /// <summary>
        /// Counts procedural pad chords played; taken modulo 4 to choose among the four baked
        /// chords.
        /// </summary>
        private int _chordIdx;

        // Footstep distance accumulator + one-shot timers.
        private float _birdT = 1.5f, _cricketT = 0.6f, _owlT = 8f, _musicT = 1.2f;
        /// <summary>
        /// Tiles walked since the last footstep; a step plays each time it reaches 0.46.
        /// </summary>
        private float _strideAcc;
        /// <summary>
        /// NaN means no previous player position, so the first tick only records a position and
        /// plays no step.
        /// </summary>
        private float _lastX = float.NaN, _lastY = float.NaN;
        /// <summary>
        /// Fence-ghost length change carried between metal roll sounds; each 0.42 consumed plays
        /// one roll.
        /// </summary>
        private float _fenceRollAcc;

        // Continuous drag-state attracted loop gates.
        private float _fenceGhostLen = float.NaN;
        /// <summary>
        /// NaN means there is no previous placement cursor; _placeLastY is read only when this
        /// holds a number.
        /// </summary>
        private float _placeLastX = float.NaN, _placeLastY;
        /// <summary>
        /// Grace time before a drag that has stopped moving schedules its loop to stop; reset to
        /// 0.16 s on each moving tick.
        /// </summary>
        private float _dragIdle;
        /// <summary>
        /// Unscaled time at which the fading drag voice is cut; -1 when no stop is pending.
        /// </summary>
        private float _dragStopAt = -1f;
        /// <summary>
        /// NaN before the first sum, so the first tick cannot count as construction progress.
        /// </summary>
        private float _constrProgSum = float.NaN;
        /// <summary>
        /// Seconds the construction loop stays eligible after progress was last seen.
        /// </summary>
        private float _constrActiveT;
        private float _constrX, _constrY;

        // Bus faders.
        private float _gMaster, _gSfx, _gUi, _gAmb, _gMusic;

        // Camera world position for proximity attenuation (written by Tick;
        // NaN until the first tick).
        private float _camX = float.NaN;
        private float _camY = float.NaN;

        // zoom + perf state
        private float _zoom01;
        private bool _placing;   // sim.Placing at the last tick — placement feedback skips the zoom gate
        /// <summary>
        /// Countdown to the next proximity recompute, which runs every 0.1 s.
        /// </summary>
        private float _envT;
        /// <summary>
        /// Proximity levels from 0 to 1 written by RecomputeProx and read every tick by the ambient
        /// updaters.
        /// </summary>
        private float _fireProx, _monProx, _combatProx;
        /// <summary>
        /// Countdowns to the next crackle, growl and clash one-shot; their starting values delay
        /// the first of each.
        /// </summary>
        private float _cracklT, _growlT = 1.5f, _clashT = 0.3f;

        // combat swing
        private float _prevSwing;
        /// <summary>
        /// Matched as case-insensitive substrings anywhere in the weapon id, so "longbow" counts as
        /// ranged through "bow".
        /// </summary>
        private static readonly string[] RANGED = { "bow", "staff", "wand", "magic", "gun", "cross", "sling" };

        // boss
        private bool _bossWasPresent;

        // bgm
        private bool _fileMusic;
        /// <summary>
        /// The track the state machine treats as current. StartBgm records it even when no clip
        /// exists for it, which keeps the same track from being requested again every tick.
        /// </summary>
        private BgmTrack _bgmTrack = BgmTrack.None;
        /// <summary>
        /// Its parity picks Day0 or Day1; it advances each time a one-shot day track finishes.
        /// </summary>
        private int _bgmDayIdx;
        /// <summary>
        /// Whether the current track loops. Only non-looping tracks are checked for ending in
        /// UpdateMusic.
        /// </summary>
        private bool _bgmLoop;

        /// <summary>
        /// The seed is fixed, so random picks, pitches, pans and intervals repeat whenever calls
        /// happen in the same order.
        /// </summary>
        private Mulberry32 _rng = new(0x5EED1234u);

        // per-frame cap per procedural sound
        private readonly int[] _frameCount = new int[(int)ProcSound.Count];
        /// <summary>
        /// Starts at -1 so the first PlayProc call always clears the counters.
        /// </summary>
        private int _frameStamp = -1;

        // Mute: Settings.Mute is the persisted power switch.
        private static bool Muted => Settings.Current.Mute;
        private static float SfxVol => Settings.Current.SfxVol;
        private static float BgmVol => Settings.Current.BgmVol;

        /// <summary>
        /// Set by Awake and cleared by OnDestroy only when it still refers to this instance.
        /// </summary>
        public static AudioService Instance { get; private set; }

        /// <summary>
        /// AddComponent runs Awake at once, which sets Instance before this returns. The GameObject
        /// survives scene loads, so one service spans the whole game.
        /// </summary>
        public static AudioService Ensure()
        {
            if (Instance != null) return Instance;
            var go = new GameObject("AudioService");
            DontDestroyOnLoad(go);
            return go.AddComponent<AudioService>();
        }

        private void Awake()
        {
            // A second instance removes its own GameObject, so the first instance keeps its
            // sources and subscriptions.
            if (Instance != null && Instance != this) { Destroy(gameObject); return; }
            Instance = this;
            // Shared voice pool for one-shots.
            _pool = new VoicePool(transform, 28, "sfx");
            // Four sources loop continuously. Drag, construction and music sources have looping
            // set per clip when they start.
            _bonfire = MakeDedicated("bonfire", true);
            _rain = MakeDedicated("rain", true);
            _fireBed = MakeDedicated("fireBed", true);
            _drone = MakeDedicated("monsterDrone", true);
            _drag = MakeDedicated("drag", false);
            _constr = MakeDedicated("construction", false);
            _bgm[0] = MakeDedicated("bgmA", false);
            _bgm[1] = MakeDedicated("bgmB", false);

            // Both banks load incrementally; Tick keeps polling them until they finish.
            _files.BeginLoad();
            _proc.BeginBake(WebAudioDsp.SR);

            // These handlers are removed in OnDestroy, so a destroyed duplicate never receives
            // events.
            Events.On<SfxEvent>(OnSfx);
            Events.On<Thunder>(OnThunder);
            // The faders start at their targets and do not ramp up from zero. _gSfx is left at 0
            // and eases in through UpdateBuses, where its target also includes the zoom gate.
            _gMaster = Muted ? 0 : MASTER_BASE;
            _gUi = SfxVol;
            _gAmb = SfxVol * AMB_RATIO;
            _gMusic = BgmVol;
        }

        private void OnDestroy()
        {
            Events.Off<SfxEvent>(OnSfx);
            Events.Off<Thunder>(OnThunder);
            if (Instance == this) Instance = null;
        }

        /// <summary>Child source for a loop, drag, construction or music voice;
        /// silent until its gain is applied.</summary>
        private AudioSource MakeDedicated(string name, bool loop)
        {
            // Each source is a child of the service, so it persists with it across scene loads.
            var go = new GameObject(name);
            go.transform.SetParent(transform, false);
            var src = go.AddComponent<AudioSource>();
            src.playOnAwake = false;
            src.loop = loop;
            // 2D with no Doppler and no reverb zones. ConstructionTick later switches its own
            // source to 3D.
            src.spatialBlend = 0f;
            src.dopplerLevel = 0f;
            src.bypassReverbZones = true;
            src.rolloffMode = AudioRolloffMode.Custom;
            src.SetCustomCurve(AudioSourceCurveType.CustomRolloff, VoicePool.FlatRolloff);
            src.minDistance = 0.01f;
            src.maxDistance = 500f;
            src.spread = 25f;
            // Starts silent; ApplyPersistentVolumes sets the real level on the next tick.
            src.volume = 0f;
            return src;
        }

        /// <summary>Public one-shot UI cues for menus and buttons that play
        /// directly instead of queueing Core.Events.</summary>
        public static void PlayUi(UiSfx kind = UiSfx.Click)
        {
            // Does nothing when no service exists, so menus can call this before Ensure.
            if (Instance != null) Instance.Ui(kind);
        }

        /// <summary>
        /// Diagnostics read of the whole mixing/gating state.
        /// </summary>
        public struct Diag
        {
            public bool FilesLoading, ProcReady, FileMusic;
            public BgmTrack Bgm;
            public float Master, Sfx, Ui, Amb, Music;
            public float Zoom01, FireProx, MonProx, CombatProx;
        }
        public bool IsMuted => Muted;

        /// <summary>Flips the persisted mute switch. Returns the new state.</summary>
        public bool ToggleMute()
        {
            // Only flips the stored flag. The master fader then eases toward 0 or toward
            // MASTER_BASE over the following ticks instead of cutting at once.
            Settings.SetMute(!Muted);
            return Muted;
        }

        /// <summary>
        /// A snapshot copied at call time; later ticks do not change the returned value.
        /// </summary>
        public Diag Diagnostics() => new()
        {
            FilesLoading = _files.Loading, ProcReady = _proc.Ready, FileMusic = _fileMusic,
            Bgm = _bgmTrack, Master = _gMaster, Sfx = _gSfx, Ui = _gUi, Amb = _gAmb,
            Music = _gMusic, Zoom01 = _zoom01, FireProx = _fireProx,
            MonProx = _monProx, CombatProx = _combatProx,
        };

        // =====================================================================
        // Per-tick driver
        // =====================================================================
        public void Tick(Sim.Sim sim, float dt, float camX, float camY, float zoom)
        {
            // File-bank pump (no frame cap).
            if (_files.Loading) { _files.Poll(); if (!_files.Loading && !_files.AnyBgm) _proc.BakePads(); }

            // Procedural CPU budget + late pads bake.
            if (!_proc.Ready || _proc.PadsRequested) _proc.Poll(3);

            _camX = camX; _camY = camY;
            _zoom01 = Mathf.Clamp01((zoom - ZOOM_MIN) / (ZOOM_MAX - ZOOM_MIN));
            _placing = sim != null && sim.Placing;
            // With no sim the SFX bus target is 0, so world sounds fade out while UI, ambient and
            // music faders keep tracking their settings.
            if (sim == null) { UpdateBuses(dt, 0f); ApplyPersistentVolumes(); return; }
            // During placement the zoom gate is lifted, so placement feedback stays audible at any
            // zoom.
            float zoomVol = _placing ? 1f : SfxZoomVol(); // placing exempt
            UpdateBuses(dt, zoomVol);
            // While muted the updaters are skipped, but volumes are still applied so the dedicated
            // loops follow the master fader down to 0.
            if (Muted) { ApplyPersistentVolumes(); return; }

            bool night = sim.Time.CurrentPhase == Phase.Night;

            // UpdateEnv runs first so later updaters this tick see fresh proximity values.
            // UpdateBgmFades runs after UpdateMusic so a track started this tick begins easing at
            // once, and ApplyPersistentVolumes comes last to apply every gain changed above.
            UpdateEnv(sim, dt);
            UpdateRain(sim, dt, zoomVol);
            UpdateAmbient(night, dt);
            UpdateMusic(sim, night, dt);
            UpdateWeaponSwing(sim);
            UpdateBoss(sim);
            UpdateDrag(sim, dt);
            UpdateConstruction(sim, dt);
            UpdateFootsteps(sim);
            UpdateBgmFades(dt);
            ApplyPersistentVolumes();
        }

        /// <summary>Advance the bus faders with no world state.</summary>
        public void TickIdle(float dt)
        {
            // A zoom gate of 0 fades the SFX bus to silence while the other buses keep following
            // the settings.
            UpdateBuses(dt, 0f);
            ApplyPersistentVolumes();
        }

        // ----- bus faders -----
        private void UpdateBuses(float dt, float zoomVol)
        {
            // Each fader is moved toward its target by ApproachTarget with its own rate. Mute only
            // drives the master to 0, so every bus reaches silence through the master.
            _gMaster = WebAudioDsp.ApproachTarget(_gMaster, Muted ? 0 : MASTER_BASE, 0.04f, dt);
            // The zoom gate lives in the SFX bus target, so zooming out fades every SFX-bus sound
            // together, including drag and construction loops.
            _gSfx = WebAudioDsp.ApproachTarget(_gSfx, SfxVol * zoomVol, 0.08f, dt);
            _gUi = WebAudioDsp.ApproachTarget(_gUi, SfxVol, 0.04f, dt);
            _gAmb = WebAudioDsp.ApproachTarget(_gAmb, SfxVol * AMB_RATIO, 0.04f, dt);
            _gMusic = WebAudioDsp.ApproachTarget(_gMusic, BgmVol, 0.06f, dt);
        }

        /// <summary>
        /// Bus gain is fader times master. With SfxVol 1, unmuted: ambient is 0.47 × 0.65 = 0.3055,
        /// and UI is 0.65.
        /// </summary>
        private float BusGain(Bus b) => b switch
        {
            Bus.Ui => _gUi * _gMaster,
            Bus.Ambient => _gAmb * _gMaster,
            Bus.Music => _gMusic * _gMaster,
            _ => _gSfx * _gMaster,
        };

        /// <summary>
        /// Called every tick because the bus faders move continuously; the volumes of one-shots
        /// already playing are left unchanged.
        /// </summary>
        private void ApplyPersistentVolumes()
        {
            float amb = BusGain(Bus.Ambient), sfx = BusGain(Bus.Sfx), mus = BusGain(Bus.Music);
            _bonfire.volume = _gBonfire * amb;
            _rain.volume = _gRain * amb;
            _fireBed.volume = _gFireBed * amb;
            _drone.volume = _gDrone * amb;
            _drag.volume = _gDrag * sfx;
            _constr.volume = _gConstr * sfx;
            _bgm[0].volume = _bgmGain[0] * mus;
            _bgm[1].volume = _bgmGain[1] * mus;
        }

        // =====================================================================
        // Zoom / proximity helpers
        // =====================================================================
        private float SfxZoomVol() => Mathf.Clamp01((_zoom01 - 0.5f) / 0.39f);
        /// <summary>
        /// Linear 0..1 ramp of _zoom01 between a and b; with (0.5, 1) a _zoom01 of 0.75 gives 0.5.
        /// </summary>
        private float ZoomGate(float a, float b) => Mathf.Clamp01((_zoom01 - a) / (b - a));

        /// <summary>
        /// Returns the cached listener transform. While none is known it searches at most once per
        /// second and returns null in between.
        /// </summary>
        private Transform Listener()
        {
            if (_listener != null) return _listener;
            _listenerCheckT -= Time.unscaledDeltaTime;
            if (_listenerCheckT > 0) return null;
            _listenerCheckT = 1f;
            var l = FindAnyObjectByType<AudioListener>();
            if (l != null) _listener = l.transform;
            return _listener;
        }

        // ----- one-shot routing -----
        private void Play2D(AudioClip clip, Bus bus, float vol, float pan, float pitch)
        {
            // Near-silent requests are dropped without taking a voice. The bus gain is applied
            // once here, so later fader moves do not reach this voice.
            if (clip == null || vol <= 0.0005f) return;
            var v = _pool.Take(Time.unscaledTime);
            v.clip = clip; v.spatialBlend = 0; v.panStereo = Mathf.Clamp(pan, -1, 1);
            v.pitch = pitch; v.volume = vol * BusGain(bus); v.Play();
        }

        /// <summary>
        /// Places the voice in tile space (x and z) at the listener's height, so only horizontal
        /// distance affects spatial attenuation.
        /// </summary>
        private void Play3D(AudioClip clip, Bus bus, float vol, float pitch, float tileX, float tileY)
        {
            if (clip == null || vol <= 0.0005f) return;
            var l = Listener();
            // tile-space source at the listener's world height
            if (l == null) { Play2D(clip, bus, vol, 0, pitch); return; }
            var v = _pool.Take(Time.unscaledTime);
            v.clip = clip;
            v.transform.position = new Vector3(tileX * TILE_UNIT, l.position.y, tileY * TILE_UNIT);
            v.spatialBlend = 1f;
            v.pitch = pitch;
            v.volume = vol * BusGain(bus);
            v.Play();
        }

        /// <summary>Dispatch one procedural timbre, honouring the per-frame cap
        /// and a file override. <paramref name="procVol"/> applies to the baked
        /// clip, <paramref name="fileVol"/> to the override.</summary>
        private void PlayProc(ProcSound s, Bus bus, float procVol, float fileVol,
                              float pan, float pitch, bool positional, float tx, float ty)
        {
            // The per-sound counters reset on the first call of each new frame, so the cap of 3
            // counts calls within one frame only.
            if (Time.frameCount != _frameStamp) { Array.Clear(_frameCount, 0, _frameCount.Length); _frameStamp = Time.frameCount; }
            // At most 3 plays of one procedural sound per frame, which keeps many simultaneous
            // events from stacking into a single loud burst.
            if (_frameCount[(int)s] >= 3) return;
            // The count also rises when the file override plays, so overrides share the same cap.
            _frameCount[(int)s]++;

            // A file override wins over the baked clip and plays at fileVol without the baked
            // gain.
            var file = _files.Override(s);
            if (file != null)
            {
                if (positional) Play3D(file, bus, fileVol, pitch, tx, ty);
                else Play2D(file, bus, fileVol, pan, pitch);
                return;
            }
            // The baked gain returned with the clip scales procVol, so each baked variant keeps
            // its own level.
            var clip = _proc.Pick(s, ref _rng, out float baked);
            if (clip == null) return;
            if (positional) Play3D(clip, bus, procVol * baked, pitch, tx, ty);
            else Play2D(clip, bus, procVol * baked, pan, pitch);
        }

        private float Rand() => (float)_rng.NextDouble();
        /// <summary>
        /// Uniform pan in [-k, k); with k = 0.3, Rand 0.25 gives -0.15.
        /// </summary>
        private float RandPan(float k) => (Rand() * 2f - 1f) * k;

        /// <summary>Camera-distance attenuation (0..1) with squared falloff.</summary>
        private float CamAtten(float x, float y, float range)
        {
            // Before the first Tick sets the camera, every positioned sound is fully attenuated.
            if (float.IsNaN(_camX)) return 0f;
            float dx = x - _camX, dy = y - _camY;
            // Squared falloff: a source 8 tiles away with range 16 gives t = 0.5 and a result of
            // 0.25; at the range or beyond, the result is 0.
            float t = 1f - Mathf.Sqrt(dx * dx + dy * dy) / range;
            return t <= 0 ? 0f : t * t;
        }

        // =====================================================================
        // UI
        // =====================================================================
        public void Ui(UiSfx kind)
        {
            // UI cues bypass the zoom gate and play only from file clips; a missing clip makes
            // Play2D return early.
            if (Muted) return;
            // Popup on open, click otherwise.
            if (kind == UiSfx.Open) Play2D(_files.Get(ClipId.Popup), Bus.Ui, 0.7f, 0, 1f);
            else Play2D(_files.Get(ClipId.UiClick), Bus.Ui, 0.5f, 0, 1f);
        }

        // =====================================================================
        // Sim event routing
        // =====================================================================
        private void OnSfx(SfxEvent e)
        {
            if (Muted) return;
            // The same zoom gate as the SFX bus, so an event is dropped outright when the bus
            // would be silent anyway.
            float zoomVol = _placing ? 1f : SfxZoomVol();
            if (zoomVol <= 0) return;
            float mul = 1f;
            bool pos = e.HasPos;
            if (pos)
            {
                // Distance is measured from the camera, not from the player. Events at or below
                // 0.02 attenuation are skipped before any voice is used.
                mul = CamAtten(e.X, e.Y, CAM_SFX_RANGE);
                if (mul <= 0.02f) return;
            }
            // Kind is parsed once and shared by every sound type below; sound types with no case
            // here play nothing.
            MatKind kind = AudioKinds.Parse(e.Kind);
            switch (e.Type)
            {
                case SfxType.Gather: Gather(kind, mul, pos, e.X, e.Y); break;
                case SfxType.Tree: Fell(kind, mul, pos, e.X, e.Y); break;
                case SfxType.Build: Build(kind, mul, pos, e.X, e.Y); break;
                case SfxType.PlaceFence: Fence(kind, mul, pos, e.X, e.Y); break;
            }
        }

        /// <summary>
        /// Ore and wood try a file clip group first; anything else goes straight to the procedural
        /// stone sound.
        /// </summary>
        private void Gather(MatKind kind, float mul, bool pos, float x, float y)
        {
            // gather: ore/stone clink, wood crack — 0.9 both.
            float vol = 0.9f * mul;
            // Random pitch between 0.93 and 1.07 for file clips. The procedural fallback uses
            // pitch 1 and takes mul as its volume, so it relies on the baked gain.
            float pitch = 0.93f + Rand() * 0.14f;
            float pan = RandPan(0.1f);
            switch (kind)
            {
                case MatKind.Ore:
                {
                    var c = _files.Pick(ClipGroup.GatherOre, ref _rng);
                    if (c != null) { PlayFile(c, Bus.Sfx, vol, pan, pitch, pos, x, y); break; }
                    PlayProc(ProcSound.GatherOre, Bus.Sfx, mul, vol, pan, 1f, pos, x, y);
                    break;
                }
                case MatKind.Wood:
                {
                    var c = _files.Pick(ClipGroup.GatherWood, ref _rng);
                    if (c != null) { PlayFile(c, Bus.Sfx, vol, pan, pitch, pos, x, y); break; }
                    PlayProc(ProcSound.GatherWood, Bus.Sfx, mul, vol, pan, 1f, pos, x, y);
                    break;
                }
                default:
                    PlayProc(ProcSound.GatherStone, Bus.Sfx, mul, vol, pan, 1f, pos, x, y);
                    break;
            }
        }

        /// <summary>
        /// Wood fells use the tree sound; every other kind uses the stone sound. The override
        /// volume is 0.95 of the attenuation.
        /// </summary>
        private void Fell(MatKind kind, float mul, bool pos, float x, float y)
        {
            // Tree fall for wood, stone fall otherwise.
            PlayProc(kind == MatKind.Wood ? ProcSound.FellWood : ProcSound.FellStone,
                     Bus.Sfx, mul, 0.95f * mul, 0f, 1f, pos, x, y);
        }

        /// <summary>
        /// Metal and stone have their own sounds; any other kind falls back to wood.
        /// </summary>
        private void Build(MatKind kind, float mul, bool pos, float x, float y)
        {
            // Build sound per material: metal/stone/wood.
            var sound = kind == MatKind.Metal ? ProcSound.BuildMetal
                      : kind == MatKind.Stone ? ProcSound.BuildStone : ProcSound.BuildWood;
            PlayProc(sound, Bus.Sfx, mul, 0.95f * mul, 0f, 1f, pos, x, y);
        }

        /// <summary>
        /// Same material mapping as Build, with random pan up to ±0.4 and pitch between 0.94 and
        /// 1.06.
        /// </summary>
        private void Fence(MatKind kind, float mul, bool pos, float x, float y)
        {
            var sound = kind == MatKind.Metal ? ProcSound.FenceMetal
                      : kind == MatKind.Stone ? ProcSound.FenceStone : ProcSound.FenceWood;
            PlayProc(sound, Bus.Sfx, mul, 0.85f * mul, RandPan(0.4f), 0.94f + Rand() * 0.12f, pos, x, y);
        }

        /// <summary>
        /// Routes a file clip to 3D when the event carries a position, otherwise to 2D with the
        /// given pan.
        /// </summary>
        private void PlayFile(AudioClip c, Bus bus, float vol, float pan, float pitch,
                              bool pos, float x, float y)
        {
            if (pos) Play3D(c, bus, vol, pitch, x, y);
            else Play2D(c, bus, vol, pan, pitch);
        }

        private void OnThunder(Core.Thunder t)
        {
            if (Muted) return;
            var clip = _files.Pick(ClipGroup.Thunder, ref _rng);
            if (clip == null) return;
            // Mixed into the SFX bus; weaker peals play lower and quieter.
            float g = t.Gain > 0 ? Mathf.Clamp01(t.Gain) : 1f;
            var v = _pool.Take(Time.unscaledTime);
            v.clip = clip;
            v.spatialBlend = 0;
            v.pitch = (0.97f + Rand() * 0.06f) * Mathf.Lerp(0.82f, 1f, g);
            v.volume = 0.85f * Mathf.Lerp(0.12f, 1f, g) * BusGain(Bus.Sfx);
            // Plays on a pool voice after the event's delay, floored at 0; the zoom gate and
            // camera distance do not apply.
            v.PlayDelayed(Mathf.Max(0, t.Delay));
        }

        // =====================================================================
        // Bonfire / monster proximity (10 Hz)
        // =====================================================================
        private void UpdateEnv(Sim.Sim sim, float dt)
        {
            // Proximity is recomputed at 10 Hz, while the gains below ease every tick toward the
            // latest values.
            _envT -= dt;
            if (_envT <= 0) { _envT = 0.1f; RecomputeProx(sim); }

            // Fire sounds fade in as _zoom01 rises from 0.5 to 1, so they are silent when zoomed
            // out.
            float zFire = ZoomGate(0.5f, 1f);
            float fireVol = _fireProx * zFire;

            // With the bonfire file, that loop carries the fire and the procedural bed sits low
            // underneath (0.1). Without it, the procedural bed alone plays at 0.5.
            var bonfireClip = _files.Get(ClipId.Bonfire);
            if (bonfireClip != null)
            {
                // The bonfire loop is assigned and started only once; after that only its gain
                // changes.
                if (_bonfire.clip == null) { _bonfire.clip = bonfireClip; _bonfire.Play(); }
                _gBonfire = WebAudioDsp.ApproachTarget(_gBonfire, fireVol * 1.8f, 0.2f, dt);
                _gFireBed = WebAudioDsp.ApproachTarget(_gFireBed, fireVol * 0.1f, 0.15f, dt);
            }
            else
            {
                _gFireBed = WebAudioDsp.ApproachTarget(_gFireBed, fireVol * 0.5f, 0.15f, dt);
            }
            // These loops start once the procedural clip exists and then run continuously,
            // silenced only by their gains.
            EnsureLoop(_fireBed, ProcSound.FireBed);
            EnsureLoop(_drone, ProcSound.MonsterDrone);
            _gDrone = WebAudioDsp.ApproachTarget(_gDrone, _monProx * 0.3f, 0.2f, dt);

            if (fireVol > 0.04f)
            {
                _cracklT -= dt;
                if (_cracklT <= 0)
                {
                    PlayProc(ProcSound.Crackle, Bus.Ambient, fireVol, fireVol, RandPan(0.3f), 1f, false, 0, 0);
                    // Intervals shorten as the fire gets closer: at fireVol 1 they are 0.05–0.22
                    // s, and at 0.1 the 0.2 floor makes them 0.25–1.1 s.
                    _cracklT = (0.05f + Rand() * 0.17f) / Mathf.Max(0.2f, fireVol);
                }
            }
            if (_monProx > 0.06f)
            {
                _growlT -= dt;
                if (_growlT <= 0)
                {
                    PlayProc(ProcSound.Growl, Bus.Ambient, _monProx, _monProx, RandPan(0.5f), 1f, false, 0, 0);
                    // Growls come every 0.9–3.1 s at full monster proximity; the 0.25 floor caps
                    // the spacing at four times that.
                    _growlT = (0.9f + Rand() * 2.2f) / Mathf.Max(0.25f, _monProx);
                }
            }
            if (_combatProx > 0.05f)
            {
                _clashT -= dt;
                if (_clashT <= 0)
                {
                    // Clashes play on the SFX bus, unlike crackles and growls, so the zoom gate
                    // also applies to them.
                    PlayProc(ProcSound.Clash, Bus.Sfx, _combatProx, _combatProx, RandPan(0.4f), 1f, false, 0, 0);
                    _clashT = (0.18f + Rand() * 0.4f) / Mathf.Max(0.25f, _combatProx);
                }
            }
        }

        /// <summary>
        /// Does nothing once a clip is assigned. While the bank is not ready it simply retries on
        /// later ticks.
        /// </summary>
        private void EnsureLoop(AudioSource src, ProcSound s)
        {
            if (src.clip != null) return;
            var clip = _proc.Pick(s, ref _rng, out _);
            if (clip == null) return;
            src.clip = clip;
            src.loop = true;
            src.Play();
        }

        /// <summary>
        /// Fire proximity is the strongest camera attenuation over all bases within 13 tiles.
        /// Monster proximity is the strongest over all monsters within 18.
        /// </summary>
        private void RecomputeProx(Sim.Sim sim)
        {
            float fire = 0;
            var bs = sim.Base.Bases;
            for (int i = 0; i < bs.Count; i++)
            {
                float a = CamAtten(bs[i].X, bs[i].Y, 13f);
                if (a > fire) fire = a;
            }
            _fireProx = fire;

            float combat = 0; int near = 0;
            float px = sim.Player.X, py = sim.Player.Y;
            var ms = sim.Monsters;
            for (int i = 0; i < ms.Count; i++)
            {
                var m = ms[i];
                float a = CamAtten(m.X, m.Y, 18f);
                if (a > combat) combat = a;
                float dx = m.X - px, dy = m.Y - py;
                // Counts monsters within 5 tiles of the player (squared distance under 25).
                if (dx * dx + dy * dy < 25f) near++;
            }
            _monProx = combat;
            float active = Mathf.Min(1f, near / 3f);
            if (sim.RaidActive) active = Mathf.Max(active, 0.6f);
            // Combat level is scaled by the player's distance from the camera. With two near
            // monsters active is 0.667; a player 10 tiles away gives 0.25, so the result is about
            // 0.167.
            _combatProx = CamAtten(px, py, 20f) * active;
        }

        // =====================================================================
        // Rain / snow (the Ambient bed)
        // =====================================================================
        private void UpdateRain(Sim.Sim sim, float dt, float zoomVol)
        {
            // Runs only when a rain file exists; there is no procedural rain.
            var clip = _files.Get(ClipId.Rain);
            if (clip == null) return; // no proc fallback — file-only bed
            if (_rain.clip == null) { _rain.clip = clip; _rain.Play(); }
            var w = sim.Weather;
            // Snow keeps the bed silent. Rain at intensity 0.75 gives 0.28 + 0.42 × 0.5 = 0.49;
            // rain at 0.5 or less is silent; a storm at intensity 0 still gives 0.42.
            bool snow = sim.IsSnowingNow();
            float inten = Mathf.Clamp01(w.Intensity);
            float target = 0f;
            if (!snow)
            {
                if (w.Kind == WeatherKind.Storm) target = 0.42f + 0.58f * inten;
                else if (w.Kind == WeatherKind.Rain && inten > 0.5f) target = 0.28f + 0.42f * ((inten - 0.5f) / 0.5f);
            }
            // 0.6s ramp either way
            _gRain = WebAudioDsp.ApproachTarget(_gRain, target * zoomVol, 0.6f, dt);
        }

        // =====================================================================
        // Ambient one-shots gated by phase (birds day / cricket+owl night)
        // =====================================================================
        private void UpdateAmbient(bool night, float dt)
        {
            // By day only bird timers run. Cricket and owl timers pause until night and resume
            // from where they stopped.
            if (!night)
            {
                _birdT -= dt;
                if (_birdT <= 0)
                {
                    PlayProc(ProcSound.Bird, Bus.Ambient, 1f, 0.6f, RandPan(0.7f), 0.92f + Rand() * 0.16f, false, 0, 0);
                    // Birds every 3.5 to 9.5 s, crickets every 0.45 to 0.95 s, owls every 16 to 40
                    // s.
                    _birdT = 3.5f + Rand() * 6f;
                }
                return;
            }
            _cricketT -= dt;
            if (_cricketT <= 0)
            {
                PlayProc(ProcSound.Cricket, Bus.Ambient, 1f, 0.5f, RandPan(0.6f), 1f, false, 0, 0);
                _cricketT = 0.45f + Rand() * 0.5f;
            }
            _owlT -= dt;
            if (_owlT <= 0)
            {
                // Owls prefer a file clip with a small random pitch and fall back to the
                // procedural owl.
                var o = _files.Pick(ClipGroup.Owl, ref _rng);
                if (o != null) Play2D(o, Bus.Ambient, 0.7f, RandPan(0.5f), 0.96f + Rand() * 0.08f);
                else PlayProc(ProcSound.Owl, Bus.Ambient, 1f, 0.7f, RandPan(0.5f), 1f, false, 0, 0);
                _owlT = 16f + Rand() * 24f;
            }
        }

        // =====================================================================
        // BGM state machine: Day1 → BossFight(raid active) → Night → DayCycle
        // =====================================================================
        private void UpdateMusic(Sim.Sim sim, bool night, float dt)
        {
            // Until a music file is banked, procedural pad chords play as one-shots every 6.5 to
            // 10 s and the file state machine is skipped.
            if (!_fileMusic)
            {
                // procedural night/day pads while no tracks are banked
                if (_files.AnyBgm) _fileMusic = true; else
                {
                    _musicT -= dt;
                    if (_musicT <= 0)
                    {
                        var chord = night ? ProcSound.PadNight : ProcSound.PadDay;
                        // The chord set follows the phase, and the index cycles through four
                        // chords.
                        var clip = _proc.At(chord, _chordIdx % 4, out float baked);
                        _chordIdx++;
                        if (clip != null) Play2D(clip, Bus.Music, 0.9f * baked, 0f, 1f);
                        _musicT = 6.5f + Rand() * 3.5f;
                    }
                    return;
                }
            }

            bool raid = sim.RaidActive;
            // A living boss also counts as a raid for music, even when the sim reports no raid.
            if (!raid) { foreach (var m in sim.Monsters) if (m.Hp > 0 && m.BossType.HasValue) { raid = true; break; } }

            // detect the non-looping track ending so we drop back to the cycle
            if (_bgmTrack != BgmTrack.None && !_bgmLoop)
            {
                // A day track that stopped playing sets the state back to None, so the next day
                // pick alternates between Day0 and Day1.
                var live = _bgm[_bgmCur];
                // When a one-shot day track ends, the state returns to None and the day index
                // advances, so the next day pick alternates Day0 and Day1.
                if (live.clip != null && !live.isPlaying) { _bgmTrack = BgmTrack.None; _bgmDayIdx++; }
            }

            // Raid outranks night and night outranks day. A day track already playing is kept
            // until it ends, and only then is the other day track picked.
            BgmTrack desired; bool desiredLoop;
            if (raid) { desired = BgmTrack.Raid; desiredLoop = true; }
            else if (night) { desired = BgmTrack.Night; desiredLoop = true; }
            else if (_bgmTrack == BgmTrack.Day0 || _bgmTrack == BgmTrack.Day1)
            { desired = _bgmTrack; desiredLoop = false; }
            else { desired = _bgmDayIdx % 2 == 0 ? BgmTrack.Day0 : BgmTrack.Day1; desiredLoop = false; }

            // Only a change of track restarts music, so calling this every tick does not retrigger
            // playback.
            if (desired != _bgmTrack) StartBgm(desired, desiredLoop);
        }

        /// <summary>
        /// A missing clip still records the track and loop flag, so no new request is made until
        /// the desired track changes; whatever is playing carries on.
        /// </summary>
        private void StartBgm(BgmTrack track, bool loop)
        {
            var clip = _files.Bgm(track);
            if (clip == null) { _bgmTrack = track; _bgmLoop = loop; return; }
            // inI is the slot now holding the live track, which fades out; outI is the idle slot,
            // which receives the new track.
            int inI = _bgmCur, outI = 1 - _bgmCur;
            if (_bgm[inI].isPlaying)
            {
                _bgmTarget[inI] = 0f; _bgmTc[inI] = 0.9f;
                // The outgoing slot is stopped 2.6 s later by UpdateBgmFades.
                _bgmStopAt[inI] = Time.unscaledTime + 2.6f;
            }
            _bgmCur = outI;
            var src = _bgm[outI];
            // Stopping first cuts any track still fading out on this slot from an earlier switch;
            // its pending stop is cleared below.
            src.Stop();
            src.clip = clip; src.loop = loop; src.time = 0f;
            // The new track starts from 0 gain and rises toward 1 at its own rate.
            _bgmGain[outI] = 0f; _bgmTarget[outI] = 1f; _bgmTc[outI] = 1.3f;
            _bgmStopAt[outI] = -1;
            src.volume = 0f;
            src.Play();
            _bgmTrack = track; _bgmLoop = loop;
        }

        private void UpdateBgmFades(float dt)
        {
            float now = Time.unscaledTime;
            for (int i = 0; i < 2; i++)
            {
                // Both slots ease every tick. A slot past its stop time is stopped and cleared, so
                // the end-of-track check in UpdateMusic does not treat it as finished.
                _bgmGain[i] = WebAudioDsp.ApproachTarget(_bgmGain[i], _bgmTarget[i], _bgmTc[i] <= 0 ? 0.5f : _bgmTc[i], dt);
                if (_bgmStopAt[i] > 0 && now >= _bgmStopAt[i])
                {
                    _bgm[i].Stop(); _bgm[i].clip = null; _bgmStopAt[i] = -1; _bgmGain[i] = 0;
                }
            }
        }

        // =====================================================================
        // Weapon swing (camera-relative attenuation, no range cull)
        // =====================================================================
        private void UpdateWeaponSwing(Sim.Sim sim)
        {
            var p = sim.Player;
            // _prevSwing is updated before any early return, so one swing triggers once even if it
            // is skipped.
            bool started = p.SwingTimer > _prevSwing + 0.05f; _prevSwing = p.SwingTimer;
            // Swings with a gathering tool, or while dead, play nothing here.
            if (!started || p.GatherTool != GatherTool.None || p.Dead) return;
            string wk = p.EquippedWeapon;
            if (IsRangedWeapon(wk)) return; // ranged fire is silent by design
            float mul = CamAtten(p.X, p.Y, CAM_SFX_RANGE);
            if (mul <= 0.02f) return;
            // Any weapon id containing "axe" uses the axe group; all other melee weapons use the
            // sword group. There is no procedural fallback.
            if (wk != null && wk.IndexOf("axe", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                var c = _files.Pick(ClipGroup.AtkAxe, ref _rng);
                if (c != null) Play3D(c, Bus.Sfx, 0.9f * mul, 0.95f + Rand() * 0.1f, p.X, p.Y);
            }
            else
            {
                var c = _files.Pick(ClipGroup.AtkSword, ref _rng);
                if (c != null) Play3D(c, Bus.Sfx, 0.8f * mul, 0.96f + Rand() * 0.08f, p.X, p.Y);
            }
        }

        private static bool IsRangedWeapon(string wk)
        {
            if (string.IsNullOrEmpty(wk)) return false;
            for (int i = 0; i < RANGED.Length; i++)
            {
                if (wk.IndexOf(RANGED[i], StringComparison.OrdinalIgnoreCase) >= 0) return true;
            }
            return false;
        }

        /// <summary>
        /// Edge-triggered: the sting plays when a living boss first appears and again only after
        /// every boss has been gone for at least one tick.
        /// </summary>
        private void UpdateBoss(Sim.Sim sim)
        {
            bool present = false;
            foreach (var m in sim.Monsters) if (m.BossType.HasValue && m.Hp > 0) { present = true; break; }
            if (present && !_bossWasPresent)
            {
                var c = _files.Pick(ClipGroup.Boss, ref _rng);
                if (c != null) Play2D(c, Bus.Sfx, 0.9f, 0, 1f);
            }
            _bossWasPresent = present;
        }

        // =====================================================================
        // Gesture-attracted loops: fence/ghost drag, place slide, construction
        // =====================================================================
        private void UpdateDrag(Sim.Sim sim, float dt)
        {
            // While a fence ghost exists, a change in its length drives the drag sound; otherwise
            // the placement cursor moving does.
            var ghost = sim.FenceGhost();
            if (ghost != null)
            {
                var g = ghost.Value;
                float dx = g.Bx - g.Ax, dy = g.By - g.Ay;
                float len = Mathf.Sqrt(dx * dx + dy * dy);
                bool moving = false;
                if (!float.IsNaN(_fenceGhostLen))
                {
                    float delta = Mathf.Abs(len - _fenceGhostLen);
                    // Length changes of 0.0008 tiles or less are treated as no movement.
                    if (delta > 0.0008f)
                    {
                        moving = true;
                        var kind = AudioKinds.Parse(g.Kind);
                        if (kind == MatKind.Wood) { FenceDrag(ClipGroup.WoodDrag, ProcSound.RollWood); }
                        else if (kind == MatKind.Stone) { FenceDrag(ClipGroup.StoneDrag, ProcSound.RollStone); }
                        else
                        {
                            // metal: sporadic roll-over chatter every ~0.42 tile
                            _fenceRollAcc += delta;
                            // Metal has no drag loop; each 0.42 of accumulated length plays one
                            // roll, so a delta of 0.5 plays one and keeps 0.08.
                            while (_fenceRollAcc >= 0.42f) { _fenceRollAcc -= 0.42f; FenceRoll(kind); }
                        }
                    }
                }
                _fenceGhostLen = len;
                // Clearing the cursor position stops a fence drag from counting as cursor movement
                // on the next tick.
                _placeLastX = float.NaN;
                // After movement stops, 0.16 s of idle passes before StopDrag is called.
                if (moving) _dragIdle = 0.16f; else { _dragIdle -= dt; if (_dragIdle <= 0) StopDrag(); }
            }
            else
            {
                _fenceGhostLen = float.NaN; _fenceRollAcc = 0;
                if (sim.Placing && sim.HasPlaceSelection())
                {
                    bool moving = false;
                    if (!float.IsNaN(_placeLastX))
                    {
                        float dx = sim.PlaceX - _placeLastX, dy = sim.PlaceY - _placeLastY;
                        if (Mathf.Sqrt(dx * dx + dy * dy) > 0.05f)
                        {
                            moving = true;
                            var def = BaseDefs.Def(sim.PlaceType);
                            // Fence, road and wire items use their material; every other item
                            // slides as stone.
                            var kind = (def != null && (def.Fence || def.Road || def.Wire))
                                ? AudioKinds.Parse(sim.MatKindOf(sim.PlaceType)) : MatKind.Stone;
                            if (kind == MatKind.Wood) FenceDrag(ClipGroup.WoodDrag, ProcSound.RollWood);
                            else FenceDrag(ClipGroup.StoneDrag, ProcSound.RollStone);
                        }
                    }
                    // The cursor is recorded every tick, so the next movement is measured from
                    // here.
                    _placeLastX = sim.PlaceX; _placeLastY = sim.PlaceY;
                    if (moving) _dragIdle = 0.16f; else { _dragIdle -= dt; if (_dragIdle <= 0) StopDrag(); }
                }
                else { _placeLastX = float.NaN; StopDrag(); }
            }

            // A pending stop fades the drag gain toward 0 and then cuts and clears the source at
            // the scheduled time.
            if (_dragStopAt > 0)
            {
                _gDrag = WebAudioDsp.ApproachTarget(_gDrag, 0, 0.04f, dt);
                if (Time.unscaledTime >= _dragStopAt)
                {
                    _drag.Stop(); _drag.clip = null; _dragStopAt = -1; _gDrag = 0;
                }
            }
        }

        /// <summary>
        /// A pending stop is cancelled by cutting the old voice, so the next line can start a fresh
        /// one.
        /// </summary>
        private void FenceDrag(ClipGroup group, ProcSound fallback)
        {
            if (_dragStopAt > 0)
            {
                _drag.Stop(); _drag.clip = null; _dragStopAt = -1; _gDrag = 0;
            }
            // A playing file voice is left to finish, since the clip does not loop.
            if (_drag.isPlaying) return;
            var clip = _files.Pick(group, ref _rng);
            if (clip == null)
            {
                // Without a file clip each moving tick plays a procedural roll, limited by the
                // per-frame cap.
                FenceRoll(fallback == ProcSound.RollWood ? MatKind.Wood : MatKind.Stone);
                return;
            }
            _drag.clip = clip; _drag.loop = false; _drag.time = 0;
            // Starts at a fixed 0.7 drag gain with the current SFX bus gain applied at once.
            _gDrag = 0.7f; _dragStopAt = -1;
            _drag.volume = _gDrag * BusGain(Bus.Sfx);
            _drag.Play();
        }

        private void StopDrag()
        {
            // Schedules the cut only once; a silent source or an already pending stop makes this a
            // no-op.
            if (!_drag.isPlaying || _dragStopAt > 0) return;
            _dragStopAt = Time.unscaledTime + 0.16f;
        }

        private void FenceRoll(MatKind kind)
        {
            // fence_roll: short roll chatter per material kind.
            PlayProc(kind == MatKind.Metal ? ProcSound.RollMetal
                   : kind == MatKind.Stone ? ProcSound.RollStone : ProcSound.RollWood,
                Bus.Sfx, 1f, 0.35f, RandPan(0.35f), 0.85f + Rand() * 0.3f, false, 0, 0);
        }

        /// <summary>
        /// Sums progress of unfinished buildings (progress below 1) within range of the camera and
        /// keeps the one with the strongest attenuation as the loop position.
        /// </summary>
        private void UpdateConstruction(Sim.Sim sim, float dt)
        {
            float sumProg = 0f, best = 0f, bestX = 0, bestY = 0;
            var bs = sim.Base.Buildings;
            for (int i = 0; i < bs.Count; i++)
            {
                var b = bs[i];
                if (b.Cprog == null || b.Cprog.Value >= 1) continue;
                float m = CamAtten(b.Gx, b.Gy, CAM_SFX_RANGE);
                if (m <= 0) continue;
                sumProg += b.Cprog.Value;
                if (m > best) { best = m; bestX = b.Gx; bestY = b.Gy; }
            }
            // Progress counts only when the sum rises by more than 1e-5. A building finishing
            // drops out of the sum without counting.
            bool progressed = !float.IsNaN(_constrProgSum) && sumProg > _constrProgSum + 1e-5f;
            _constrProgSum = sumProg;
            if (progressed && best > 0)
            {
                // Each progress tick holds the loop eligible for 0.7 s.
                _constrActiveT = 0.7f;
                _constrX = bestX; _constrY = bestY;
            }
            else _constrActiveT = Mathf.Max(0, _constrActiveT - dt);

            // When world SFX is zoomed out the loop is not started, and a playing loop fades.
            if (_constrActiveT > 0 && SfxZoomVol() > 0)
            {
                ConstructionTick(best);
                return;
            }

            if (_constr.isPlaying)
            {
                _gConstr = WebAudioDsp.ApproachTarget(_gConstr, 0, 0.05f, dt);
                // The loop fades out and is stopped and cleared once its gain drops below 0.002.
                if (_gConstr < 0.002f) { _constr.Stop(); _constr.clip = null; _gConstr = 0; }
            }
        }

        /// <summary>
        /// Starts a loop only when the source is idle, at the construction position from the last
        /// progress tick; a playing clip keeps its pitch, level and position.
        /// </summary>
        private void ConstructionTick(float vol)
        {
            if (_constr.isPlaying) return;
            var clip = _files.Pick(ClipGroup.BuildLoop, ref _rng);
            if (clip == null) return;
            _constr.clip = clip;
            _constr.pitch = 0.94f + Rand() * 0.12f;
            _constr.spatialBlend = 1f;
            var l = Listener();
            _constr.transform.position = new Vector3(_constrX * TILE_UNIT,
                l != null ? l.position.y : 0f, _constrY * TILE_UNIT);
            // Level follows attenuation within 0.12 to 0.8: attenuation 0.5 gives 0.36, and 0.1
            // gives 0.072, which is raised to 0.12.
            _gConstr = Mathf.Clamp(0.72f * vol, 0.12f, 0.8f);
            _constr.volume = _gConstr * BusGain(Bus.Sfx);
            _constr.Play();
        }

        // =====================================================================
        // Player footstep — 0.46 tile accumulator, 3D from the source tile.
        // =====================================================================
        private void UpdateFootsteps(Sim.Sim sim)
        {
            // Movements of 1.5 tiles or more in one tick, or steps while dead or standing still,
            // play nothing and cap the accumulator at 0.3.
            var p = sim.Player;
            if (!float.IsNaN(_lastX))
            {
                float dx = p.X - _lastX, dy = p.Y - _lastY;
                float d = Mathf.Sqrt(dx * dx + dy * dy);
                if (!p.Dead && d > 0.0006f && d < 1.5f)
                {
                    _strideAcc += d;
                    // The accumulator resets to 0 rather than carrying the remainder, so steps
                    // fire every 0.46 tiles or slightly more.
                    if (_strideAcc >= 0.46f) { _strideAcc = 0; Footstep(p.X, p.Y); }
                }
                else _strideAcc = Mathf.Min(_strideAcc, 0.3f);
            }
            _lastX = p.X; _lastY = p.Y;
        }

        /// <summary>
        /// A walk file plays at the player's tile at a fixed 0.55; otherwise the positional
        /// procedural footstep is used.
        /// </summary>
        private void Footstep(float x, float y)
        {
            var clip = _files.Pick(ClipGroup.Walk, ref _rng);
            if (clip != null) { Play3D(clip, Bus.Sfx, 0.55f, 0.94f + Rand() * 0.12f, x, y); return; }
            PlayProc(ProcSound.Footstep, Bus.Sfx, 1f, 0.8f, RandPan(0.25f), 1f, true, x, y);
        }
    }
}
