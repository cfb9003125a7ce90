/*
 * Renders the base's buildings, fences, construction scaffolds, campfires and health bars each
 * frame through GPU instancing with Graphics.RenderMeshPrimitives. Update reads the simulation to
 * rebuild the per-frame campfire list, construction sites and progress bars and to emit smoke.
 * LateUpdate then restarts every instance batch, fills the batches from buildings, campfires and
 * sites, and submits them all in one RenderAll pass. Meshes come from a BuildingMeshCache keyed by
 * blueprint id, skin or procedural type plus variant, wrapped in Slots whose batches are kept for
 * the component's lifetime, and at most one new slot is built per frame. Newly placed and
 * demolished buildings animate through short pop and shrink curves tracked in dictionaries keyed
 * by Building reference.
 */
using System;
using System.Collections.Generic;
using FenleZo.Build;
using FenleZo.Core;
using FenleZo.Sim;
using FenleZo.World;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;

namespace FenleZo.Render
{
    /// <summary>
    /// A single scene-wide instance is kept in I; Awake destroys any second copy. The fixed
    /// execution order places its Update and LateUpdate after scripts with lower order values, so
    /// simulation and camera state set earlier in the frame are already current when batches are
    /// filled.
    /// </summary>
    [DisallowMultipleComponent]
    [DefaultExecutionOrder(225)]
    public sealed class BuildingsRoot : MonoBehaviour
    {
        /// <summary>
        /// Instance batches for campfire geometry, created in BuildCampfireBatches, restarted each
        /// frame in BeginCampfireBatches and submitted in RenderCampfires; embers go through the
        /// glow render params and flames through the flame material.
        /// </summary>
        private Batch _campLogs;
        private Batch _campEmbers;
        private Batch _campFlames;
        /// <summary>
        /// Tuning constants for campfire visuals; HEARTH_W is the target width the fireplace prefab
        /// is scaled to, and FIRE_FX_SCALE multiplies the tier flame scale for the fire effect
        /// prefab.
        /// </summary>
        private const float CAMP_SCALE = 2.5f;
        private const float FLAME_SIZE = 0.42f;
        private const float FLAME_RADIUS = 0.42f;
        /// <summary>
        /// Upper bound on how many campfire prop and effect pool slots FillCampfires fills per
        /// frame; camps past this count still run through the loop but get no prop.
        /// </summary>
        private const int CAMP_PROP_MAX = 12;
        private const float HEARTH_W = 0.95f;
        private const float FIRE_FX_SCALE = 0.35f;
        /// <summary>
        /// Lazily cloned log material shared by every fireplace prop instance, created once by
        /// CampLogMaterial from the first prefab renderer.
        /// </summary>
        private Material _campLogMat;
        // ---- 비계(짓는 중) ----------------------------------------
        private const float SCAFFOLD_POST_H = 0.5f;
        /// <summary>
        /// Scaffold colour is converted from hex on the first FillConstruction call and reused; the
        /// ready flag guards that one-time conversion.
        /// </summary>
        private Vector3 _scaffoldCol;
        private bool _scaffoldColReady;
        /// <summary>
        /// Shader names looked up with Shader.Find in Awake; a missing prop shader disables the
        /// component, a missing flame shader only falls back to the glow material.
        /// </summary>
        public const string PROP_SHADER = "FenleZo/Prop";
        /// <summary>
        /// Per-batch instance capacities handed to InstBatch; the stone-wall rail cap is larger
        /// because PutStoneWall pushes one instance per stone into the Rail batch.
        /// </summary>
        private const int PARTS_CAP = 256;
        private const int FALLBACK_CAP = 256;
        private const int POST_CAP = 4000;
        private const int RAIL_CAP = 8000;
        private const int RAIL_STONE_CAP = 24000;
        private const int SCAFFOLD_CAP = 2400;
        private const int BAR_CAP = 512;
        private const int CAMP_CAP = 128;
        /// <summary>
        /// Size cap for the pooled campfire point lights.
        /// </summary>
        private const int MAX_CAMPFIRE_LIGHTS = 6;
        /// <summary>
        /// Hover state set from outside; a building is highlighted only when its Gx and Gy match
        /// HoverGx and HoverGy exactly.
        /// </summary>
        public bool HoverValid;
        public float HoverGx;
        public float HoverGy;
        /// <summary>
        /// When true, buildings, campfires, scaffolds, dying animations and health bars are not
        /// filled, though bookkeeping such as _seen and _bSnap still runs.
        /// </summary>
        public bool Underground;
        private Material _solidMat;
        private Material _glowMat;
        private Material _barMat;
        /// <summary>
        /// Render parameter sets built once in BuildRenderParams and reused; their worldBounds and
        /// matProps are rewritten every frame before drawing.
        /// </summary>
        private RenderParams _rpShadow;
        private RenderParams _rpNoShadow;
        private RenderParams _rpGlow;
        private RenderParams _rpBar;
        private RenderParams _rpFlame;
        /// <summary>
        /// Set at the end of a successful Awake; Update and LateUpdate do nothing while it is
        /// false.
        /// </summary>
        private bool _ok;
        private Batch _fallback;
        private Batch _fallbackNoShadow;
        private Batch _scaffold;
        private Batch _bar;
        /// <summary>
        /// Count of new mesh slots built this frame, reset in LateUpdate; GetProcSlot and GetIdSlot
        /// refuse to build a second one in the same frame.
        /// </summary>
        private int _builtThisFrame;
        /// <summary>
        /// Accumulated Time.deltaTime used as the clock for pop-in, dying animations, generator
        /// jitter and scaffold wobble.
        /// </summary>
        private float _fireTime;
        /// <summary>
        /// True when a camera was found this frame and _planes holds its frustum; all frustum tests
        /// are skipped otherwise.
        /// </summary>
        private bool _cullActive;
        /// <summary>
        /// Set per building in FillBuildings so Push helpers (via Hov and PutParts) brighten the
        /// hovered building, and cleared after the loop and in RenderDying.
        /// </summary>
        private bool _hoverBright;
        /// <summary>
        /// False until the first FillBuildings pass finishes; buildings first seen during that pass
        /// are treated as already grown, and demolition detection is skipped until then.
        /// </summary>
        private bool _bornSeeded;
        public const string FLAME_SHADER = "FenleZo/Flame";
        private Material _flameMat;
        private float _camYaw;
        /// <summary>
        /// Squared distances from the player in tiles: beyond _bldCullR2 buildings and campfires
        /// are not drawn, beyond _bldShadowR2 building parts go to the no-shadow batch.
        /// </summary>
        private float _bldCullR2;
        private float _bldShadowR2;
        /// <summary>
        /// Single-entry cache for GetGhostEntry, keyed by type plus _ghostCacheVariant (-1 for
        /// skins, int.MinValue when empty).
        /// </summary>
        private string _ghostCacheType;
        private BuildingMeshCache.Entry _ghostCacheEntry;

        /// <summary>
        /// Neighbour offsets checked by PutFence in order south, north, west, east; indices 0 and 1
        /// produce rails along z, 2 and 3 along x.
        /// </summary>
        private static readonly int[] FENCE_NX = { 0, 0, -1, 1 };
        private static readonly int[] FENCE_NY = { -1, 1, 0, 0 };

