/*
 * Draws trees, rocks, ore nodes, charred trees, fruit and falling trees around the player with GPU
 * instancing, once per frame in LateUpdate. A single self-creating instance builds the materials,
 * render params and fixed per-variant instance batches in Awake, while tree batches are created
 * lazily for each species and biome pair. Each frame it empties every batch, walks the
 * simulation's resource nodes and falling trees, and culls them by distance and by the camera
 * frustum. Each visible object adds one instance to the batch that matches its mesh, shadow and
 * detail level. Only after all filling does it upload each non-empty batch and issue one instanced
 * draw per batch and mesh.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using FenleZo.Core;
using FenleZo.Sim;
using FenleZo.World;

namespace FenleZo.Render
{
    /// <summary>
    /// Tree/rock/ore prop graphics: `FenleZo/Leafy` tree canopy + `FenleZo/Prop` nodes,
    /// GPU-instanced with per-instance colors.
    /// </summary>
    [DisallowMultipleComponent]
    [DefaultExecutionOrder(220)]
    public sealed class PropsRoot : MonoBehaviour
    {
        /// <summary>
        /// Singleton handle, set in Awake and cleared in OnDestroy; EnsureExists and Awake use it
        /// to keep a single live instance.
        /// </summary>
        public static PropsRoot I { get; private set; }

        /// <summary>Skips all prop rendering while set.</summary>
        public static bool ForceOff = false;

        /// <summary>
        /// Runs once after the first scene loads, then hooks every later scene load so a PropsRoot
        /// exists in each scene.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Bootstrap()
        {
            // Removing the handler before adding it keeps it registered at most once if this
            // bootstrap runs again.
            UnityEngine.SceneManagement.SceneManager.sceneLoaded -= OnSceneLoaded;
            UnityEngine.SceneManagement.SceneManager.sceneLoaded += OnSceneLoaded;
            EnsureExists();
        }

        private static void OnSceneLoaded(UnityEngine.SceneManagement.Scene s, UnityEngine.SceneManagement.LoadSceneMode m)
            => EnsureExists();

        /// <summary>
        /// AddComponent runs Awake immediately, which assigns I, so the returned component is
        /// already the singleton unless Awake bailed out.
        /// </summary>
        public static PropsRoot EnsureExists()
        {
            if (I != null) return I;
            var go = new GameObject("~PropsRoot");
            return go.AddComponent<PropsRoot>();
        }

        // ---- materials ----
        public const string LEAFY_SHADER = "FenleZo/Leafy";
        public const string PROP_SHADER  = "FenleZo/Prop";

        /// <summary>
        /// Materials are created in Awake with HideAndDontSave, so they stay out of the scene and
        /// are never saved with it.
        /// </summary>
        private Material _leafMat, _fallLeafMat, _rockMat, _oreBaseMat, _crystalMat, _charredMat, _fruitMat;
        /// <summary>
        /// RenderParams are structs; the draw helpers take them by ref so the per-frame worldBounds
        /// and matProps changes persist in these fields.
        /// </summary>
        private RenderParams _rpLeafShadow, _rpLeafNoShadow;
        private RenderParams _rpFallingLeaf;
        private RenderParams _rpProp, _rpPropNoShadow;
        /// <summary>
        /// Set only at the end of a successful Awake; LateUpdate draws nothing while it is false,
        /// for example when a shader was not found.
        /// </summary>
        private bool _ok;

        // ---- pools ----
        private const int TREE_CAP = 1024;
        /// <summary>
        /// Each tree pool owns its own falling batch, so this cap is per species and biome pool,
        /// not global.
        /// </summary>
        private const int FALLING_TREE_CAP = 24;
        private const int ROCK_CAP = 512;
        private const int ORE_CAP = 256;
        private const int CHARRED_CAP = 512;
        private const int FRUIT_CAP = 1500;
        private const int FRUIT_COLOR_DEFAULT = 0xFF6B35;

        /// <summary>
        /// One set of GPU batches per species and biome combination: full-detail trees split by
        /// shadow casting, far trees on the low-detail mesh, and falling trees on the full mesh.
        /// </summary>
        private sealed class TreePool
        {
            public Mesh Full, Lod;
            public InstBatch<TreeInstance> Shadow, NoShadow, LodBatch;
            public InstBatch<FallingTreeInstance> Falling;
        }

        /// <summary>
        /// Keyed by species * 16 + biome (see GetTreePool); filled lazily as new combinations come
        /// into view.
        /// </summary>
        private readonly Dictionary<int, TreePool> _treePools = new Dictionary<int, TreePool>(24);
        private InstBatch<PropInstance>[] _rockBatch;        // one per variant
        private InstBatch<PropInstance>[] _oreStoneBatch;    // one per tier
        private InstBatch<PropInstance>[] _oreOreBatch;
        /// <summary>
        /// The 1.4 default is replaced by the height that BuildCharredTree reports.
        /// </summary>
        private Mesh _charredMesh; float _charredH = 1.4f;
        private InstBatch<PropInstance> _charredBatch;
        private Mesh _fruitMesh;
        private InstBatch<PropInstance> _fruitBatch;

        private float _fireTime;
        /// <summary>
        /// False when no camera was found this frame, which turns frustum culling off so everything
        /// within range is drawn.
        /// </summary>
        private bool _cullActive;
        /// <summary>
        /// Reused every frame so computing the frustum planes allocates nothing.
        /// </summary>
        private readonly Plane[] _planes = new Plane[6];
        /// <summary>
        /// Reset to zero in each LateUpdate; GetTreePool uses it to build at most one new pool per
        /// frame.
        /// </summary>
        private int _poolsBuiltThisFrame;

        /// <summary>
        /// When set, only ore nodes lying in tunnels are drawn and falling trees are skipped; when
        /// clear, tunnel ores are hidden instead.
        /// </summary>
        public bool Underground;
        /// <summary>
        /// Tile coordinates of the hovered tile; an object whose rounded position matches is
        /// brightened by Tint while HoverValid is set.
        /// </summary>
        public int HoverTileX, HoverTileY; public bool HoverValid;

        // ================= init =================
        private void Awake()
        {
            // A second PropsRoot destroys its own GameObject so the first one stays the singleton.
            if (I != null && I != this) { Destroy(gameObject); return; }
            I = this;
            WindSystem.EnsureExists();

            var leafSh = Shader.Find(LEAFY_SHADER);
            var propSh = Shader.Find(PROP_SHADER);
            // Without either shader no material can be built, so the component disables itself and
            // _ok stays false.
            if (leafSh == null || propSh == null)
            {
                Debug.LogError("[PropsRoot] 셰이더를 찾을 수 없다: FenleZo/Leafy / FenleZo/Prop — BuildFixups.CUSTOM_SHADERS 등록 여부 확인");
                enabled = false; return;
            }

            _leafMat = new Material(leafSh) { name = "RF_Leafy", hideFlags = HideFlags.HideAndDontSave };
            _leafMat.SetTexture("_LeafTex", LeafTexture.Get());
            _leafMat.SetFloat("_Cutoff", 0.35f);
            _leafMat.SetFloat("_AlbedoMul", 0.5f);
            var at = PropPalette.AutumnLeafMul();
            _leafMat.SetVector(ID_AutumnTint, new Vector4(at.x, at.y, at.z, 1));

            // 넘어지는 나무 캐노피 — 머티리얼 생성 시 키워드 고정.
            _fallLeafMat = new Material(_leafMat) { name = "RF_LeafyFalling", hideFlags = HideFlags.HideAndDontSave };
            _fallLeafMat.EnableKeyword("_RF_FALLING_TREE");

            // Only the charred material sways, and only the fruit material turns declutter on.
            _rockMat   = MakeProp(propSh, "RF_Rock",    swayAmp: 0f,    swayH: 1f,   swaySpeed: 1f,  declutter: 0f, emiMul: 1f);
            _oreBaseMat = MakeProp(propSh, "RF_OreBase", swayAmp: 0f,    swayH: 1f,   swaySpeed: 1f,  declutter: 0f, emiMul: 1f);
            _crystalMat = MakeProp(propSh, "RF_OreCrystal", swayAmp: 0f, swayH: 1f,   swaySpeed: 1f,  declutter: 0f, emiMul: 1f);
            _charredMat = MakeProp(propSh, "RF_Charred", swayAmp: 0.03f, swayH: 1.4f, swaySpeed: 0.5f, declutter: 0f, emiMul: 1f);
            _fruitMat   = MakeProp(propSh, "RF_Fruit",   swayAmp: 0f,    swayH: 1f,   swaySpeed: 1f,  declutter: 1f, emiMul: 1f);

            // Meshes and batches need the materials made above, and BuildRenderParams needs
            // _leafMat, _fallLeafMat and _rockMat.
            BuildStaticMeshes();
            BuildRenderParams();
            _ok = true;
        }

        /// <summary>
        /// Creates a hidden material on the prop shader and sets its sway, declutter and emission
        /// floats, so each prop kind differs only in these values.
        /// </summary>
        private Material MakeProp(Shader sh, string name, float swayAmp, float swayH, float swaySpeed, float declutter, float emiMul)
        {
            var m = new Material(sh) { name = name, hideFlags = HideFlags.HideAndDontSave };
            m.SetFloat("_SwayAmp", swayAmp);
            m.SetFloat("_SwayYHeight", swayH);
            m.SetFloat("_SwaySpeed", swaySpeed);
            m.SetFloat("_DeclutterOn", declutter);
            m.SetFloat("_EmissionMul", emiMul);
            return m;
        }

        private void BuildRenderParams()
        {
            int ly = gameObject.layer;
            _rpLeafShadow = new RenderParams(_leafMat) { shadowCastingMode = ShadowCastingMode.On, receiveShadows = false, layer = ly };
            _rpLeafNoShadow = new RenderParams(_leafMat) { shadowCastingMode = ShadowCastingMode.Off, receiveShadows = false, layer = ly };
            _rpFallingLeaf = new RenderParams(_fallLeafMat) { shadowCastingMode = ShadowCastingMode.On, receiveShadows = false, layer = ly };
            // _rpProp starts on the rock material, but DrawProp swaps in the right material before
            // each draw, so one params struct serves rocks, ores and charred trees.
            _rpProp = new RenderParams(_rockMat) { shadowCastingMode = ShadowCastingMode.On, receiveShadows = true, layer = ly };
            _rpPropNoShadow = new RenderParams(_rockMat) { shadowCastingMode = ShadowCastingMode.Off, receiveShadows = false, layer = ly };
        }

        /// <summary>
        /// Allocates the fixed prop batches: one per rock variant, one stone and one crystal batch
        /// per ore tier, and one each for charred trees and fruit.
        /// </summary>
        private void BuildStaticMeshes()
        {
            RockShapes.EnsureBuilt();
            int rcount = RockShapes.RockVariantCount;
            _rockBatch = new InstBatch<PropInstance>[rcount];
            for (int i = 0; i < rcount; i++)
                _rockBatch[i] = new InstBatch<PropInstance>(ROCK_CAP, 64, "_RF_PropBuf");

            // Eleven entries cover tiers 0 through 10, the same range FillOre clamps to.
            _oreStoneBatch = new InstBatch<PropInstance>[11];
            _oreOreBatch = new InstBatch<PropInstance>[11];
            for (int t = 0; t <= 10; t++)
            {
                _oreStoneBatch[t] = new InstBatch<PropInstance>(ORE_CAP, 64, "_RF_PropBuf");
                _oreOreBatch[t] = new InstBatch<PropInstance>(ORE_CAP, 64, "_RF_PropBuf");
            }

            // The out height becomes the sway height, so the charred sway is scaled to the real
            // mesh height.
            _charredMesh = PropMeshes.BuildCharredTree("RF_CharredTree", out _charredH);
            _charredMat.SetFloat("_SwayYHeight", _charredH);
            _charredBatch = new InstBatch<PropInstance>(CHARRED_CAP, 64, "_RF_PropBuf");

            _fruitMesh = PropMeshes.BuildFruit("RF_Fruit");
            _fruitBatch = new InstBatch<PropInstance>(FRUIT_CAP, 64, "_RF_PropBuf");
        }

        /// <summary>
        /// Frees the GPU buffers of every batch and destroys the meshes built for the tree pools.
        /// </summary>
        private void OnDestroy()
        {
            if (I == this) I = null;
            foreach (var kv in _treePools)
            {
                var tp = kv.Value;
                tp.Shadow?.Release(); tp.NoShadow?.Release(); tp.LodBatch?.Release(); tp.Falling?.Release();
                if (tp.Full != null) Destroy(tp.Full);
                if (tp.Lod != null) Destroy(tp.Lod);
            }
            _treePools.Clear();
            if (_rockBatch != null) for (int i = 0; i < _rockBatch.Length; i++) _rockBatch[i]?.Release();
            if (_oreStoneBatch != null) for (int t = 0; t < _oreStoneBatch.Length; t++) _oreStoneBatch[t]?.Release();
            if (_oreOreBatch != null) for (int t = 0; t < _oreOreBatch.Length; t++) _oreOreBatch[t]?.Release();
            _charredBatch?.Release(); _fruitBatch?.Release();
        }

        // ================= per-frame =================
        /// <summary>Trees drawn last frame (all pools, all batches).</summary>
        public int LastTreesDrawn { get; private set; }
        public int LastTreePools { get; private set; }
        public int LastPoolsWithMesh { get; private set; }

        /// <summary>
        /// Order matters: per-frame shared state and culling data are set first, every batch is
        /// emptied, nodes and falling trees fill them, and only then is anything uploaded and
        /// drawn.
        /// </summary>
        private void LateUpdate()
        {
            if (ForceOff) return;
            if (!_ok) return;
            var gr = GameRoot.I;
            if (gr == null || !gr.Ready) return;

            _fireTime += Time.deltaTime;
            var cam = FollowCamera.I != null ? FollowCamera.I.Cam : Camera.main;
            CamDeclutter.Underground = Underground;
            var feet = gr.PlayerRenderPos + new Vector3(0f, 1f, 0f);
            CamDeclutter.UpdateFrame(cam, feet);
            LeafRim.UpdateFrame();
            // Sets the global leaf-season vector read by the leaf shader before any tree is drawn.
            UpdateLeafSeason(gr);

            // Derives every radius from the zoom-dependent view radius; for example vr = 40 gives
            // a detail radius of 42 and a tree shadow radius of 28.8. All are squared so the tests
            // below compare squared distances.
            float vr = ViewCulling.ViewR(FollowCamera.I != null ? FollowCamera.I.Zoom : 1f);
            float vr2 = vr * vr;
            float treeVr = ViewCulling.TreeCullR(vr);
            float treeVr2 = treeVr * treeVr;
            float treeDetailR = vr * 1.05f;
            float treeDetailR2 = treeDetailR * treeDetailR;
            float treeShadowR = vr * 0.72f;
            float treeShadowR2 = treeShadowR * treeShadowR;
            float propShadowR2 = ViewCulling.ShadowR2(vr);

            _cullActive = cam != null;
            if (_cullActive) GeometryUtility.CalculateFrustumPlanes(cam, _planes);
            // Lets GetTreePool build one new pool this frame.
            _poolsBuiltThisFrame = 0;

            BeginBatches();
            FillNodes(gr, vr2, treeVr2, treeDetailR2, treeShadowR2, propShadowR2);
            FillFallingTrees(gr, treeVr2);

            var playerPos = gr.PlayerRenderPos;
            RenderAll(playerPos);
        }

        /// <summary>
        /// Turns the season and its progress into leaf greenness and autumn amount, stored globally
        /// as x and y of _RF_LeafSeason.
        /// </summary>
        private void UpdateLeafSeason(GameRoot gr)
        {
            var sim = gr.Sim;
            if (sim == null) return;
            float day = sim.Time.DayFloat;
            PropPalette.SeasonLeafState(sim.Season, Climate.SeasonProgress(day), out float greenness, out float autumnAmt);
            Shader.SetGlobalVector(ID_LeafSeason, new Vector4(greenness, autumnAmt, 0f, 0f));
        }

        /// <summary>
        /// Resets every batch before filling; pools created later in the frame are begun inside
        /// GetTreePool instead.
        /// </summary>
        private void BeginBatches()
        {
            foreach (var kv in _treePools)
            {
                var tp = kv.Value;
                tp.Shadow.Begin(); tp.NoShadow.Begin(); tp.LodBatch.Begin(); tp.Falling.Begin();
            }
            for (int i = 0; i < _rockBatch.Length; i++) _rockBatch[i].Begin();
            for (int t = 0; t < _oreStoneBatch.Length; t++) { _oreStoneBatch[t].Begin(); _oreOreBatch[t].Begin(); }
            _charredBatch.Begin(); _fruitBatch.Begin();
        }

        // ---- falling trees — 물리 포즈 또는 기울기 애니메이션 ----
        private void FillFallingTrees(GameRoot gr, float treeVr2)
        {
            if (Underground) return;
            var sim = gr.Sim; int seed = gr.WorldSeed;
            float px = gr.PlayerTileX, py = gr.PlayerTileY;
            var fall = PhysWorld.I != null ? PhysWorld.I.Fall : null;
            var trees = sim.FallingTrees;
            for (int fi = 0; fi < trees.Count; fi++)
            {
                var ft = trees[fi];
                float fdx = ft.X - px, fdy = ft.Y - py;
                // Out-of-range falling trees are dropped by the same squared tree radius used for
                // standing trees.
                if (fdx * fdx + fdy * fdy > treeVr2) continue;
                float gh = (float)WorldGen.GroundHeightAt(seed, ft.X, ft.Y);
                var basis = RenderConst.TileToWorld(ft.X, ft.Y, gh);
                Quaternion rot;
                if (fall != null && fall.TryGetPose(ft, out var pPos, out var pRot))
                {
                    basis = pPos;
                    rot = pRot;
                }
                else
                {
                    // Max(0.01, Dur) keeps a zero duration from dividing by zero; with T = 1 and
                    // Dur = 2, prog is 0.5 and SmoothStep yields a 44 degree tilt.
                    float prog = Mathf.Clamp01(ft.T / Mathf.Max(0.01f, ft.Dur));
                    float ang = Mathf.SmoothStep(0f, 88f, prog);
                    // The tilt axis is horizontal and depends on Dir alone, so the tree leans
                    // toward a heading fixed by Dir.
                    var axis = new Vector3(Mathf.Sin(ft.Dir), 0f, -Mathf.Cos(ft.Dir));
                    rot = Quaternion.AngleAxis(ang, axis);
                }
                // Uses the same hashes as FillTree, so a falling tree keeps the yaw, scale and
                // species it had while standing.
                int th = PropPalette.TreeHash(ft.X, ft.Y, 0);
                int th5 = PropPalette.TreeHash(ft.X, ft.Y, 4);
                // th is a signed int, so th / 2^32 lies in [-0.5, 0.5) and scale in [0.7, 1.0);
                // for example th = 1073741824 gives 0.925.
                float scale = 0.85f + (th / 4294967296f) * 0.3f;

                // Charred trees fall as the charred prop mesh, with only the 16-step yaw added to
                // the fall rotation.
                if (ft.Charred)
                {
                    float yaw = (th & 0xf) * 0.3926991f;
                    Quaternion rotC = rot * Quaternion.Euler(0f, yaw * Mathf.Rad2Deg, 0f);
                    PushProp(_charredBatch, basis.x, basis.y, basis.z, rotC, new Vector3(scale, scale, scale), WHITE);
                    continue;
                }
                var biome = WorldGen.BiomeAt(seed, ft.X, ft.Y);
                // Bits 8 to 15 of the hash choose the species within the biome.
                int sp = PropPalette.GetTreeSpecies(biome, (int)((uint)th >> 8 & 0xff));
                var pool = GetTreePool(sp, biome);
                // Null means no pool exists yet and this frame's single new pool was already
                // built; the tree appears on a later frame.
                if (pool == null) continue;
                // The low 4 bits give one of 16 yaw steps of pi/8, and bit 0 of the second hash
                // nudges it by plus or minus 0.15 radians.
                float yaw2 = (th & 0xf) * 0.3926991f + ((th5 & 1) != 0 ? 0.15f : -0.15f);
                Quaternion rot2 = rot * Quaternion.Euler(0f, yaw2 * Mathf.Rad2Deg, 0f);
                pool.Falling.Add(new FallingTreeInstance
                {
                    Pos = basis, Scale = scale,
                    Rot = new Vector4(rot2.x, rot2.y, rot2.z, rot2.w),
                    Color = Vector3.one,
                });
            }
        }

        // ---- fill instance buffers ----
        private void FillNodes(GameRoot gr, float vr2, float treeVr2, float treeDetailR2, float treeShadowR2, float propShadowR2)
        {
            var sim = gr.Sim; int seed = gr.WorldSeed;
            float px = gr.PlayerTileX, py = gr.PlayerTileY;
            var nodes = sim.Nodes;
            for (int ni = 0; ni < nodes.Count; ni++)
            {
                var n = nodes[ni];
                float nx = n.X, ny = n.Y;
                // Positions are rounded to whole tiles for the tunnel lookup, and only ore nodes
                // are ever treated as underground.
                bool isTun = n.Type == ResourceNodeType.Ore && WorldGen.IsTunnelAt(seed, MathJs.Round(nx), MathJs.Round(ny));
                if (Underground ? !isTun : isTun) continue;
                bool isTree = n.Type == ResourceNodeType.Tree;
                float adx = nx - px, ady = ny - py;
                float d2 = adx * adx + ady * ady;
                // Trees use the tree cull radius; rocks and ores use the plain view radius.
                if (d2 > (isTree ? treeVr2 : vr2)) continue;
                bool lodNow = isTree && d2 > treeDetailR2;
                bool shadowNow = d2 <= treeShadowR2;

                float gh = (float)WorldGen.GroundHeightAt(seed, nx, ny);
                var wp = RenderConst.TileToWorld(nx, ny, gh);
                float wx = wp.x, baseY = wp.y, wz = wp.z;
                // The test sphere sits 2.5 units above the ground and has radius 4.2, so objects
                // are culled only when that whole volume is off screen.
                if (_cullActive && !SphereInFrustum(wx, baseY + 2.5f, wz, 4.2f)) continue;
                bool hover = HoverValid && HoverTileX == MathJs.RoundI(nx) && HoverTileY == MathJs.RoundI(ny);

                switch (n.Type)
                {
                    case ResourceNodeType.Tree: FillTree(seed, n, (float)nx, (float)ny, wx, baseY, (float)wz, lodNow, shadowNow, hover); break;
                    case ResourceNodeType.Rock: FillRock(n, (float)nx, (float)ny, wx, baseY, (float)wz, hover, d2 <= propShadowR2); break;
                    case ResourceNodeType.Ore: FillOre(n, (float)nx, (float)ny, wx, baseY, (float)wz, hover, d2 <= propShadowR2); break;
                }
            }
        }

        /// <summary>
        /// Builds one tree instance, routed by detail and shadow flags, plus optional fire
        /// particles and fruit; charred trees take the charred prop path instead.
        /// </summary>
        private void FillTree(int seed, ResourceNode n, float x, float y, float wx, float baseY, float wz, bool lodNow, bool shadowNow, bool hover)
        {
            int th = PropPalette.TreeHash(x, y, 0);
            int th5 = PropPalette.TreeHash(x, y, 4);
            uint th2 = (uint)th;

            if (n.Charred)
            {
                float yaw = (th & 0xf) * 0.3926991f;
                float scale = 0.85f + (th / 4294967296f) * 0.3f;
                // The wobble peaks at 0.17 units when Shake is 0.3 and scales linearly with Shake,
                // so Shake 0.15 gives 0.085; X offsets the phase so neighbours do not move in
                // step.
                float shake = n.Shake > 0f ? Mathf.Sin(_fireTime * 38f + n.X * 1.3f) * 0.17f * (n.Shake / 0.3f) : 0f;
                PushProp(_charredBatch, wx + shake, baseY, wz, Quaternion.Euler(0f, yaw * Mathf.Rad2Deg, 0f),
                    new Vector3(scale, scale, scale), Tint(WHITE, hover));
                return;
            }

            var biome = WorldGen.BiomeAt(seed, x, y);
            int sp = PropPalette.GetTreeSpecies(biome, (int)(th2 >> 8 & 0xff));
            var pool = GetTreePool(sp, biome);
            if (pool == null) return;

            // Burning darkens the tint from white toward 0x4A2E1C, reaching it at Burning 1.
            Color col = n.Burning.HasValue ? PropPalette.LerpHex(0xFFFFFF, 0x4A2E1C, Mathf.Min(1f, n.Burning.Value)) : WHITE;
            float treeSc = 0.85f + (th / 4294967296f) * 0.3f;
            // 랜드마크 시작 나무 — 유일한 커다란 나무.
            if (TutorialTree.IsLandmark(n.Id)) treeSc *= 2.2f;

            // Fire particles are only emitted for full-detail trees.
            if (n.Burning.HasValue && !lodNow)
            {
                float fire = Mathf.Clamp01(n.Burning.Value);
                float trunkBurning = Mathf.Min(1f, fire * 3.2f);
                // With fire 0.5 the crown is fully burning (1); at 0.86 crownLeft is 0.5 so it is
                // half; at 1 it reaches 0 and no fire is emitted. Low fire ramps up via
                // trunkBurning, e.g. 0.1 gives 0.32.
                float crownLeft = 1f - Mathf.Max(0f, (fire - 0.72f) / 0.28f);
                float crownBurning = Mathf.Clamp01(trunkBurning * crownLeft);
                if (crownBurning > 0.02f)
                {
                    // The emitter key packs 13 bits each of the rounded x and y into fixed bit
                    // positions, so each tile gets its own key.
                    FireFx.Emit((0x4000000 | (MathJs.RoundI(x) & 0x1fff) << 13 | (MathJs.RoundI(y) & 0x1fff)),
                        new Vector3(wx, baseY + treeSc * 0.15f, wz),
                        treeSc * (0.55f + 0.75f * fire),
                        treeSc * (1.8f + 3.2f * fire),
                        crownBurning);
                }
            }

            float yaw2 = (th & 0xf) * 0.3926991f + ((th5 & 1) != 0 ? 0.15f : -0.15f);
            float treeShake = n.Shake > 0f ? Mathf.Sin(_fireTime * 38f + n.X * 1.3f) * 0.17f * (n.Shake / 0.3f) : 0f;
            // The yaw also follows the shake, so a shaken tree sways and twists together.
            var inst = new TreeInstance { Pos = new Vector3(wx + treeShake, baseY, wz), Yaw = yaw2 + treeShake * 1.1f, Scale = treeSc, Color = ToV3(Tint(col, hover)) };
            // Far trees go to the low-detail batch; near ones cast shadows only inside the shadow
            // radius.
            if (lodNow) pool.LodBatch.Add(in inst);
            else if (shadowNow) pool.Shadow.Add(in inst);
            else pool.NoShadow.Add(in inst);

            // fruit (full-detail only)
            if (!lodNow && n.Fruit.HasValue && n.Fruit.Value > 0 && !n.Burning.HasValue)
            {
                int fc = FruitColor(n.FruitKind);
                // At most 6 fruits are drawn no matter how many the node holds.
                int fn = Mathf.Min(n.Fruit.Value, 6);
                float lo = baseY + treeSc * 2.1f, hi = baseY + treeSc * 2.8f, rr = treeSc * 0.85f;
                int gx = MathJs.RoundI(x), gy = MathJs.RoundI(y);
                for (int f = 0; f < fn; f++)
                {
                    // Each fruit hashes its own offset tile and seed, so the layout is stable
                    // between frames and differs between fruits.
                    uint hh = PropPalette.TreeHashU(gx + f * 7, gy + f * 13, f + 5);
                    // Angle around the trunk follows the tree yaw, the radius spans 0.35 to 1.0 of
                    // rr, the height spans 2.1 to 2.8 tree scales above the base, and the fruit
                    // scale spans 0.8 to 1.2.
                    float ang = (hh & 0xff) / 255f * Mathf.PI * 2f + yaw2;
                    float rad = 0.35f + ((hh >> 8 & 0x7f) / 127f) * 0.65f;
                    float yy = lo + (hi - lo) * ((hh >> 15 & 0x7f) / 127f);
                    float fs = 0.8f + ((hh >> 22 & 0x3f) / 63f) * 0.4f;
                    PushProp(_fruitBatch, wx + Mathf.Cos(ang) * rr * rad, yy, wz + Mathf.Sin(ang) * rr * rad,
                        Quaternion.identity, new Vector3(fs, fs, fs), PropPalette.FromHex(fc));
                }
            }
        }

        /// <summary>
        /// Unknown kinds, including null, fall back to FRUIT_COLOR_DEFAULT.
        /// </summary>
        private static int FruitColor(string kind)
        {
            switch (kind)
            {
                case "apple":  return 0xE2402F;
                case "berry":  return 0x7A3BD6;
                case "peach":  return 0xFFAE7A;
                case "lemon":  return 0xFFE14D;
                default:       return FRUIT_COLOR_DEFAULT;
            }
        }

        /// <summary>
        /// Places one rock on its variant's batch, sunk by BURY times its height so the mesh sits
        /// into the ground, with yaw from hash bits 5 to 12.
        /// </summary>
        private void FillRock(ResourceNode n, float x, float y, float wx, float baseY, float wz, bool hover, bool shadow)
        {
            uint rh = PropPalette.TreeHashU(x, y, 7);
            int rv = RockShapes.VariantAt(x, y);
            float yaw = (rh >> 5 & 0xff) / 255f * Mathf.PI * 2f;
            float shake = n.Shake > 0f ? Mathf.Sin(_fireTime * 42f + n.X) * 0.14f * (n.Shake / 0.3f) : 0f;
            var rs = RockShapes.RockScale(x, y, rv);
            float unit = rs.y * RockShapes.BURY;           // 메쉬 원점(어깨)이 지면 아래로 말리는 것을 보정
            var col = PropPalette.FromHex(PropPalette.ROCK_COLORS[RockColorIndex(rh)]);
            PushProp(_rockBatch[rv],
                wx + shake, baseY - unit, wz,
                Quaternion.Euler(0f, (yaw + shake * 1.8f) * Mathf.Rad2Deg, 0f),
                rs, Tint(col, hover));
        }

        /// <summary>
        /// The cast to int can make the shifted hash negative and C# % keeps the sign, so a
        /// negative remainder is wrapped; for example -2 with 5 colors becomes 3.
        /// </summary>
        private static int RockColorIndex(uint rh)
        {
            int i = ((int)rh >> 13) % PropPalette.ROCK_COLORS.Length;
            if (i < 0) i += PropPalette.ROCK_COLORS.Length;
            return i;
        }

        private void FillOre(ResourceNode n, float x, float y, float wx, float baseY, float wz, bool hover, bool shadow)
        {
            // Clamping keeps the tier inside the 11 ore batches and color entries.
            int tier = Mathf.Clamp(n.Tier, 0, 10);
            float shake = n.Shake > 0f ? Mathf.Sin(_fireTime * 42f + n.X) * 0.14f * (n.Shake / 0.3f) : 0f;
            uint rh = PropPalette.TreeHashU(x, y, 7);
            float yaw = (rh & 0xff) / 255f * Mathf.PI * 2f;
            var os = RockShapes.OreScale(x, y);
            float unit = os.y * RockShapes.ORE_BURY;
            // Stone and crystal share position, rotation and scale so the crystal mesh lines up on
            // its stone.
            Quaternion rot = Quaternion.Euler(0f, (yaw + shake * 1.8f) * Mathf.Rad2Deg, 0f);
            float px = wx + shake;
            float py = baseY - unit;

            var col = PropPalette.FromHex(PropPalette.ROCK_COLORS[RockColorIndex(rh)]);
            PushProp(_oreStoneBatch[tier], px, py, wz, rot, os, Tint(col, hover));

            // The crystal layer is drawn only for tiers that have a crystal mesh.
            if (RockShapes.OreOreMesh(tier) != null)
            {
                col = PropPalette.FromHex(PropPalette.ORE_CRYSTAL_COLORS[tier]);
                // Emission is 0.42 from tier 3 up, 0.22 at tier 2, and 0.14 below that.
                float emi = tier >= 3 ? 0.42f : (tier == 2 ? 0.22f : 0.14f);
                PushProp(_oreOreBatch[tier], px, py, wz, rot, os, Tint(col, hover), emissive: emi);
            }
        }

        // ================= instance builders =================
        private static void PushProp(InstBatch<PropInstance> batch, float px, float py, float pz,
            in Quaternion rot, in Vector3 scale, in Color col, float emissive = 0f)
        {
            var inst = new PropInstance
            {
                Pos = new Vector3(px, py, pz), Emissive = emissive,
                Rot = new Vector4(rot.x, rot.y, rot.z, rot.w), Scale = scale,
                SwayPhase = 0f, Color = new Vector3(col.r, col.g, col.b), Pad = 0f,
            };
            batch.Add(in inst);
        }

        /// <summary>
        /// Hovered objects move 26 percent toward white and are scaled by 1.06 with alpha forced to
        /// 1; grey 0.5 becomes about 0.668.
        /// </summary>
        private static Color Tint(in Color c, bool hover)
        {
            if (!hover) return c;
            var h = Color.Lerp(c, WHITE, 0.26f) * 1.06f; h.a = 1f;
            return h;
        }

        private static Vector3 ToV3(in Color c) => new Vector3(c.r, c.g, c.b);

        /// <summary>
        /// Returns the cached pool for a species and biome pair, or builds one; the key stays
        /// distinct only while biome values are below 16.
        /// </summary>
        private TreePool GetTreePool(int species, Core.BiomeType biome)
        {
            int key = species * 16 + (int)biome;
            if (_treePools.TryGetValue(key, out var pool)) return pool;
            // Building a pool means making two tree meshes and four batches, so it is limited to
            // one per frame; callers skip the tree while null is returned.
            if (_poolsBuiltThisFrame >= 1) return null; // 프레임당 신규 종 풀 1개 — GC.Alloc/버텍스 버퍼 피크 상한
            _poolsBuiltThisFrame++;

            var c = PropPalette.TreeColorsFor(biome);
            bool conif = PropPalette.IsConifer(biome, species);
            bool evergreen = PropPalette.IsEvergreen(biome, species);
            int lh = PropPalette.LeafHexOverride(species, in c);
            int shapeSeed = PropPalette.TreeShapeSeed(species, biome);
            pool = new TreePool
            {
                Full = LeafyTreeMesh.Build(in c, shapeSeed, conif, lh, 1f, $"RF_Tree_{species}_{biome}", evergreen),
                Lod = LeafyTreeMesh.Build(in c, shapeSeed, conif, lh, 0.3f, $"RF_TreeLod_{species}_{biome}", evergreen),
                Shadow = new InstBatch<TreeInstance>(TREE_CAP, 32, "_RF_TreeBuf"),
                NoShadow = new InstBatch<TreeInstance>(TREE_CAP, 32, "_RF_TreeBuf"),
                LodBatch = new InstBatch<TreeInstance>(TREE_CAP, 32, "_RF_TreeBuf"),
                Falling = new InstBatch<FallingTreeInstance>(FALLING_TREE_CAP, 48, "_RF_FallingTreeBuf"),
            };
            // BeginBatches has already run this frame, so a new pool is begun here before trees
            // are added to it.
            pool.Shadow.Begin(); pool.NoShadow.Begin(); pool.LodBatch.Begin(); pool.Falling.Begin();
            _treePools[key] = pool;
            return pool;
        }

        // ================= rendering =================
        private void RenderAll(in Vector3 playerPos)
        {
            // All draws share one 400 x 240 x 400 box around the player as their culling bounds.
            var bounds = new Bounds(playerPos, new Vector3(400f, 240f, 400f));
            _rpLeafShadow.worldBounds = bounds;
            _rpLeafNoShadow.worldBounds = bounds;
            _rpFallingLeaf.worldBounds = bounds;
            _rpProp.worldBounds = bounds;
            _rpPropNoShadow.worldBounds = bounds;

            int drawn = 0, poolsWithMesh = 0;
            foreach (var kv in _treePools)
            {
                var tp = kv.Value;
                DrawTree(tp.Shadow, tp.Full, ref _rpLeafShadow);
                DrawTree(tp.NoShadow, tp.Full, ref _rpLeafNoShadow);
                // Far trees use the low-detail mesh and never cast shadows.
                DrawTree(tp.LodBatch, tp.Lod, ref _rpLeafNoShadow);
                DrawFallingTree(tp.Falling, tp.Full);
                // The count covers the standing tree batches but not the falling ones.
                drawn += tp.Shadow.Count + tp.NoShadow.Count + tp.LodBatch.Count;
                if (tp.Full != null) poolsWithMesh++;
            }
            LastTreesDrawn = drawn;
            LastTreePools = _treePools.Count;
            LastPoolsWithMesh = poolsWithMesh;

            for (int i = 0; i < _rockBatch.Length; i++)
                DrawProp(_rockBatch[i], RockShapes.RockMesh(i), _rockMat, ref _rpProp);
            for (int t = 0; t < _oreStoneBatch.Length; t++)
            {
                DrawProp(_oreStoneBatch[t], RockShapes.OreStoneMesh(t), _oreBaseMat, ref _rpProp);
                DrawProp(_oreOreBatch[t], RockShapes.OreOreMesh(t), _crystalMat, ref _rpProp);
            }
            DrawProp(_charredBatch, _charredMesh, _charredMat, ref _rpProp);
            DrawProp(_fruitBatch, _fruitMesh, _fruitMat, ref _rpPropNoShadow);
        }

        /// <summary>
        /// Skips empty batches and missing meshes; otherwise uploads the instance data and draws
        /// every instance of the batch in one call.
        /// </summary>
        private void DrawTree(InstBatch<TreeInstance> batch, Mesh mesh, ref RenderParams rp)
        {
            if (batch.Count == 0 || mesh == null) return;
            batch.Upload();
            rp.matProps = batch.Props;
            Graphics.RenderMeshPrimitives(in rp, mesh, 0, batch.Count);
        }

        private void DrawFallingTree(InstBatch<FallingTreeInstance> batch, Mesh mesh)
        {
            if (batch.Count == 0 || mesh == null) return;
            batch.Upload();
            _rpFallingLeaf.matProps = batch.Props;
            Graphics.RenderMeshPrimitives(in _rpFallingLeaf, mesh, 0, batch.Count);
        }

        private void DrawProp(InstBatch<PropInstance> batch, Mesh mesh, Material mat, ref RenderParams rp)
        {
            if (batch.Count == 0 || mesh == null) return;
            batch.Upload();
            // The material is set each time because one params struct is shared across materials.
            rp.material = mat;
            rp.matProps = batch.Props;
            Graphics.RenderMeshPrimitives(in rp, mesh, 0, batch.Count);
        }

        // ------------------------------------------------------------------
        private bool SphereInFrustum(float x, float y, float z, float r)
        {
            for (int i = 0; i < 6; i++)
            {
                var pl = _planes[i];
                var nn = pl.normal;
                if (nn.x * x + nn.y * y + nn.z * z + pl.distance < -r) return false;
            }
            return true;
        }

        /// <summary>Unique tree mesh pools (species/biome combos).</summary>
        public int TreePoolCount => _treePools.Count;

        /// <summary>Visible tree instances (all species/biome variants) from the last rendered frame fill.</summary>
        public int VisibleTrees
        {
            get
            {
                int n = 0;
                foreach (var kv in _treePools)
                    n += kv.Value.Shadow.Count + kv.Value.NoShadow.Count + kv.Value.LodBatch.Count;
                return n;
            }
        }

        private static readonly Color WHITE = Color.white;
        private static readonly int ID_LeafSeason = Shader.PropertyToID("_RF_LeafSeason");
        private static readonly int ID_AutumnTint = Shader.PropertyToID("_AutumnTint");
    }
}