        /// <summary>
        /// Capacities here are fixed at creation; InstBatch receives them along with a growth step
        /// of 64 in the Batch constructor.
        /// </summary>
        private void BuildCampfireBatches()
        {
            _campLogs = new Batch(BuildingPrims.Box, 256);
            _campEmbers = new Batch(BuildingPrims.Box, CAMP_CAP);
            _campFlames = new Batch(BuildingPrims.Flame, 1024);
        }
        /// <summary>
        /// Must run before any campfire Push in the frame so instances from the previous frame are
        /// discarded.
        /// </summary>
        private void BeginCampfireBatches()
        {
            _campLogs.Inst.Begin();
            _campEmbers.Inst.Begin();
            _campFlames.Inst.Begin();
        }
        /// <summary>
        /// Null-conditional because OnDestroy can run after an Awake that bailed out before
        /// BuildBatches.
        /// </summary>
        private void ReleaseCampfireBatches()
        {
            _campLogs?.Inst.Release();
            _campEmbers?.Inst.Release();
            _campFlames?.Inst.Release();
        }
        /// <summary>
        /// d is the no-shadow solid params and gl the glow params, as passed from RenderAll.
        /// </summary>
        private void RenderCampfires(ref RenderParams d, ref RenderParams gl)
        {
            Draw(_campLogs, ref d);
            Draw(_campEmbers, ref gl);
            Draw(_campFlames, ref _rpFlame);
        }
        /// <summary>
        /// Rebuilds _camps from player base camps, standalone campfire buildings and nearby rival
        /// shelters, sorted nearest first, and emits campfire smoke. FillCampfires consumes the
        /// list in LateUpdate.
        /// </summary>
        private void TickCampfires(Sim.Sim sim, int seed, Ambient.SmokeRibbons smoke, float darkness)
        {
            _camps.Clear();
            // Underground, the list stays empty so FillCampfires hides every prop, and the point
            // lights are switched off.
            if (Underground) { DisableLights(0); return; }
            float px = sim.Player.X;
            float py = sim.Player.Y;
            {
                var bi = sim.Base.Bases;
                for (int bci = 0; bci < bi.Count; bci++)
                    AddCamp(bi[bci].X, bi[bci].Y, Mathf.Clamp(bi[bci].Tier ?? 1, 1, 3), px, py,
                        bi[bci].Lit ?? true, sim.Base.HasBlueprintCampfireAt(bi[bci].X, bi[bci].Y));
            }
            var bs = sim.Base.Buildings;
            for (int i = 0; i < bs.Count; i++)
            {
                Building b = bs[i];
                // Campfire buildings that carry a blueprint are drawn by the blueprint path in
                // FillBuildings, so only plain ones become camps here.
                if (b.Type != "campfire" || !string.IsNullOrEmpty(b.BlueprintId)) continue;
                AddCamp(b.Gx, b.Gy, 1, px, py, true);
            }
            List<RivalShelter> bases = sim.RivalShelters;
            if (bases != null)
            {
                // Rival shelters are limited to the camera view radius plus 8 tiles around the
                // player; with zoom fallback 1 when no FollowCamera exists.
                float camR = ViewCulling.ViewR(FollowCamera.I != null ? FollowCamera.I.Zoom : 1f) + 8f;
                float camR2 = camR * camR;
                for (int i = 0; i < bases.Count; i++)
                {
                    float ddx = bases[i].X - px, ddy = bases[i].Y - py;
                    if (ddx * ddx + ddy * ddy > camR2) continue;
                    AddCamp(bases[i].X, bases[i].Y, Mathf.Clamp(bases[i].Tier, 1, 3), px, py, true);
                }
            }
            // Sorting nearest first means that when more than CAMP_PROP_MAX camps are visible,
            // FillCampfires gives the pooled props to the closest ones.
            _camps.Sort(CAMP_COMPARE);
            int nProps = 0;
            for (int i = 0; i < _camps.Count; i++)
            {
                Camp c = _camps[i];
                int tier = c.Tier - 1;
                float h = (float)WorldGen.HeightAt(seed, c.Gx, c.Gy);
                Vector3 p = RenderConst.TileToWorld(c.Gx, c.Gy, h);
                float baseY = p.y;
                if (smoke != null && c.Lit)
                {
                    // Smoke key packs the rounded tile coordinates masked to 13 bits each as
                    // x*8192+y, offset by 1<<25 for campfires; for tile (10, 3) that is 33554432 +
                    // 81920 + 3 = 33636355. Other smoke and fire sources use different offsets.
                    int sk = MathJs.RoundI(c.Gx), sl = MathJs.RoundI(c.Gy);
                    int key = (1 << 25) + (sk & 8191) * 8192 + (sl & 8191);
                    // Plume height and width grow with tier; opacity drops by up to 10 percent as
                    // darkness approaches 1.
                    smoke.Show(key, p.x, baseY + 1.10f, p.z, 6.2f + tier * 1.2f, 0.36f + tier * 0.06f, 0.74f * (1f - 0.1f * darkness), 0xE0DCCF, 0.7f);
                }
            }
            // Pushes the current darkness and the public light scale to the shared fire effect
            // each frame.
            if (FireFx.I != null)
            {
                FireFx.I.Darkness = darkness;
                FireFx.I.LightScale = CampfireLightScale;
            }
            DisableLights(nProps);
        }
        /// <summary>
        /// Stores the squared distance to the player so the list can be sorted by CAMP_COMPARE.
        /// </summary>
        private void AddCamp(float gx, float gy, int tier, float px, float py, bool lit = true, bool ownHearth = false)
        {
            float dx = gx - px, dy = gy - py;
            _camps.Add(new Camp { Gx = gx, Gy = gy, Tier = tier, D2 = dx * dx + dy * dy, Lit = lit, OwnHearth = ownHearth });
        }
        /// <summary>
        /// Lights are created lazily up to idx, parented to this object, and start disabled; the
        /// caller enables them.
        /// </summary>
        private Light GetLight(int idx)
        {
            while (_campLights.Count <= idx)
            {
                var go = new GameObject("RF_CampfireLight" + _campLights.Count);
                go.transform.SetParent(transform, false);
                var li = go.AddComponent<Light>();
                li.type = LightType.Point;
                li.color = new Color(1f, 0.478f, 0.18f);
                li.shadows = LightShadows.None;
                li.shadowNearPlane = 0.2f;
                li.enabled = false;
                _campLights.Add(li);
            }
            return _campLights[idx];
        }
        private void DisableLights(int from)
        {
            for (int i = from; i < _campLights.Count; i++) _campLights[i].enabled = false;
        }
        /// <summary>
        /// Clones the first renderer's shared material once and recolours it through both
        /// _BaseColor and _Color, whichever the shader has. HideAndDontSave keeps the clone out of
        /// the scene and saved assets.
        /// </summary>
        private Material CampLogMaterial(Renderer[] rends)
        {
            if (_campLogMat != null) return _campLogMat;
            Material src = (rends != null && rends.Length > 0) ? rends[0].sharedMaterial : null;
            if (src == null) return null;
            _campLogMat = new Material(src);
            _campLogMat.name = "RF_CampLog";
            _campLogMat.hideFlags = HideFlags.HideAndDontSave;
            if (_campLogMat.HasProperty(ID_BaseColor)) _campLogMat.SetColor(ID_BaseColor, LOG_COLOR);
            if (_campLogMat.HasProperty("_Color")) _campLogMat.SetColor("_Color", LOG_COLOR);
            return _campLogMat;
        }
        /// <summary>
        /// Looks the prefab up in PropCatalog, instantiates it under this transform and leaves it
        /// inactive so the caller decides when to show it; returns null and logs when the key is
        /// missing.
        /// </summary>
        private GameObject SpawnCampPrefab(string key, string name)
        {
            GameObject prefab;
            float yaw;
            if (!PropCatalog.TryGet(key, out prefab, out yaw) || prefab == null)
            {
                Debug.LogWarning("[Campfire] 프랍 '" + key + "' 를 못 찾았다 — ArtImport 로 카탈로그를 다시 만들 것");
                return null;
            }
            GameObject go = Instantiate(prefab, transform);
            go.name = name;
            go.SetActive(false);
            return go;
        }
        /// <summary>
        /// Grows the fireplace pool up to idx. A null prefab is still added, with scale 1, so
        /// _campProps and _campPropScale stay index-aligned.
        /// </summary>
        private GameObject GetCampProp(int idx)
        {
            while (_campProps.Count <= idx)
            {
                GameObject go = SpawnCampPrefab("fireplace", "RF_Fireplace" + _campProps.Count);
                float scale = 1f;
                if (go != null)
                {
                    Renderer[] rends = go.GetComponentsInChildren<Renderer>(true);
                    if (rends.Length > 0)
                    {
                        // The width is the larger of x and z over the union of all child renderer
                        // bounds, and scale maps it to HEARTH_W; a prefab 1.9 wide gets scale 0.5.
                        Bounds b = rends[0].bounds;
                        for (int r = 1; r < rends.Length; r++) b.Encapsulate(rends[r].bounds);
                        float w = Mathf.Max(b.size.x, b.size.z);
                        if (w > 0.001f) scale = HEARTH_W / w;
                    }
                    Material logMat = CampLogMaterial(rends);
                    if (logMat != null)
                        for (int r = 0; r < rends.Length; r++) rends[r].sharedMaterial = logMat;
                }
                _campProps.Add(go);
                _campPropScale.Add(scale);
            }
            return _campProps[idx];
        }
        /// <summary>
        /// Fire effect pool, grown in step with the prop pool; entries can be null when the catalog
        /// lacks the prefab.
        /// </summary>
        private GameObject GetCampFx(int idx)
        {
            while (_campFx.Count <= idx)
                _campFx.Add(SpawnCampPrefab("fx_fire", "RF_CampFx" + _campFx.Count));
            return _campFx[idx];
        }
        /// <summary>
        /// Hides pool entries from index from onward, so entries used this frame stay visible and
        /// the rest are hidden.
        /// </summary>
        private void DisableCampProps(int from)
        {
            for (int i = from; i < _campProps.Count; i++)
                if (_campProps[i] != null) _campProps[i].SetActive(false);
            for (int i = from; i < _campFx.Count; i++)
                if (_campFx[i] != null) _campFx[i].SetActive(false);
        }
        /// <summary>
        /// Places fireplace props and fire effects for the camps gathered in Update, using pool
        /// slot nF per visible camp. Relies on _bldCullR2, _cullActive and the frustum planes set
        /// earlier in LateUpdate.
        /// </summary>
        private void FillCampfires(GameRoot gr)
        {
            if (Underground || _camps.Count == 0)
            {
                DisableCampProps(0);
                return;
            }
            int seed = gr.WorldSeed;
            float px = gr.PlayerTileX, py = gr.PlayerTileY;
            int nF = 0;
            for (int i = 0; i < _camps.Count; i++)
            {
                Camp c = _camps[i];
                float ddx = c.Gx - px, ddy = c.Gy - py;
                if (ddx * ddx + ddy * ddy > _bldCullR2) continue;
                // Converts tier 1..3 to index 0..2 into FLAME_TIER_SCALE, giving scale 1, 1.5 or
                // 1.875.
                int tier = Mathf.Clamp(c.Tier - 1, 0, 2);
                float h = (float)WorldGen.HeightAt(seed, c.Gx, c.Gy);
                Vector3 p = RenderConst.TileToWorld(c.Gx, c.Gy, h);
                float baseY = p.y;
                // Sphere centred 1.2 above the ground with radius 3.2 roughly covers prop and
                // flames.
                if (_cullActive && !SphereInFrustum(p.x, baseY + 1.2f, p.z, 3.2f)) continue;
                if (nF >= CAMP_PROP_MAX) continue;
                float s = FLAME_TIER_SCALE[tier];
                // A base with its own blueprint hearth already has the fireplace geometry, so the
                // pooled prop for this slot is hidden and only the fire effect is placed.
                if (c.OwnHearth)
                {
                    GameObject go = GetCampProp(nF);
                    if (go != null && go.activeSelf) go.SetActive(false);
                }
                else
                {
                    List<Part> skin = SkinPartsOf("campfire");
                    if (skin != null)
                    {
                        // A skinned campfire is drawn as instanced parts facing 0 at full scale
                        // with shadows, and the prefab is hidden; GetIdSlot may return null under
                        // the per-frame build budget, in which case nothing is drawn this frame.
                        PutParts(GetIdSlot(SkinKeyOf("campfire"), skin), seed, c.Gx, c.Gy, 0f, 1f, true);
                        GameObject gp = GetCampProp(nF);
                        if (gp != null && gp.activeSelf) gp.SetActive(false);
                    }
                    else
                    {
                        GameObject go = GetCampProp(nF);
                        if (go != null)
                        {
                            // Prop scale is the width-fit scale times the tier scale; a prop
                            // fitted at 0.5 on a tier 3 camp gets 0.9375.
                            float ps = _campPropScale[nF] * s;
                            go.transform.SetPositionAndRotation(new Vector3(p.x, baseY, p.z), Quaternion.identity);
                            go.transform.localScale = new Vector3(ps, ps, ps);
                            if (!go.activeSelf) go.SetActive(true);
                        }
                    }
                }
                GameObject fx = GetCampFx(nF);
                // Unlit camps hide their effect but still consume a pool slot, so nF advances in
                // every branch that reaches here.
                if (fx != null && !c.Lit)
                {
                    if (fx.activeSelf) fx.SetActive(false);
                    nF++;
                }
                else
                {
                    if (fx != null)
                    {
                        // The effect sits 0.225 above the ground and is scaled by the tier scale
                        // times FIRE_FX_SCALE.
                        fx.transform.SetPositionAndRotation(new Vector3(p.x, baseY + 0.225f, p.z), Quaternion.identity);
                        float fs = s * FIRE_FX_SCALE;
                        fx.transform.localScale = new Vector3(fs, fs, fs);
                        if (!fx.activeSelf) fx.SetActive(true);
                    }
                    nF++;
                }
            }
            // Pool entries past the last used slot are hidden, which also covers camps that moved
            // out of view since last frame.
            DisableCampProps(nF);
        }
        /// <summary>
        /// Tracks unfinished buildings as Sites that rise in over 0.35 s and sink out over 0.5 s
        /// after finishing or removal, and queues progress bars and dust smoke. Everything is
        /// marked dead first, then revived by buildings still under construction.
        /// </summary>
        private void TickConstruction(Sim.Sim sim, int seed, Ambient.SmokeRibbons smoke, float darkness)
        {
            float dt = Time.deltaTime;
            _drawSites.Clear();
            _bars.Clear();
            foreach (var kv in _sites) kv.Value.Alive = false;
            var bs = sim.Base.Buildings;
            for (int i = 0; i < bs.Count; i++)
            {
                Building b = bs[i];
                // Fences, campfires, wires, roads and built buildings get no scaffold.
                if (BuildingArt.IsFenceType(b.Type) || b.Type == "campfire" || b.Type == "wire") continue;
                ManualDef bd = BaseDefs.Def(b.Type);
                if (bd != null && bd.Road) continue;
                if (BaseDefs.IsBuilt(b)) continue;
                if (!_sites.TryGetValue(b, out var st))
                {
                    // Footprint falls back to 0.5 for plain buildings and 1 for blueprint
                    // buildings when the building does not set one.
                    st = new Site { Gx = b.Gx, Gy = b.Gy, Fp = b.Footprint ?? (string.IsNullOrEmpty(b.BlueprintId) ? 0.5f : 1f) };
                    _sites[b] = st;
                }
                st.Gx = b.Gx; st.Gy = b.Gy;
                if (b.Footprint.HasValue) st.Fp = b.Footprint.Value;
                st.Alive = true;
                // Rise reaches 1 after 0.35 s of frames; at 60 fps each frame adds about 0.048.
                st.Rise = Mathf.Min(1f, st.Rise + dt / 0.35f);
                _drawSites.Add(st);
                if (InSight(sim, b.Gx, b.Gy))
                {
                    float hm = (float)WorldGen.HeightAt(seed, b.Gx, b.Gy);
                    Vector3 q = RenderConst.TileToWorld(b.Gx, b.Gy, hm);
                    // Bar is placed 0.95 above the terrain height and filled by construction
                    // progress clamped to 0..1, only when the site is in sight of the player,
                    // territory or a worker.
                    _bars.Add(new Vector4(q.x, hm * RenderConst.HEIGHT_UNIT + 0.95f, q.z,
                        Mathf.Clamp01(b.Cprog ?? 0f)));
                }
                if (smoke != null && st.Rise >= 1f && InSight(sim, b.Gx, b.Gy))
                {
                    float hm = (float)WorldGen.HeightAt(
                        seed, MathJs.Round(b.Gx), MathJs.Round(b.Gy));
                    Vector3 q = RenderConst.TileToWorld(b.Gx, b.Gy, hm);
                    // Construction smoke uses offset 1<<24 with the same 13-bit coordinate packing
                    // as campfire smoke, and starts only once the scaffold has fully risen.
                    int lk = (1 << 24) + (MathJs.RoundI(b.Gx) & 8191) * 8192 +
                        (MathJs.RoundI(b.Gy) & 8191);
                    smoke.Show(lk, q.x, Mathf.Max(0f, hm) * RenderConst.HEIGHT_UNIT + 0.5f,
                        q.z, 5f, 0.3f,
                        0.44f * (1f - 0.12f * darkness), 0xD6D3CA, 1.2f);
                }
            }
            // Sites whose building vanished or finished sink over 0.5 s and are drawn meanwhile;
            // fully sunk ones are collected first and removed after the loop because the
            // dictionary cannot change while it is enumerated.
            _siteStale.Clear();
            foreach (var kv in _sites)
            {
                if (kv.Value.Alive) continue;
                kv.Value.Sink = Mathf.Min(1f, kv.Value.Sink + dt / 0.5f);
                if (kv.Value.Sink >= 1f) _siteStale.Add(kv.Key);
                else _drawSites.Add(kv.Value);  // 사라지는 중 목록
            }
            for (int i = 0; i < _siteStale.Count; i++) _sites.Remove(_siteStale[i]);
        }
        /// <summary>
        /// Draws each site's scaffold and each queued progress bar; the vertical offset starts 0.5
        /// below ground while rising, wobbles by 0.012 once risen, and drops up to 0.64 while
        /// sinking.
        /// </summary>
        private void FillConstruction(GameRoot gr)
        {
            if (Underground) return;
            int seed = gr.WorldSeed;
            if (!_scaffoldColReady) { _scaffoldCol = BuildingArt.HexV3(0xC28A4A); _scaffoldColReady = true; }
            for (int i = 0; i < _drawSites.Count; i++)
            {
                Site st = _drawSites[i];
                float yOff = st.Alive
                    ? -(1f - st.Rise) * 0.5f + (st.Rise >= 1f ? Mathf.Sin(_fireTime * 18f + st.Gx) * 0.012f : 0f)
                    : -0.64f * st.Sink;
                DrawScaffold(seed, st.Gx, st.Gy, st.Fp, yOff);
            }
            for (int i = 0; i < _bars.Count; i++)
            {
                Vector4 v = _bars[i];
                PutBar(v.x, v.y, v.z, 0.62f, 0.07f, v.w, 0xFFAE5A);
            }
        }
        /// <summary>
        /// Builds a square of posts around the site with two rows of rails between consecutive
        /// posts and occasional boards, all shaped by hashes of the rounded tile so the look is
        /// stable between frames.
        /// </summary>
        private void DrawScaffold(int seed, float gx, float gy, float fp, float yOff)
        {
            // With the default footprint 0.5, half is 0.82 and perSide is round(1.64 / 0.6) = 3,
            // so 12 posts in total; footprint 1 gives half 1.32 and 4 posts per side.
            float half = fp + 0.32f;
            // Ground height is clamped at 0 and taken at the rounded tile, then shifted by the
            // rise or sink offset.
            float groundY = Mathf.Max(0f, (float)WorldGen.HeightAt(seed, MathJs.Round(gx), MathJs.Round(gy))) * RenderConst.HEIGHT_UNIT + yOff;
            int tx = MathJs.RoundI(gx), ty = MathJs.RoundI(gy);
            int perSide = Mathf.Max(2, Mathf.RoundToInt(half * 2f / 0.6f));
            if (_cullActive && !SphereInFrustum(gx, groundY + 0.25f, gy, half * 1.5f + 0.6f)) return;
            // Corners go (-h,-h), (h,-h), (h,h), (-h,h), so sides 0 and 2 run along x and sides 1
            // and 3 along z.
            _cornX[0] = -half; _cornX[1] = half; _cornX[2] = half; _cornX[3] = -half;
            _cornZ[0] = -half; _cornZ[1] = -half; _cornZ[2] = half; _cornZ[3] = half;
            int pi = 0;
            float[] xs = _ptsX, zs = _ptsZ;
            for (int side = 0; side < 4; side++)
            {
                float ax = _cornX[side], az = _cornZ[side];
                float bx = _cornX[(side + 1) & 3], bz = _cornZ[(side + 1) & 3];
                bool xEdge = Mathf.Abs(bx - ax) > Mathf.Abs(bz - az);
                int np = 0;
                // The np bound keeps one slot of the 32-entry point arrays free for the closing
                // corner added after the loop.
                for (int i = 0; i < perSide && np < xs.Length - 1; i++, np++)
                {
                    float s = (float)i / (float)perSide;
                    float lx = ax + (bx - ax) * s, lz = az + (bz - az) * s;
                    int pk = pi++;
                    // Four hash values per post index pk drive height (0.8 to 1.2 times), x and z
                    // wobble (±0.055) and yaw (±0.2 rad).
                    float hseed = (float)BuildingArt.HashXY(tx, ty, pk * 4 + 1);
                    float hmul = 0.8f + hseed * 0.4f;
                    float wx = ((float)BuildingArt.HashXY(tx, ty, pk * 4 + 2) - 0.5f) * 0.11f;
                    float wz = ((float)BuildingArt.HashXY(tx, ty, pk * 4 + 3) - 0.5f) * 0.11f;
                    float yaw = ((float)BuildingArt.HashXY(tx, ty, pk * 4 + 4) - 0.5f) * 0.4f;
                    float thick = 0.09f * (0.8f + hseed * 0.5f);
                    float postH = SCAFFOLD_POST_H * hmul;
                    float px = gx + lx + wx, pz = gy + lz + wz;
                    Push(_scaffold, new Vector3(px, groundY + postH * 0.5f, pz),
                        Yaw(yaw), new Vector3(thick, postH, thick), _scaffoldCol, 0f);
                    xs[np] = px; zs[np] = pz;
                }
                // The side's end corner closes the run so the last rail reaches the next side's
                // first post.
                xs[np] = gx + bx; zs[np] = gy + bz; np++;
                for (int f0 = 0; f0 < np - 1; f0++)
                {
                    float x0 = xs[f0], z0 = zs[f0], x1 = xs[f0 + 1], z1 = zs[f0 + 1];
                    float cx = (x0 + x1) * 0.5f, cz = (z0 + z1) * 0.5f;
                    // Rail length adds 0.055 so adjoining rails overlap slightly instead of
                    // leaving gaps.
                    float seg = Mathf.Sqrt((x1 - x0) * (x1 - x0) + (z1 - z0) * (z1 - z0)) + 0.055f;
                    float lean = ((float)BuildingArt.HashXY(tx, ty, (side * 41 + f0) * 3 + 1) - 0.5f) * 0.13f;
                    for (int row = 0; row < 2; row++)
                    {
                        // Rails sit at 30 and 68 percent of the nominal post height, each with a
                        // small hashed sag.
                        float t = row == 0 ? 0.3f : 0.68f;
                        float sag = ((float)BuildingArt.HashXY(tx, ty, (side * 41 + f0) * 3 + (row == 0 ? 2 : 4)) - 0.5f) * 0.05f;
                        float y = groundY + SCAFFOLD_POST_H * t + sag;
                        Vector3 v = xEdge ? new Vector3(seg, 0.055f, 0.055f) : new Vector3(0.055f, 0.055f, seg);
                        Push(_scaffold, new Vector3(cx, y, cz), Yaw(lean), v, _scaffoldCol, 0f);
                    }
                    // About half the spans get an extra short board near 0.245 height with a
                    // hashed tilt.
                    if (BuildingArt.HashXY(tx, ty, (side * 41 + f0) * 3 + 5) > 0.5)
                    {
                        float yy = groundY + 0.245f;
                        float tilt = ((float)BuildingArt.HashXY(tx, ty, (side * 41 + f0) * 3 + 6) - 0.5f) * 0.45f;
                        float t = 0.25f;
                        Vector3 v = xEdge ? new Vector3(0.11f, t, 0.05f) : new Vector3(0.05f, t, 0.11f);
                        Push(_scaffold, new Vector3(cx, yy, cz), Yaw(tilt), v, _scaffoldCol, 0f);
                    }
                }
            }
        }
        // ---- 울타리 ------------------------------------------------
        private void BeginFenceBatches()
        {
            // Fence pools are created on demand, so only types already seen get restarted,
            // released or drawn.
            foreach (var kv in _fencePools) { kv.Value.Post.Inst.Begin(); kv.Value.Rail.Inst.Begin(); }
        }
        private void ReleaseFenceBatches()
        {
            foreach (var kv in _fencePools) { kv.Value.Post.Inst.Release(); kv.Value.Rail.Inst.Release(); }
        }
        private void RenderFences(ref RenderParams rp)
        {
            foreach (var kv in _fencePools) { Draw(kv.Value.Post, ref rp); Draw(kv.Value.Rail, ref rp); }
        }
        /// <summary>
        /// Creates the per-type post and rail batches once. Wood and stone fences are rustic and
        /// use the bevelled box; wood posts and rails share one colour, stone uses the type colour
        /// for both, others get rails brightened by 0.12.
        /// </summary>
        private FencePool GetFencePool(string type)
        {
            if (_fencePools.TryGetValue(type, out FencePool v)) return v;
            int color = BuildingArt.ColorOf(type);
            bool wood = type == "fence_wood", rustic = wood || type == "fence_stone";
            Mesh postMesh = rustic ? BuildingPrims.BevelBox : BuildingPrims.Box;
            Vector3 postColor, railColor;
            if (wood) { postColor = railColor = BuildingArt.HexV3(0xD2B48D); }
            else if (type == "fence_stone") { postColor = railColor = BuildingArt.HexV3(color); }
            else { postColor = BuildingArt.HexV3(color); railColor = BuildingArt.HexV3(BuildingArt.Brighten(color, 0.12)); }
            v = new FencePool
            {
                Post = new Batch(postMesh, POST_CAP),
                Rail = new Batch(postMesh, type == "fence_stone" ? RAIL_STONE_CAP : RAIL_CAP),
                PostColor = postColor,
                RailColor = railColor,
                Rustic = rustic,
                Wood = wood,
            };
            _fencePools[type] = v;
            return v;
        }
        /// <summary>
        /// Returns the colour brightened when the building being drawn is hovered, otherwise
        /// unchanged.
        /// </summary>
        private Vector3 Hov(in Vector3 c)
        {
            if (!_hoverBright) return c;
            return BuildingArt.HoverBright(in c);
        }
        /// <summary>
        /// Draws a single-tile fence, or delegates to PutDoor. Ground height is the higher of the
        /// tile corner and the point half a tile further in x and y.
        /// </summary>
        private void PutFence(int seed, float gx, float gy, string type, float doorAngle)
        {
            FencePool p = GetFencePool(type);
            float groundH = Mathf.Max((float)WorldGen.HeightAt(seed, gx, gy),
                (float)WorldGen.HeightAt(seed, gx + 0.5f, gy + 0.5f));
            Vector3 center = RenderConst.TileToWorld(gx, gy, groundH);
            float baseY = center.y;
            if (type == "door") { PutDoor(seed, gx, gy, center.x, center.z, baseY, p, doorAngle); return; }
            float postY = baseY + 0.55f, railLo = baseY + 0.33f, railHi = baseY + 0.792f;
            Vector3 postC = Hov(in p.PostColor), railC = Hov(in p.RailColor);
            // Two posts stand at opposite diagonal corners (-0.3,-0.3) and (0.3,0.3); rustic posts
            // vary in height (0.86 to 1.16), offset, yaw and thickness by tile hash.
            for (int k = 0; k < 2; k++)
            {
                float ox = k == 0 ? -0.3f : 0.3f, oz = k == 0 ? -0.3f : 0.3f;
                if (p.Rustic)
                {
                    float hseed = (float)BuildingArt.HashXY(gx, gy, k * 7 + 1);
                    float h = 0.86f + hseed * 0.3f;
                    float wx = ((float)BuildingArt.HashXY(gx, gy, k * 7 + 2) - 0.5f) * 0.08f;
                    float wz = ((float)BuildingArt.HashXY(gx, gy, k * 7 + 3) - 0.5f) * 0.08f;
                    float yaw = ((float)BuildingArt.HashXY(gx, gy, k * 7 + 4) - 0.5f) * 0.3f;
                    float thick = 0.1f * (0.9f + hseed * 0.35f);
                    Push(p.Post, new Vector3(center.x + ox + wx, baseY + 1.1f * h * 0.5f, center.z + oz + wz),
                        Yaw(yaw), new Vector3(thick, 1.1f * h, thick), postC, 0f);
                }
                else Push(p.Post, new Vector3(center.x + ox, postY, center.z + oz), Quaternion.identity, new Vector3(0.1f, 1.1f, 0.1f), postC, 0f);
            }
            bool jh = false;
            // For each neighbouring fence tile a pair of rails runs from this tile's centre half a
            // tile toward that neighbour, at heights relative to the midpoint between both ground
            // levels.
            for (int w = 0; w < 4; w++)
            {
                int nx = FENCE_NX[w], ny = FENCE_NY[w];
                bool alongZ = w < 2;
                float offX = alongZ ? 0f : nx * 0.5f, offZ = alongZ ? ny * 0.5f : 0f;
                float ngx = gx + nx, ngy = gy + ny;
                // _fenceSet is filled in FillBuildings before any fence is drawn this frame.
                if (!_fenceSet.Contains(TileKey(ngx, ngy))) continue;
                jh = true;
                float gh = Mathf.Max((float)WorldGen.HeightAt(seed, ngx, ngy),
                    (float)WorldGen.HeightAt(seed, ngx + 0.5f, ngy + 0.5f)) * RenderConst.HEIGHT_UNIT;
                float midY = (baseY + gh) * 0.5f;
                float drop = Mathf.Abs(baseY - gh);
                // Steeper drops thicken the rails vertically; a 0.5 drop gives 1.4 times the
                // height.
                float stretch = 1f + drop * 0.8f;
                float jLo = p.Rustic ? ((float)BuildingArt.HashXY(gx, gy, w * 13 + 1) - 0.5f) * 0.04f : 0f;
                float jHi = p.Rustic ? ((float)BuildingArt.HashXY(gx, gy, w * 13 + 2) - 0.5f) * 0.04f : 0f;
                float tw = p.Rustic ? ((float)BuildingArt.HashXY(gx, gy, w * 13 + 3) - 0.5f) * 0.1f : 0f;
                float lo = midY + 0.33f + jLo;
                float hi = midY + 0.792f + jHi;
                float rx = center.x + offX, rz = center.z + offZ;
                Vector3 railS = alongZ ? new Vector3(0.06f, 0.06f * stretch, 1f) : new Vector3(1f, 0.06f * stretch, 0.06f);
                Push(p.Rail, new Vector3(rx, lo, rz), Yaw(tw), railS, railC, 0f);
                Push(p.Rail, new Vector3(rx, hi, rz), Yaw(-tw), railS, railC, 0f);
                // Rustic fences add a hashed crossbar on the south and west sides about two thirds
                // of the time.
                if (p.Rustic && (w == 0 || w == 2) && BuildingArt.HashXY(gx, gy, w * 13 + 4) > 0.32)
                {
                    float slide = ((float)BuildingArt.HashXY(gx, gy, w * 13 + 5) - 0.5f) * 0.6f;
                    float tilt = ((float)BuildingArt.HashXY(gx, gy, w * 13 + 6) - 0.5f) * 0.5f;
                    float cy = midY + 0.561f;
                    float len = 0.605f;
                    if (alongZ) Push(p.Rail, new Vector3(rx, cy, rz + slide), Yaw(tilt), new Vector3(0.13f, len, 0.045f), railC, 0f);
                    else Push(p.Rail, new Vector3(rx + slide, cy, rz), Yaw(tilt), new Vector3(0.045f, len, 0.13f), railC, 0f);
                }
                // A drop above 0.0625 gets a filler panel as tall as the drop, so the gap below
                // the rails on slopes is closed.
                if (drop > 0.0625f)
                {
                    float fy = midY + drop * 0.5f - 0.0125f;
                    Vector3 fs = alongZ ? new Vector3(0.06f, drop, 1f) : new Vector3(1f, drop, 0.06f);
                    Push(p.Rail, new Vector3(rx, fy, rz), Quaternion.identity, fs, railC, 0f);
                }
            }
            // An isolated fence tile with no neighbours gets a short rail pair along x between its
            // posts.
            if (!jh)
            {
                Push(p.Rail, new Vector3(center.x, railLo, center.z), Quaternion.identity, new Vector3(0.8f, 0.06f, 0.06f), railC, 0f);
                Push(p.Rail, new Vector3(center.x, railHi, center.z), Quaternion.identity, new Vector3(0.8f, 0.06f, 0.06f), railC, 0f);
            }
        }
        /// <summary>
        /// Draws a fence that follows a polyline: the path is resampled with spacing 3, each sample
        /// gets terrain height plus any rock lift, posts are placed at bay intervals, and strands
        /// or planks join consecutive samples. Stone fences hand the nodes to PutStoneWall instead.
        /// </summary>
        private void PutFencePath(int seed, List<Vec2> path, string type, float hmul, float tmul)
        {
            if (path == null || path.Count == 0) return;
            FencePool p = GetFencePool(type);
            float fThick = 0.1f * tmul;
            float fHeight = 1.1f * hmul;
            bool rustic = p.Rustic, wood = p.Wood;
            _pathSample.Clear();
            BaseDefs.FenceSamplePathInto(_pathSample, type, path, 3f);
            var sm = _pathSample;
            if (sm.Count == 0) return;
            _wp.Clear();
            for (int i = 0; i < sm.Count; i++)
            {
                float px = sm[i].X, py = sm[i].Y;
                float h = (float)WorldGen.HeightAt(seed, px, py);
                Vector3 v = RenderConst.TileToWorld(px, py, h);
                // Samples on a tile holding a rock or ore node are lifted to the rock top so the
                // fence rests on it; missing keys give lift 0.
                _fenceRockLift.TryGetValue(TileKey(px, py), out float lift);
                _wp.Add(new FNode { Gx = px, Gy = py, Wx = v.x, Wy = h * RenderConst.HEIGHT_UNIT + lift, Wz = v.z, Lift = lift });
            }
            if (type == "fence_stone") { PutStoneWall(p, hmul, tmul, 0.18f); return; }
            Vector3 fpostC = Hov(in p.PostColor), frailC = Hov(in p.RailColor);
            float accF = 0f;
            for (int i = 0; i < _wp.Count; i++)
            {
                FNode n = _wp[i];
                if (i > 0)
                {
                    FNode prev = _wp[i - 1];
                    accF += Dist2D(in prev, in n);
                }
                // Bay length is 1.7 world units, or for rustic types hashed between 1.19 and 2.38.
                float bayF = rustic ? 1.7f * (0.7f + (float)BuildingArt.HashXY(n.Gx, n.Gy, 20.0) * 0.7f) : 1.7f;
                // A post goes at the first node, the last node, and whenever distance accumulated
                // since the last post reaches the bay length.
                if (i == 0 || accF >= bayF || i == _wp.Count - 1)
                {
                    float g = n.Lift;
                    if (wood)
                    {
                        float hseed = 0.86f + (float)BuildingArt.HashXY(n.Gx, n.Gy, 31.0) * 0.16f;
                        float tk = (0.13f + (float)BuildingArt.HashXY(n.Gx, n.Gy, 33.0) * 0.035f) * tmul;
                        float lean = ((float)BuildingArt.HashXY(n.Gx, n.Gy, 36.0) - 0.5f) * 0.24f;
                        float yaw = ((float)BuildingArt.HashXY(n.Gx, n.Gy, 37.0) - 0.5f) * 0.2f;
                        float hh = fHeight * hseed;
                        // Post height is extended by 0.18 plus the rock lift below the node, so
                        // the bottom sits 0.18 under the unlifted terrain while the top stays at
                        // node height plus hh.
                        PushPlank(p.Post, n.Wx, n.Wy + hh * 0.5f - (0.18f + g) * 0.5f, n.Wz, tk, hh + 0.18f + g, tk, yaw, lean, fpostC);
                    }
                    else if (rustic)
                    {
                        float rseed = (float)BuildingArt.HashXY(n.Gx, n.Gy, 1.0), hseed = 0.8f + rseed * 0.4f;
                        float tk = fThick * (0.82f + (float)BuildingArt.HashXY(n.Gx, n.Gy, 2.0) * 0.55f);
                        float wx0 = ((float)BuildingArt.HashXY(n.Gx, n.Gy, 3.0) - 0.5f) * 0.13f, wz0 = ((float)BuildingArt.HashXY(n.Gx, n.Gy, 4.0) - 0.5f) * 0.13f, yaw = ((float)BuildingArt.HashXY(n.Gx, n.Gy, 5.0) - 0.5f) * 0.45f;
                        Push(p.Post, new Vector3(n.Wx + wx0, n.Wy + fHeight * hseed * 0.5f - (0.18f + g) * 0.5f, n.Wz + wz0),
                            Yaw(yaw), new Vector3(tk, fHeight * hseed + 0.18f + g, tk), fpostC, 0f);
                    }
                    else Push(p.Post, new Vector3(n.Wx, n.Wy + fHeight * 0.5f - (0.18f + g) * 0.5f, n.Wz), Quaternion.identity, new Vector3(fThick, fHeight + 0.18f + g, fThick), fpostC, 0f);
                    if (i > 0) accF = 0f;
                }
            }
            float bandT = wood ? 0.055f : 0.06f, bandH = wood ? 0.105f : 0.06f;
            float wireLo = wood ? 0.24f : 0.3f, wireHi = wood ? 0.68f : 0.72f;
            // Strand count: wood picks 2, 3 or 4 from a path hash capped by height, others use
            // height/0.42 clamped to 2..6; the default height 1.1 gives round(2.62) = 3.
            int nsMax = Mathf.Max(2, Mathf.Min(4, Mathf.RoundToInt(fHeight * hmul / 0.3f)));
            float seed0 = (float)BuildingArt.HashXY(_wp[0].Gx, _wp[0].Gy, 77.0);
            int ns = wood
                ? Mathf.Min(nsMax, seed0 < 0.18f ? 2 : seed0 > 0.86f ? 4 : 3)
                : Mathf.Max(2, Mathf.Min(6, Mathf.RoundToInt(fHeight / 0.42f)));
            for (int i = 1; i < _wp.Count; i++)
            {
                FNode a = _wp[i - 1], n = _wp[i];
                float len = Mathf.Max(0.0001f, Dist2D(in a, in n)), ux = (n.Wx - a.Wx) / len, uz = (n.Wz - a.Wz) / len;
                // Wood planks overrun each node by 0.07 so neighbouring segments overlap at the
                // posts.
                float slack = wood ? 0.07f : 0f;
                for (int j = 0; j < ns; j++)
                {
                    // Strands are spread evenly between wireLo and wireHi of the fence height;
                    // with three strands on a non-wood fence they sit at 0.3, 0.51 and 0.72.
                    float t = ns == 1 ? 0.5f : wireLo + (wireHi - wireLo) * ((float)j / (float)(ns - 1));
                    float j1 = wood ? Nj(rustic, in a, 50 + j * 7) * 2.6f : 0f, j2 = wood ? Nj(rustic, in n, 50 + j * 7) * 2.6f : 0f;
                    PushSeg(p.Rail, a.Wx - ux * slack, a.Wy + fHeight * t + j1, a.Wz - uz * slack, n.Wx + ux * slack, n.Wy + fHeight * t + j2, n.Wz + uz * slack, bandT, bandH, frailC);
                }
                // About 18 percent of wood segments get a diagonal brace between the lowest and
                // highest strand, inset 12 percent from each end.
                if (wood && ns >= 2 && BuildingArt.HashXY(a.Gx, a.Gy, 91.0) < 0.18)
                {
                    bool top = BuildingArt.HashXY(a.Gx, a.Gy, 92.0) < 0.5;
                    float lo = fHeight * wireLo + 0.02f, hi = fHeight * wireHi - 0.02f;
                    PushSeg(p.Rail, a.Wx + ux * len * 0.12f, a.Wy + (top ? hi : lo), a.Wz + uz * len * 0.12f, n.Wx - ux * len * 0.12f, n.Wy + (top ? lo : hi), n.Wz - uz * len * 0.12f, bandT * 0.85f, bandH * 0.85f, frailC);
                }
            }
        }
        /// <summary>
        /// Lays dry-stone courses along each path segment; sink0 and the larger rock lift of the
        /// segment's ends push the wall base below the node height.
        /// </summary>
        private void PutStoneWall(FencePool p, float hmul, float tmul, float sink0)
        {
            float height = 0.72f * hmul, thickF = 0.34f * tmul;
            int[] pal = BuildingArt.STONE_PALETTE;
            for (int i = 1; i < _wp.Count; i++)
            {
                FNode a = _wp[i - 1], n = _wp[i];
                float segLen = Mathf.Max(0.0001f, Dist2D(in a, in n));
                float ux = (n.Wx - a.Wx) / segLen, uz = (n.Wz - a.Wz) / segLen, segYaw = Mathf.Atan2(ux, uz);
                float floorLift = sink0 + Mathf.Max(a.Lift, n.Lift), topLift = height + floorLift;
                // Course count follows total height over 0.145 per course; with hmul 1, sink 0.18
                // and no lift, topLift 0.9 gives 6 courses.
                int courses = Mathf.Max(1, Mathf.RoundToInt(topLift / 0.145f));
                for (int course = 0; course < courses; course++)
                {
                    int seedKey = i * 131 + course * 17;
                    // Each course starts at a hashed offset between -0.1 and -0.26 so joints do
                    // not line up between courses.
                    float s = -0.1f - (float)BuildingArt.HashXY(seedKey, course, 3.0) * 0.16f;
                    while (s < segLen)
                    {
                        // Stones are hashed on a quarter-unit grid cell of their world position,
                        // so the pattern depends on location rather than segment index.
                        int cellX = MathJs.RoundI((a.Wx + ux * Mathf.Max(0f, s)) * 4f);
                        int cellZ = MathJs.RoundI((a.Wz + uz * Mathf.Max(0f, s)) * 4f);
                        int band = course * 23 + (int)Math.Floor((s + 1f) * 6f);
                        float u = 0.16f + (float)BuildingArt.HashXY(cellX, cellZ, band) * 0.3f;
                        // The stone centre is interpolated along the segment, clamped so stones
                        // overhanging the ends are placed at the end node.
                        float mU = Mathf.Clamp01((s + u * 0.5f) / segLen);
                        Vector3 v = new Vector3(a.Wx + (n.Wx - a.Wx) * mU, a.Wy + (n.Wy - a.Wy) * mU - floorLift, a.Wz + (n.Wz - a.Wz) * mU);
                        float h = 0.145f * (1.05f + (float)BuildingArt.HashXY(cellX, cellZ, band + 1) * 0.5f);
                        float w = thickF * (0.82f + (float)BuildingArt.HashXY(cellX, cellZ, band + 4) * 0.5f);
                        float yOff = ((float)BuildingArt.HashXY(cellX, cellZ, band + 2) - 0.5f) * 0.05f;
                        float yaw = segYaw + ((float)BuildingArt.HashXY(cellX, cellZ, band + 5) - 0.5f) * 0.16f;
                        // About 7 percent of stones take a fixed accent colour, the rest a palette
                        // entry, then all are tinted by 0.88 to 1.10.
                        int col = BuildingArt.HashXY(cellX, cellZ, band + 3) < 0.07 ? 0xC39A80 : pal[(int)Math.Floor(BuildingArt.HashXY(cellX, cellZ, band) * pal.Length) % pal.Length];
                        Vector3 colorV = BuildingArt.HexV3(BuildingArt.Tint(col, 0.88 + BuildingArt.HashXY(cellX, cellZ, band + 1) * 0.22));
                        Push(p.Rail, new Vector3(v.x, v.y + course * 0.145f + h * 0.5f + yOff, v.z), Yaw(yaw), new Vector3(w, h, u), Hov(in colorV), 0f);
                        // Advancing by 0.66 to 0.82 of the stone length makes neighbouring stones
                        // overlap.
                        s += u * (0.66f + (float)BuildingArt.HashXY(cellX, cellZ, band + 6) * 0.16f);
                    }
                }
            }
        }
        /// <summary>
        /// Draws a gate: two posts 0.42 either side, a lintel, a diagonal brace and a leaf hinged
        /// at the first post, swung by angle in radians.
        /// </summary>
        private void PutDoor(int seed, float gx, float gy, float wx, float wz, float baseY, FencePool p, float angle)
        {
            float fH = baseY + 0.76f;
            Vector3 postC = Hov(in p.PostColor), railC = Hov(in p.RailColor);
            bool xL = _fenceSet.Contains(TileKey(gx - 1f, gy)) || _fenceSet.Contains(TileKey(gx + 1f, gy));
            bool zL = _fenceSet.Contains(TileKey(gx, gy - 1f)) || _fenceSet.Contains(TileKey(gx, gy + 1f));
            // The gate spans x when a fence neighbour lies along x, or when there is no neighbour
            // along z; otherwise it spans z.
            bool dx = xL || !zL;
            float lx = dx ? wx - 0.42f : wx, lz = dx ? wz : wz - 0.42f;
            float hx2 = dx ? wx + 0.42f : wx, hz2 = dx ? wz : wz + 0.42f;
            Push(p.Post, new Vector3(lx, fH, lz), Quaternion.identity, new Vector3(0.15f, 1.52f, 0.15f), postC, 0f);
            Push(p.Post, new Vector3(hx2, fH, hz2), Quaternion.identity, new Vector3(0.15f, 1.52f, 0.15f), postC, 0f);
            float lintelLen = 1.2f;
            float lintelY = baseY + 1.52f + 0.06f;
            Push(p.Rail, new Vector3(wx, lintelY, wz), Quaternion.identity, new Vector3(dx ? lintelLen : 0.13f, 0.13f, dx ? 0.13f : lintelLen), railC, 0f);
            PushSeg(p.Rail, lx, baseY + 0.9424f, lz, wx, lintelY - 0.09f, wz, 0.06f, 0.08f, railC);
            float rx = dx ? 1f : 0f, rz = dx ? 0f : 1f, cy = Mathf.Cos(angle), sy = Mathf.Sin(angle);
            // Rotates the closed leaf direction (1,0) or (0,1) by the door angle to get the leaf's
            // horizontal direction.
            float x0 = rx * cy - rz * sy, z0 = rx * sy + rz * cy;
            float slatYaw = Mathf.Atan2(-z0, x0), slatLen = 0.69f;
            // Leaf centre sits half the slat length plus 0.075 from the hinge post, so the leaf
            // clears the post.
            float slatR = slatLen * 0.5f + 0.075f;
            float cx = lx + x0 * slatR, cz = lz + z0 * slatR;
            float lowY = baseY + 0.3264f, hiY = baseY + 0.7344f;
            Push(p.Rail, new Vector3(cx, lowY, cz), Yaw(slatYaw), new Vector3(slatLen, 0.1f, 0.055f), railC, 0f);
            Push(p.Rail, new Vector3(cx, hiY, cz), Yaw(slatYaw), new Vector3(slatLen, 0.1f, 0.055f), railC, 0f);
            // Vertical stiles are placed at 18, 50 and 82 percent along the leaf.
            for (int k = 0; k < DOOR_STILES.Length; k++)
            {
                float f = DOOR_STILES[k];
                float r = 0.075f + slatLen * f;
                Push(p.Rail, new Vector3(lx + x0 * r, baseY + 0.51f, lz + z0 * r), Yaw(slatYaw), new Vector3(0.06f, 0.7956f, 0.06f), railC, 0f);
            }
        }
        private static readonly float[] DOOR_STILES = { 0.18f, 0.5f, 0.82f };
        /// <summary>
        /// Converts a yaw in radians to a rotation about world up.
        /// </summary>
        private static Quaternion Yaw(float rad)
        {
            return Quaternion.AngleAxis(rad * Mathf.Rad2Deg, Vector3.up);
        }
        /// <summary>
        /// Horizontal distance in world x and z, ignoring height.
        /// </summary>
        private static float Dist2D(in FNode a, in FNode b)
        {
            float dx = b.Wx - a.Wx, dz = b.Wz - a.Wz;
            return Mathf.Sqrt(dx * dx + dz * dz);
        }
        /// <summary>
        /// Hashed height jitter of ±0.025 for rustic fences and 0 otherwise.
        /// </summary>
        private static float Nj(bool rustic, in FNode n, int s)
        {
            if (!rustic) return 0f;
            return ((float)BuildingArt.HashXY(n.Gx, n.Gy, s) - 0.5f) * 0.05f;
        }
        public static BuildingsRoot I { get; private set; }
        /// <summary>
        /// Runs after the first scene loads and re-checks on every later scene load; removing the
        /// handler before adding it keeps it registered only once.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Bootstrap()
        {
            SceneManager.sceneLoaded -= OnSceneLoaded;
            SceneManager.sceneLoaded += OnSceneLoaded;
            EnsureExists();
        }
        private static void OnSceneLoaded(Scene s, LoadSceneMode m)
        {
            EnsureExists();
        }
        /// <summary>
        /// Returns the live instance or creates a new GameObject carrying the component; Awake
        /// assigns I.
        /// </summary>
        public static BuildingsRoot EnsureExists()
        {
            if (I != null) return I;
            return new GameObject("~BuildingsRoot").AddComponent<BuildingsRoot>();
        }
        /// <summary>
        /// Duplicate instances destroy their own GameObject. On success, materials, batches and
        /// render params are created and RockShapes is built before _ok is set.
        /// </summary>
        private void Awake()
        {
            if (I != null && I != this)
            {
                Destroy(gameObject);
                return;
            }
            I = this;
            Shader sh = Shader.Find(PROP_SHADER);
            if (sh == null)
            {
                Debug.LogError("[BuildingsRoot] 셰이더를 찾을 수 없다: FenleZo/Prop — BuildFixups.CUSTOM_SHADERS 등록 여부 확인(빌드에서만 스트립되는 함정)");
                // Disabling the component leaves _ok false and batches unbuilt, which is why the
                // release calls in OnDestroy are null-conditional.
                enabled = false;
                return;
            }
            _solidMat = MakeMat(sh, "RF_Building", 1f);
            _glowMat = MakeMat(sh, "RF_BuildingGlow", 1.1f);
            _barMat = MakeMat(sh, "RF_BuildingBar", 1f);
            Shader flame = Shader.Find(FLAME_SHADER);
            if (flame != null)
            {
                _flameMat = new Material(flame) { name = "RF_Flame", hideFlags = HideFlags.HideAndDontSave };
            }
            else
            {
                Debug.LogWarning("[BuildingsRoot] FenleZo/Flame 를 못 찾았다 — 불꽃이 정지 상태로 보인다 (BuildFixups.CUSTOM_SHADERS 등록 확인)");
            }
            BuildBatches();
            BuildRenderParams();
            CacheRockHeights();
            _ok = true;
        }
        /// <summary>
        /// Creates a hidden material from the prop shader with sway and declutter turned off, so
        /// buildings stay still, and a per-material emission multiplier.
        /// </summary>
        private Material MakeMat(Shader sh, string name, float emiMul)
        {
            var m = new Material(sh) { name = name, hideFlags = HideFlags.HideAndDontSave };
            m.SetFloat("_SwayAmp", 0f);
            m.SetFloat("_SwayYHeight", 1f);
            m.SetFloat("_SwaySpeed", 1f);
            m.SetFloat("_DeclutterOn", 0f);
            m.SetFloat("_EmissionMul", emiMul);
            return m;
        }
        private void BuildBatches()
        {
            _fallback = new Batch(BuildingPrims.Box, FALLBACK_CAP);
            _fallbackNoShadow = new Batch(BuildingPrims.Box, FALLBACK_CAP);
            _scaffold = new Batch(BuildingPrims.Box, SCAFFOLD_CAP);
            _bar = new Batch(BuildingPrims.Quad, BAR_CAP);
            BuildCampfireBatches();
        }
        private void BuildRenderParams()
        {
            int layer = gameObject.layer;
            // Solid buildings cast and receive shadows; the no-shadow set only receives them.
            // Glow, bar and flame neither cast nor receive.
            _rpShadow = new RenderParams(_solidMat) { shadowCastingMode = ShadowCastingMode.On, receiveShadows = true, layer = layer };
            _rpNoShadow = new RenderParams(_solidMat) { shadowCastingMode = ShadowCastingMode.Off, receiveShadows = true, layer = layer };
            _rpGlow = new RenderParams(_glowMat) { shadowCastingMode = ShadowCastingMode.Off, receiveShadows = false, layer = layer };
            _rpBar = new RenderParams(_barMat) { shadowCastingMode = ShadowCastingMode.Off, receiveShadows = false, layer = layer };
            // Without the flame shader, flames render with the glow material.
            _rpFlame = new RenderParams(_flameMat != null ? _flameMat : _glowMat) { shadowCastingMode = ShadowCastingMode.Off, receiveShadows = false, layer = layer };
        }
        /// <summary>
        /// RockTopHeight reads RockShapes, so the shapes must exist before fence rock lifts are
        /// computed.
        /// </summary>
        private void CacheRockHeights()
        {
            RockShapes.EnsureBuilt();
        }
        /// <summary>
        /// Releases every instance buffer, including slots built during play, and disposes the mesh
        /// cache.
        /// </summary>
        private void OnDestroy()
        {
            if (I == this) I = null;
            foreach (Slot s in _allSlots)
            {
                s.Solid?.Inst.Release();
                s.SolidNoShadow?.Inst.Release();
                s.Glow?.Inst.Release();
                s.Glass?.Inst.Release();
            }
            _fallback?.Inst.Release();
            _fallbackNoShadow?.Inst.Release();
            _scaffold?.Inst.Release();
            _bar?.Inst.Release();
            ReleaseFenceBatches();
            ReleaseCampfireBatches();
            _cache.Dispose();
        }
        /// <summary>
        /// Per-frame simulation pass: smoke for producing buildings, then campfire and construction
        /// ticks whose lists LateUpdate consumes.
        /// </summary>
        private void Update()
        {
            if (!_ok) return;
            GameRoot gr = GameRoot.I;
            if (gr == null || !gr.Ready) return;
            _fireTime += Time.deltaTime;
            Sim.Sim sim = gr.Sim;
            int seed = gr.WorldSeed;
            // Smoke is null when there is no ambient root or it is disabled; every smoke call
            // below checks for null.
            Ambient.SmokeRibbons smoke = Ambient.AmbientRoot.I != null && Ambient.AmbientRoot.I.EnableSmoke ? Ambient.AmbientRoot.I.Smoke : null;
            float darkness = sim.Time.Darkness;
            if (smoke != null && !Underground)
            {
                List<Building> bs = sim.Base.Buildings;
                for (int i = 0; i < bs.Count; i++)
                {
                    Building b = bs[i];
                    if (!BuildingArt.SMOKING_BUILDINGS.Contains(b.Type) || !sim.IsBuildingProducing(b)) continue;
                    float h = (float)WorldGen.HeightAt(seed, b.Gx, b.Gy);
                    Vector3 p = RenderConst.TileToWorld(b.Gx, b.Gy, h);
                    // Building smoke uses offset 3<<24 with the same 13-bit tile packing, and
                    // rises from a point offset 0.28 diagonally from the tile centre.
                    int key = (3 << 24) + (MathJs.RoundI(b.Gx) & 8191) * 8192 + (MathJs.RoundI(b.Gy) & 8191);
                    smoke.Show(key, p.x + 0.28f, h * RenderConst.HEIGHT_UNIT + 1.4f, p.z - 0.28f, 6.8f, 0.34f, 0.66f * (1f - 0.1f * darkness), 0xE0DCCF, 0.62f);
                }
            }
            TickCampfires(sim, seed, smoke, darkness);
            TickConstruction(sim, seed, smoke, darkness);
        }
        /// <summary>
        /// Sets camera-dependent culling state, restarts batches, fills them in order, then draws.
        /// FillBuildings must precede FillCampfires and FillConstruction because it shares the
        /// per-frame slot budget reset here.
        /// </summary>
        private void LateUpdate()
        {
            if (!_ok) return;
            GameRoot gr = GameRoot.I;
            if (gr == null || !gr.Ready) return;
            Camera cam = FollowCamera.I != null ? FollowCamera.I.Cam : Camera.main;
            _cullActive = cam != null;
            if (_cullActive) GeometryUtility.CalculateFrustumPlanes(cam, _planes);
            _camYaw = cam != null ? cam.transform.eulerAngles.y : 0f;
            float viewR = ViewCulling.ViewR(FollowCamera.I != null ? FollowCamera.I.Zoom : 1f);
            // Building cull radius is 2.5 times the view radius but no less than 64 tiles, then
            // squared; view radius 30 gives 75 and 5625.
            _bldCullR2 = Mathf.Max(64f, viewR * 2.5f);
            _bldCullR2 *= _bldCullR2;
            _bldShadowR2 = ViewCulling.ShadowR2(viewR);
            _builtThisFrame = 0;
            BeginBatches();
            FillBuildings(gr);
            FillCampfires(gr);
            FillConstruction(gr);
            Vector3 playerPos = gr.PlayerRenderPos;
            RenderAll(in playerPos);
        }
        /// <summary>
        /// Every batch is restarted before any fill so instances from the previous frame are
        /// dropped.
        /// </summary>
        private void BeginBatches()
        {
            for (int i = 0; i < _allSlots.Count; i++)
            {
                Slot s = _allSlots[i];
                s.Solid?.Inst.Begin();
                s.SolidNoShadow?.Inst.Begin();
                s.Glow?.Inst.Begin();
                s.Glass?.Inst.Begin();
            }
            _fallback.Inst.Begin();
            _fallbackNoShadow.Inst.Begin();
            _scaffold.Inst.Begin();
            _bar.Inst.Begin();
            BeginFenceBatches();
            BeginCampfireBatches();
        }
        /// <summary>
        /// Fills batches for every building, picking blueprint parts, skin parts, procedural mesh
        /// or box fallback, and also handles pop-in, burning fire, door swing, demolition shrink
        /// and health bars.
        /// </summary>
        private void FillBuildings(GameRoot gr)
        {
            Sim.Sim sim = gr.Sim;
            int seed = gr.WorldSeed;
            float px = gr.PlayerTileX, py = gr.PlayerTileY;
            List<Building> bs = sim.Base.Buildings;
            // Fence tiles are gathered first so PutFence and PutDoor can look up neighbours
            // regardless of list order.
            _fenceSet.Clear();
            for (int i = 0; i < bs.Count; i++)
                if (BuildingArt.IsFenceType(bs[i].Type)) _fenceSet.Add(TileKey(bs[i].Gx, bs[i].Gy));
            _fenceRockLift.Clear();
            if (_fenceSet.Count > 0)
            {
                List<ResourceNode> nodes = sim.Nodes;
                for (int i = 0; i < nodes.Count; i++)
                {
                    ResourceNode n = nodes[i];
                    // Only living rock and ore nodes lift fences; dead nodes are ignored.
                    if (n.Hp <= 0f) continue;
                    if (n.Type == ResourceNodeType.Rock || n.Type == ResourceNodeType.Ore)
                        _fenceRockLift[TileKey(n.X, n.Y)] = RockTopHeight(n.X, n.Y);
                }
            }
            _seen.Clear();
            bool genFueled = sim.Base.GenFueled;
            for (int i = 0; i < bs.Count; i++)
            {
                Building b = bs[i];
                // Buildings are marked seen before the Underground and distance checks, so culled
                // or underground buildings are not treated as demolished.
                _seen.Add(b);
                float pop = PopScale(b);
                bool fence = BuildingArt.IsFenceType(b.Type);
                ManualDef def = BaseDefs.Def(b.Type);
                // Unfinished buildings are capped at 10 percent size plus 90 percent of progress;
                // progress 0.5 gives at most 0.55.
                if (!fence && b.Type != "campfire" && b.Type != "wire" && !BaseDefs.IsBuilt(b))
                    pop = Mathf.Min(pop, 0.1f + 0.9f * Mathf.Clamp01(b.Cprog ?? 0f));
                // The snapshot is refreshed every frame so a demolished building can still be
                // redrawn shrinking at its last position, type and facing.
                if (!fence && b.Type != "campfire" && b.Type != "wire")
                    _bSnap[b] = new DyingSnap { Gx = b.Gx, Gy = b.Gy, Type = b.Type, BlueprintId = b.BlueprintId, Facing = b.Facing };
                if (Underground) continue;
                float dx = b.Gx - px, dy = b.Gy - py;
                float d2 = dx * dx + dy * dy;
                // Path fences skip the distance cull because their anchor tile can be far from the
                // visible path.
                if (!(fence && b.Path != null && b.Path.Count > 0) && d2 > _bldCullR2) continue;
                if (b.Burning.HasValue && b.Type != "campfire")
                {
                    float burn = Mathf.Clamp01(b.Burning.Value);
                    // Fire intensity ramps up to full by burn 0.3125 and fades to 0 between 0.75
                    // and 1; burn 0.1 gives 0.32, burn 0.875 gives 0.5.
                    float inten = Mathf.Clamp01(Mathf.Min(1f, burn * 3.2f) * (1f - Mathf.Max(0f, (burn - 0.75f) / 0.25f)));
                    if (inten > 0.02f)
                    {
                        float h = (float)WorldGen.HeightAt(seed, b.Gx, b.Gy);
                        Vector3 p = RenderConst.TileToWorld(b.Gx, b.Gy, h);
                        // Fire effect key uses offset 5<<24 with the same 13-bit coordinate
                        // packing as smoke keys.
                        FireFx.Emit((5 << 24) + (MathJs.RoundI(b.Gx) & 8191) * 8192 + (MathJs.RoundI(b.Gy) & 8191),
                            new Vector3(p.x, p.y + 0.15f, p.z), 0.55f + 0.35f * burn, 1.1f + 1.4f * burn, inten, 0);
                    }
                }
                _hoverBright = HoverValid && HoverGx == b.Gx && HoverGy == b.Gy;
                bool shadow = d2 <= _bldShadowR2;
                float jx = 0f, jy = 0f, jz = 0f;
                // A fuelled generator shakes horizontally by up to 0.012 and bounces up by up to
                // 0.006, phased by its position.
                if (genFueled && b.Type == "generator")
                {
                    float t = _fireTime;
                    float ph = b.Gx * 1.7f + b.Gy * 2.3f;
                    jx = Mathf.Sin(t * 48f + ph) * 0.012f;
                    jz = Mathf.Cos(t * 55f + ph * 1.3f) * 0.012f;
                    jy = Mathf.Abs(Mathf.Sin(t * 70f + ph)) * 0.006f;
                }
                // Blueprint buildings draw only if the blueprint is a parts blueprint; otherwise
                // they draw nothing, without reaching the other paths.
                if (!string.IsNullOrEmpty(b.BlueprintId))
                {
                    Blueprint bp = SkinRegistry.GetBlueprint(b.BlueprintId);
                    if (bp != null && BlueprintExt.IsPartsBlueprint(bp))
                        PutParts(GetIdSlot(b.BlueprintId, bp.Parts), seed, b.Gx, b.Gy, b.Facing, pop, shadow);
                    continue;
                }
                if (b.Type == "campfire") continue;
                if (def != null && def.Road) continue;
                if (fence)
                {
                    if (def != null && def.Door)
                    {
                        float target = b.Open ? Mathf.PI * 0.5f : 0f;
                        // Door angle eases 30 percent of the remaining distance each frame and
                        // snaps once within 0.005 rad; opening from 0 gives about 0.471 rad on the
                        // first frame.
                        float ang = _doorAngle.TryGetValue(b, out float prev) ? prev + (target - prev) * 0.3f : target;
                        if (Mathf.Abs(ang - target) < 0.005f) ang = target;
                        _doorAngle[b] = ang;
                        PutFence(seed, b.Gx, b.Gy, b.Type, ang);
                    }
                    else if (b.Path != null && b.Path.Count > 0)
                        PutFencePath(seed, b.Path, b.Type, sim.EffectiveHmul(b), b.Tmul ?? 1f);
                    else
                        PutFence(seed, b.Gx, b.Gy, b.Type, 0f);
                    continue;
                }
                List<Part> skin = SkinPartsOf(b.Type);
                if (skin != null)
                {
                    PutParts(GetIdSlot(SkinKeyOf(b.Type), skin), seed, b.Gx, b.Gy, b.Facing, pop, shadow);
                    continue;
                }
                // Powered lamps switch to the lit mesh type and make the fallback box emissive.
                bool lampLit = def != null && def.Consumer && sim.Base.LampLit(b);
                string meshType = lampLit && b.Type == "lamp" ? "lamp_on" : b.Type;
                if (BuildingGen.PROC_BUILDING_TYPES.Contains(b.Type))
                {
                    int variant = BuildingGen.BuildingVariant(b.Gx, b.Gy);
                    Slot slot = GetProcSlot(meshType, variant);
                    // A null slot means the build budget was spent this frame; the building falls
                    // through to the box fallback until its slot exists.
                    if (slot != null && !slot.Entry.Empty)
                    {
                        PutParts(slot, seed, b.Gx, b.Gy, b.Facing, pop, shadow);
                        continue;
                    }
                }
                PutFallback(seed, b.Type, b.Gx, b.Gy, pop, jx, jy, jz, lampLit, shadow);
            }
            _hoverBright = false;
            // Demolition detection and dying animations run after the loop because they need the
            // complete _seen set.
            DetectDemolished();
            for (int i = _dying.Count - 1; i >= 0; i--)
            {
                Dying dy = _dying[i];
                // Dying buildings animate for 0.18 s; the ease 5.2t³ − 4.2t² makes scale swell to
                // 1.4 at t = 0.5 before shrinking to 0.
                float t = (_fireTime - dy.T0) / 0.18f;
                if (t >= 1f) _dying.RemoveAt(i);
                else if (!Underground)
                {
                    float ease = 5.2f * t * t * t - 4.2f * t * t;
                    RenderDying(seed, in dy.Snap, 1f - ease);
                }
            }
            // PopScale entries and door angles of buildings no longer present are dropped.
            PrunePop();
            if (!Underground) FillHealthBars(sim, seed);
            _bornSeeded = true;
        }
        /// <summary>
        /// Pushes one instance of the slot's solid, glow and glass meshes at the tile, rotated by
        /// facing in radians and scaled uniformly by pop. A null or empty slot draws nothing.
        /// </summary>
        private void PutParts(Slot slot, int seed, float gx, float gy, float facing, float pop, bool shadow)
        {
            if (slot == null || slot.Entry == null || slot.Entry.Empty) return;
            float h = (float)WorldGen.HeightAt(seed, gx, gy);
            Vector3 pos = RenderConst.TileToWorld(gx, gy, h);
            if (_cullActive && !SphereInFrustum(pos.x, pos.y + 1.4f, pos.z, 2.6f)) return;
            Quaternion rot = Quaternion.AngleAxis(facing * Mathf.Rad2Deg, Vector3.up);
            Vector3 scale = new Vector3(pop, pop, pop);
            Vector3 col = _hoverBright ? BuildingArt.HoverBright(in BuildingArt.WHITE_V3) : BuildingArt.WHITE_V3;
            // Slots always get both solid batches together, but the fallback to Solid keeps this
            // safe if the no-shadow batch is absent.
            Batch solid = shadow ? slot.Solid : (slot.SolidNoShadow ?? slot.Solid);
            Push(solid, in pos, in rot, in scale, in col, 0f);
            // Glow instances use the cache entry's own glow colour with emissive 1 and are not
            // hover-brightened.
            if (slot.Glow != null) Push(slot.Glow, in pos, in rot, in scale, in slot.Entry.GlowColor, 1f);
            if (slot.Glass != null) Push(slot.Glass, in pos, in rot, in scale, in col, 0f);
        }
        /// <summary>
        /// Draws a building as one or two boxes from its BuildingShape: a floor box and, if RoofH
        /// is positive, a brighter roof box, with optional jitter offsets.
        /// </summary>
        private void PutFallback(int seed, string type, float gx, float gy, float pop, float jx, float jy, float jz, bool lampLit, bool shadow)
        {
            BuildingShape shape = BuildingArt.ShapeOf(type);
            float h = (float)WorldGen.HeightAt(seed, gx, gy);
            Vector3 p = RenderConst.TileToWorld(gx, gy, h);
            float baseY = p.y;
            int color = BuildingArt.ColorOf(type);
            Vector3 body = BuildingArt.HexV3(color);
            Vector3 roof = BuildingArt.HexV3(BuildingArt.Brighten(color, 0.18));
            if (_hoverBright)
            {
                body = BuildingArt.HoverBright(in body);
                roof = BuildingArt.HoverBright(in roof);
            }
            float emissive = lampLit ? 1f : 0f;
            // Lit lamps go to the shadow-casting batch regardless of distance.
            Batch batch = lampLit ? _fallback : shadow ? _fallback : _fallbackNoShadow;
            float floorY = baseY + shape.FloorH * 0.5f * pop;
            Push(batch, new Vector3(p.x + jx, floorY + jy, p.z + jz), Quaternion.identity,
                new Vector3(shape.FloorScaleXZ * pop, shape.FloorH * pop, shape.FloorScaleXZ * pop), body, emissive);
            if (shape.RoofH > 0f)
            {
                float roofY = baseY + (shape.RoofOfsY + shape.RoofH * 0.5f) * pop;
                Push(batch, new Vector3(p.x + jx, roofY + jy, p.z + jz), Quaternion.identity,
                    new Vector3(shape.RoofScaleXZ * pop, shape.RoofH * pop, shape.RoofScaleXZ * pop), roof, emissive);
            }
        }
        /// <summary>
        /// Redraws a removed building from its snapshot following the same order of choices as
        /// FillBuildings, without hover and without shadows.
        /// </summary>
        private void RenderDying(int seed, in DyingSnap snap, float pop)
        {
            _hoverBright = false;
            if (!string.IsNullOrEmpty(snap.BlueprintId))
            {
                Blueprint bp = SkinRegistry.GetBlueprint(snap.BlueprintId);
                if (bp != null && BlueprintExt.IsPartsBlueprint(bp))
                    PutParts(GetIdSlot(snap.BlueprintId, bp.Parts), seed, snap.Gx, snap.Gy, snap.Facing, pop, false);
                return;
            }
            List<Part> skin = SkinPartsOf(snap.Type);
            if (skin != null) { PutParts(GetIdSlot(SkinKeyOf(snap.Type), skin), seed, snap.Gx, snap.Gy, snap.Facing, pop, false); return; }
            if (BuildingGen.PROC_BUILDING_TYPES.Contains(snap.Type))
            {
                int cv = BuildingGen.BuildingVariant(snap.Gx, snap.Gy);
                var slot = GetProcSlot(snap.Type, cv);
                if (slot != null && !slot.Entry.Empty) { PutParts(slot, seed, snap.Gx, snap.Gy, snap.Facing, pop, false); return; }
            }
            PutFallback(seed, snap.Type, snap.Gx, snap.Gy, pop, 0f, 0f, 0f, false, false);
        }
        /// <summary>
        /// Moves every snapshot whose building was not seen this frame into _dying with the current
        /// time, then forgets it; skipped on the first frame.
        /// </summary>
        private void DetectDemolished()
        {
            if (!_bornSeeded) return;
            _stale.Clear();
            foreach (var kv in _bSnap) if (!_seen.Contains(kv.Key)) _stale.Add(kv.Key);
            for (int i = 0; i < _stale.Count; i++)
            {
                _dying.Add(new Dying { Snap = _bSnap[_stale[i]], T0 = _fireTime });
                _bSnap.Remove(_stale[i]);
            }
        }
        /// <summary>
        /// First sight of a building records its birth time, or -1e9 before the first frame
        /// finishes so existing buildings start at full size. Within 0.18 s the curve 1 + 6u³ + 5u²
        /// with u from -1 to 0 goes 0 → 1.5 at the midpoint → 1.
        /// </summary>
        private float PopScale(Building b)
        {
            if (!_born.TryGetValue(b, out float bornAt))
            {
                bornAt = _bornSeeded ? _fireTime : -1e9f;
                _born[b] = bornAt;
            }
            float a = _fireTime - bornAt;
            if (a >= 0.18f) return 1f;
            float u = Mathf.Max(0f, a / 0.18f) - 1f;
            return 1f + 6f * u * u * u + 5f * u * u;
        }
        /// <summary>
        /// Pruning runs only when _born holds more entries than buildings seen this frame.
        /// </summary>
        private void PrunePop()
        {
            if (_born.Count <= _seen.Count) return;
            _stale.Clear();
            foreach (var kv in _born) if (!_seen.Contains(kv.Key)) _stale.Add(kv.Key);
            for (int i = 0; i < _stale.Count; i++) { _born.Remove(_stale[i]); _doorAngle.Remove(_stale[i]); }
        }
        /// <summary>
        /// Shows a health bar only for damaged buildings hit within the last 5 seconds of base
        /// time, above the building's estimated top.
        /// </summary>
        private void FillHealthBars(Sim.Sim sim, int seed)
        {
            float now = sim.Base.Time;
            List<Building> bs = sim.Base.Buildings;
            for (int i = 0; i < bs.Count; i++)
            {
                Building b = bs[i];
                if (!b.Hp.HasValue || !b.MaxHp.HasValue || b.Hp.Value >= b.MaxHp.Value) continue;
                if (!b.HitAt.HasValue || now - b.HitAt.Value > 5f) continue;
                float h = (float)WorldGen.HeightAt(seed, b.Gx, b.Gy);
                Vector3 p = RenderConst.TileToWorld(b.Gx, b.Gy, h);
                float top;
                // Fence tops use 0.62, parts-based buildings 1.05, and fallback boxes the roof or
                // floor top plus 0.12.
                if (BuildingArt.IsFenceType(b.Type)) top = 0.62f;
                else if (!string.IsNullOrEmpty(b.BlueprintId) || SkinPartsOf(b.Type) != null) top = 1.05f;
                else
                {
                    BuildingShape shape = BuildingArt.ShapeOf(b.Type);
                    top = (shape.RoofH > 0f ? shape.RoofOfsY + shape.RoofH : shape.FloorH) + 0.12f;
                }
                float frac = b.Hp.Value / b.MaxHp.Value;
                PutBar(p.x, p.y + top + 0.07f, p.z, 0.5f, 0.07f, Mathf.Clamp01(frac), HpBarColor(frac));
            }
        }
        /// <summary>
        /// Green above half health, a second colour above a quarter, a third below.
        /// </summary>
        private static int HpBarColor(float f)
        {
            if (f > 0.5f) return 0x6EE36E;
            if (f > 0.25f) return 0xE3C34E;
            return 0xE35A4E;
        }
        /// <summary>
        /// Draws a camera-facing bar: a dark background quad, then a fill quad whose width is frac
        /// of 98.4 percent of the bar, shifted so it stays flush with one end and nudged 0.004
        /// forward to avoid z-fighting. For w 0.5 and frac 0.4 the fill is 0.197 wide, shifted by
        /// 0.148.
        /// </summary>
        private void PutBar(float x, float y, float z, float w, float h, float frac, int fillHex)
        {
            Quaternion rot = Quaternion.AngleAxis(_camYaw + 180f, Vector3.up);
            Push(_bar, new Vector3(x, y, z), rot, new Vector3(w, h, 1f), BuildingArt.HexV3(0x0A0A0A), 0.6f);
            float f = Mathf.Clamp01(frac);
            // Near-zero fractions draw only the background.
            if (f <= 0.001f) return;
            float inner = w * 0.984375f;
            float fillW = inner * f;
            float shift = (inner - fillW) * 0.5f;
            Vector3 side = rot * new Vector3(shift, 0f, 0f);
            Vector3 fwd = rot * new Vector3(0f, 0f, -0.004f);
            Push(_bar, new Vector3(x + side.x + fwd.x, y, z + side.z + fwd.z), rot, new Vector3(fillW, h * 0.875f, 1f), BuildingArt.HexV3(fillHex), 1.4f);
        }
        /// <summary>
        /// Caches the "proc:type:variant" key so string concatenation happens once per pair.
        /// </summary>
        private string ProcCacheKey(string type, int variant)
        {
            var k = (type, variant);
            if (_procKeyCache.TryGetValue(k, out string key)) return key;
            key = "proc:" + type + ":" + variant;
            _procKeyCache[k] = key;
            return key;
        }
        /// <summary>
        /// Builds at most one new slot per frame across procedural and id slots; callers get null
        /// until a later frame.
        /// </summary>
        private Slot GetProcSlot(string type, int variant)
        {
            var key = (type, variant);
            if (_procSlots.TryGetValue(key, out var slot)) return slot;
            if (_builtThisFrame >= 1) return null;
            _builtThisFrame++;
            List<Part> parts = BuildingGen.GenerateBuildingParts(type, variant);
            slot = MakeSlot(ProcCacheKey(type, variant), parts);
            _procSlots[key] = slot;
            return slot;
        }
        private Slot GetIdSlot(string id, List<Part> parts)
        {
            if (_idSlots.TryGetValue(id, out var slot)) return slot;
            if (_builtThisFrame >= 1) return null;
            _builtThisFrame++;
            slot = MakeSlot(id, parts);
            _idSlots[id] = slot;
            return slot;
        }
        /// <summary>
        /// Returns a mesh entry for a placement preview, built immediately without the per-frame
        /// budget. Only skinned and procedural types have an entry; other types clear the cache and
        /// return null.
        /// </summary>
        public BuildingMeshCache.Entry GetGhostEntry(string type, float gx, float gy)
        {
            if (!_ok || string.IsNullOrEmpty(type)) return null;
            List<Part> skin = SkinPartsOf(type);
            if (skin != null)
            {
                // Skins use variant -1 since their mesh does not depend on position.
                if (_ghostCacheType != type || _ghostCacheVariant != -1)
                {
                    _ghostCacheType = type; _ghostCacheVariant = -1;
                    _ghostCacheEntry = GetOrBuildEntryNow(SkinKeyOf(type), skin);
                }
                return _ghostCacheEntry;
            }
            if (BuildingGen.PROC_BUILDING_TYPES.Contains(type))
            {
                int v = BuildingGen.BuildingVariant(gx, gy);
                if (_ghostCacheType != type || _ghostCacheVariant != v)
                {
                    _ghostCacheType = type; _ghostCacheVariant = v;
                    List<Part> parts = BuildingGen.GenerateBuildingParts(type, v);
                    _ghostCacheEntry = GetOrBuildEntryNow(ProcCacheKey(type, v), parts);
                }
                return _ghostCacheEntry;
            }
            _ghostCacheType = null; _ghostCacheVariant = int.MinValue; _ghostCacheEntry = null;
            return null;
        }
        /// <summary>
        /// Reuses a cached entry or builds it, and turns empty entries into null.
        /// </summary>
        private BuildingMeshCache.Entry GetOrBuildEntryNow(string cacheKey, List<Part> parts)
        {
            var e = _cache.TryGet(cacheKey, out BuildingMeshCache.Entry cached)
                ? cached
                : _cache.Build(cacheKey, parts);
            return (e == null || e.Empty) ? null : e;
        }
        /// <summary>
        /// Wraps a cache entry in batches; empty entries get no batches, but every slot is added to
        /// _allSlots so it is restarted and drawn with the rest.
        /// </summary>
        private Slot MakeSlot(string cacheKey, List<Part> parts)
        {
            var slot = new Slot();
            slot.Entry = _cache.TryGet(cacheKey, out var e) ? e : _cache.Build(cacheKey, parts);
            if (!slot.Entry.Empty)
            {
                if (slot.Entry.Solid != null)
                {
                    slot.Solid = new Batch(slot.Entry.Solid, PARTS_CAP);
                    slot.SolidNoShadow = new Batch(slot.Entry.Solid, PARTS_CAP);
                }
                if (slot.Entry.Glow != null) slot.Glow = new Batch(slot.Entry.Glow, PARTS_CAP);
                if (slot.Entry.Glass != null) slot.Glass = new Batch(slot.Entry.Glass, PARTS_CAP);
            }
            _allSlots.Add(slot);
            return slot;
        }
        /// <summary>
        /// The key includes the skin epoch so a changed skin gets a fresh cache entry; this is only
        /// current after SkinPartsOf has refreshed the epoch, which every caller does first.
        /// </summary>
        private string SkinKeyOf(string type)
        {
            if (_skinCacheKey.TryGetValue(type, out var k)) return k;
            k = "bskin:building:" + type + ":" + _skinEpochSeen;
            _skinCacheKey[type] = k;
            return k;
        }
        private string SkinLookupKey(string type)
        {
            if (_skinLookupKey.TryGetValue(type, out var k)) return k;
            k = "building:" + type;
            _skinLookupKey[type] = k;
            return k;
        }
        /// <summary>
        /// Returns the skin's parts for a building type, or null when no skin or no parts. A change
        /// of SkinRegistry epoch clears both part and key caches. Null results are cached too, so
        /// unskinned types cost one lookup per epoch.
        /// </summary>
        private List<Part> SkinPartsOf(string type)
        {
            int epoch = SkinRegistry.SkinEpoch();
            if (epoch != _skinEpochSeen)
            {
                _skinEpochSeen = epoch;
                _skinPartsCache.Clear();
                _skinCacheKey.Clear();
            }
            if (_skinPartsCache.TryGetValue(type, out var cached)) return cached;
            ItemSkin skin = SkinRegistry.GetItemSkin(SkinLookupKey(type));
            var result = (skin != null && skin.Parts != null && skin.Parts.Count > 0) ? skin.Parts : null;
            _skinPartsCache[type] = result;
            return result;
        }
        /// <summary>
        /// All draws share a 400 by 240 by 400 world bound around the player for the renderer's
        /// culling.
        /// </summary>
        private void RenderAll(in Vector3 playerPos)
        {
            var bds = new Bounds(playerPos, new Vector3(400f, 240f, 400f));
            _rpShadow.worldBounds = bds;
            _rpNoShadow.worldBounds = bds;
            _rpGlow.worldBounds = bds;
            _rpBar.worldBounds = bds;
            _rpFlame.worldBounds = bds;
            for (int i = 0; i < _allSlots.Count; i++)
            {
                Slot slot = _allSlots[i];
                Draw(slot.Solid, ref _rpShadow);
                Draw(slot.SolidNoShadow, ref _rpNoShadow);
                Draw(slot.Glow, ref _rpGlow);
                Draw(slot.Glass, ref _rpNoShadow);
            }
            Draw(_fallback, ref _rpShadow);
            Draw(_fallbackNoShadow, ref _rpNoShadow);
            Draw(_scaffold, ref _rpNoShadow);
            RenderFences(ref _rpShadow);
            RenderCampfires(ref _rpNoShadow, ref _rpGlow);
            Draw(_bar, ref _rpBar);
        }
        /// <summary>
        /// Uploads the batch's instance data, binds its property block and draws the whole batch in
        /// one call; empty or meshless batches are skipped.
        /// </summary>
        private void Draw(Batch b, ref RenderParams rp)
        {
            if (b == null || b.Inst.Count == 0 || b.Mesh == null) return;
            b.Inst.Upload();
            rp.matProps = b.Inst.Props;
            Graphics.RenderMeshPrimitives(ref rp, b.Mesh, 0, b.Inst.Count);
        }
        private static void Push(Batch b, in Vector3 pos, in Quaternion rot, in Vector3 scale, in Vector3 color, float emissive, float swayPhase)
        {
            if (b == null) return;
            var inst = new PropInstance
            {
                Pos = pos,
                Emissive = emissive,
                Rot = new Vector4(rot.x, rot.y, rot.z, rot.w),
                Scale = scale,
                SwayPhase = swayPhase,
                Color = color,
                Pad = 0f,
            };
            b.Inst.Add(in inst);
        }
        private static void Push(Batch b, in Vector3 pos, in Quaternion rot, in Vector3 scale, in Vector3 color, float emissive)
        {
            if (b == null) return;
            var inst = new PropInstance { Pos = pos, Emissive = emissive, Rot = new Vector4(rot.x, rot.y, rot.z, rot.w), Scale = scale, SwayPhase = 0f, Color = color, Pad = 0f };
            b.Inst.Add(in inst);
        }
        /// <summary>
        /// Places a box whose local z spans from point a to point b with the given cross section;
        /// segments shorter than 0.0001 are skipped.
        /// </summary>
        private void PushSeg(Batch b, float ax, float ay, float az, float bx, float by, float bz, float thickX, float thickY, in Vector3 color)
        {
            float dx = bx - ax, dy = by - ay, dz = bz - az;
            float len = Mathf.Sqrt(dx * dx + dy * dy + dz * dz);
            if (len < 0.0001f) return;
            Vector3 dir = new Vector3(dx / len, dy / len, dz / len);
            Quaternion rot = Quaternion.FromToRotation(Vector3.forward, dir);
            Push(b, new Vector3((ax + bx) * 0.5f, (ay + by) * 0.5f, (az + bz) * 0.5f), rot, new Vector3(thickX, thickY, len), color, 0f);
        }
        /// <summary>
        /// Applies yaw about up and lean about z in radians, with Unity's Euler order.
        /// </summary>
        private void PushPlank(Batch b, float x, float y, float z, float w, float h, float d, float yaw, float lean, in Vector3 color)
        {
            Quaternion rot = Quaternion.Euler(0f, yaw * Mathf.Rad2Deg, lean * Mathf.Rad2Deg);
            Push(b, new Vector3(x, y, z), rot, new Vector3(w, h, d), color, 0f);
        }
        /// <summary>
        /// Rejects a sphere only when it lies more than r behind any of the six frustum planes, so
        /// spheres partly inside still pass.
        /// </summary>
        private bool SphereInFrustum(float x, float y, float z, float r)
        {
            for (int i = 0; i < 6; i++)
            {
                Plane pl = _planes[i];
                float dist = pl.normal.x * x + pl.normal.y * y + pl.normal.z * z + pl.distance;
                if (dist < -r) return false;
            }
            return true;
        }
        /// <summary>
        /// Packs the rounded x into the high 32 bits and the rounded y as unsigned into the low 32,
        /// so negative y does not spill into the x half.
        /// </summary>
        private static long TileKey(float gx, float gy) => ((long)MathJs.RoundI(gx) << 32) ^ (uint)MathJs.RoundI(gy);
        private static float RockTopHeight(float gx, float gy) => RockShapes.TopHeight(gx, gy);
        /// <summary>
        /// A tile is in sight within 22 tiles of the player (484 = 22²), inside the base territory,
        /// or within 9 tiles of any worker (81 = 9²).
        /// </summary>
        private static bool InSight(Sim.Sim sim, float x, float y)
        {
            float dx = x - sim.Player.X, dy = y - sim.Player.Y;
            if (dx * dx + dy * dy <= 484f) return true;
            if (sim.Base.InTerritory(MathJs.Round(x), MathJs.Round(y))) return true;
            var ws = sim.Workers;
            for (int i = 0; i < ws.Count; i++)
            {
                float wx = x - ws[i].X, wy = y - ws[i].Y;
                if (wx * wx + wy * wy <= 81f) return true;
            }
            return false;
        }
        public int MeshKindCount { get { return _cache.Count; } }
        /// <summary>
        /// Counts instances queued in solid batches this frame; a fallback building with a roof
        /// contributes two.
        /// </summary>
        public int VisibleBuildings { get { int n = 0; for (int i = 0; i < _allSlots.Count; i++) { Slot s = _allSlots[i]; n += (s.Solid?.Inst.Count ?? 0) + (s.SolidNoShadow?.Inst.Count ?? 0); } return n + _fallback.Inst.Count + _fallbackNoShadow.Inst.Count; } }

        private readonly List<Camp> _camps = new List<Camp>(32);
        private readonly List<Light> _campLights = new List<Light>(6);
        /// <summary>
        /// Public light multiplier passed to FireFx each Update.
        /// </summary>
        public float CampfireLightScale = 0.2f;
        private readonly List<GameObject> _campProps = new List<GameObject>(12);
        private readonly List<GameObject> _campFx = new List<GameObject>(12);
        private readonly List<float> _campPropScale = new List<float>(12);
        /// <summary>
        /// Construction sites keyed by Building reference, kept alive across frames to hold rise
        /// and sink progress.
        /// </summary>
        private readonly Dictionary<Building, Site> _sites = new Dictionary<Building, Site>(16);
        private readonly List<Building> _siteStale = new List<Building>(8);
        private readonly List<Site> _drawSites = new List<Site>(16);
        private readonly List<Vector4> _bars = new List<Vector4>(16);  // x,y,z,frac
        private readonly float[] _cornX = new float[4];
        private readonly float[] _cornZ = new float[4];
        /// <summary>
        /// Scratch arrays for one scaffold side's posts; 32 entries limit a side to 31 posts plus
        /// the closing corner.
        /// </summary>
        private readonly float[] _ptsX = new float[32];
        private readonly float[] _ptsZ = new float[32];
        private readonly Dictionary<string, FencePool> _fencePools = new Dictionary<string, FencePool>(6);
        private readonly List<FNode> _wp = new List<FNode>(256);
        private readonly BuildingMeshCache _cache = new BuildingMeshCache();
        /// <summary>
        /// Slots are cached forever per key and listed in _allSlots for begin, draw and release.
        /// </summary>
        private readonly Dictionary<(string type, int variant), Slot> _procSlots = new Dictionary<(string, int), Slot>(64);
        private readonly Dictionary<string, Slot> _idSlots = new Dictionary<string, Slot>(32);
        private readonly List<Slot> _allSlots = new List<Slot>(96);
        private readonly Plane[] _planes = new Plane[6];
        /// <summary>
        /// Birth times for PopScale; pruned with _seen.
        /// </summary>
        private readonly Dictionary<Building, float> _born = new Dictionary<Building, float>(64);
        private readonly HashSet<Building> _seen = new HashSet<Building>();
        private readonly List<Building> _stale = new List<Building>(16);
        /// <summary>
        /// Last known state of every drawable non-fence building, used to animate it after it
        /// disappears.
        /// </summary>
        private readonly Dictionary<Building, DyingSnap> _bSnap = new Dictionary<Building, DyingSnap>(64);
        private readonly List<Dying> _dying = new List<Dying>(8);
        private readonly Dictionary<Building, float> _doorAngle = new Dictionary<Building, float>(16);
        /// <summary>
        /// Tile keys of every fence building this frame, for neighbour lookups.
        /// </summary>
        private readonly HashSet<long> _fenceSet = new HashSet<long>();
        /// <summary>
        /// Rock top heights by tile key, filled only when fences exist.
        /// </summary>
        private readonly Dictionary<long, float> _fenceRockLift = new Dictionary<long, float>(64);
        private readonly List<Vec2> _pathSample = new List<Vec2>(256);
        private int _ghostCacheVariant = int.MinValue;
        private readonly Dictionary<(string type, int variant), string> _procKeyCache = new Dictionary<(string, int), string>(64);
        private readonly Dictionary<string, string> _skinLookupKey = new Dictionary<string, string>(32);
        private readonly Dictionary<string, string> _skinCacheKey = new Dictionary<string, string>(32);
        private readonly Dictionary<string, List<Part>> _skinPartsCache = new Dictionary<string, List<Part>>(32);
        /// <summary>
        /// Starts at -1 so the first SkinPartsOf call adopts the registry's epoch and clears the
        /// caches.
        /// </summary>
        private int _skinEpochSeen = -1;

        /// <summary>
        /// Size multipliers for campfire tiers 1, 2 and 3.
        /// </summary>
        private static readonly float[] FLAME_TIER_SCALE = new float[] { 1f, 1.5f, 1.875f };
        private static readonly int[] FLAME_TIER_COLOR = new int[] { 0xFF9A2E, 0x4A9AFF, 0xB060FF };
        private static readonly float[][] FLAME_TONGUES = new float[][]
        {
            new float[] { 0f, 0f, 1.05f, 1.15f },     new float[] { 0.26f, 0.06f, 0.62f, 1.30f },
            new float[] { 0.06f, -0.26f, 0.54f, 1.38f }, new float[] { -0.24f, 0.10f, 0.58f, 1.22f },
            new float[] { 0.10f, 0.24f, 0.50f, 1.44f },  new float[] { -0.10f, -0.16f, 0.44f, 1.52f },
            new float[] { 0.34f, -0.18f, 0.38f, 0.86f }, new float[] { -0.32f, -0.22f, 0.36f, 0.94f },
            new float[] { 0.18f, 0.34f, 0.34f, 0.80f },
        };
        /// <summary>
        /// Orders camps by squared distance to the player, nearest first.
        /// </summary>
        private static readonly Comparison<Camp> CAMP_COMPARE = (a, b) => a.D2.CompareTo(b.D2);
        private static readonly Color LOG_COLOR = new Color(0.41960785f, 0.23529412f, 0.101960786f);
        private static readonly int ID_BaseColor = Shader.PropertyToID("_BaseColor");

        /// <summary>
        /// Scaffold state: position and footprint, Rise and Sink in 0..1, and Alive for whether a
        /// building still needs it this frame.
        /// </summary>
        private sealed class Site { public float Gx, Gy, Fp, Rise, Sink; public bool Alive; }
        /// <summary>
        /// Per fence type batches and colours; rustic and wood select the jittered and plank
        /// drawing paths.
        /// </summary>
        private sealed class FencePool { public Batch Post, Rail; public Vector3 PostColor, RailColor; public bool Rustic, Wood; }
        /// <summary>
        /// A mesh paired with its instance buffer, bound as _RF_PropBuf when drawn.
        /// </summary>
        private sealed class Batch
        {
            public Mesh Mesh;
            public InstBatch<PropInstance> Inst;
            public Batch(Mesh m, int cap)
            {
                Mesh = m;
                Inst = new InstBatch<PropInstance>(cap, 64, "_RF_PropBuf");
            }
        }
        /// <summary>
        /// Instanced batches for one cached building mesh; Solid and SolidNoShadow share the same
        /// mesh and differ only in render params.
        /// </summary>
        private sealed class Slot
        {
            public BuildingMeshCache.Entry Entry;
            public Batch Solid, SolidNoShadow, Glow, Glass;
        }
        private sealed class Dying { public DyingSnap Snap; public float T0; }
        /// <summary>
        /// Snapshot copied from a Building so a removed one can still be redrawn.
        /// </summary>
        private struct DyingSnap { public float Gx, Gy; public string Type, BlueprintId; public float Facing; }
        private struct Camp { public float Gx, Gy; public int Tier; public float D2; public bool Lit, OwnHearth; }
        /// <summary>
        /// Fence path node: tile coordinates for hashing, world position with rock lift included in
        /// Wy, and the lift itself for post and wall extension.
        /// </summary>
        private struct FNode { public float Gx, Gy, Wx, Wy, Wz, Lift; }
    }
}
