/*
 * Renders grave markers and the backpacks beside them as GPU-instanced props, kept alive as a
 * single self-creating instance across scene loads. Awake finds the shared prop shader, configures
 * one material, builds both meshes from part lists and allocates one instance batch per mesh.
 * Callers pass tile positions through SetGraves, which keeps a capped copy. Each LateUpdate, once
 * GameRoot reports ready with a simulation, places every kept grave on the terrain height, fills
 * both batches and issues one instanced draw per batch.
 */
using System.Collections.Generic;
using FenleZo.Build;
using FenleZo.Render.Builder3D;
using FenleZo.World;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;

namespace FenleZo.Render
{
    /// <summary>
    /// Draws the grave marker (stone base, wooden post and crossbeam) and the backpack left beside it,
    /// as instanced props on the shared prop shader. The backpack is drawn only for graves that still
    /// hold items.
    /// </summary>
    [DefaultExecutionOrder(226)]
    public sealed class GraveRoot : MonoBehaviour
    {
        /// <summary>
        /// One grave's tile coordinates; HasItems decides whether a backpack instance is pushed for
        /// it.
        /// </summary>
        public struct GraveInfo
        {
            public float Gx;
            public float Gy;
            public bool HasItems;
        }

        /// <summary>
        /// Caps both the copied grave list and each batch's instance capacity, so the two stay in
        /// step.
        /// </summary>
        private const int CAP = 32;

        private Material _mat;
        private RenderParams _rp;
        /// <summary>
        /// True only when the grave mesh was built; LateUpdate does nothing while false. A missing
        /// backpack mesh leaves it true, and Push and Draw skip that batch instead.
        /// </summary>
        private bool _ok;

        private Mesh _graveMesh, _backpackMesh;
        private Batch _grave, _backpack;

        /// <summary>
        /// Last list given to SetGraves, redrawn every frame until replaced.
        /// </summary>
        private readonly List<GraveInfo> _src = new List<GraveInfo>(32);

        public static GraveRoot I { get; private set; }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Bootstrap()
        {
            // Removing before adding keeps a single subscription even if Bootstrap runs again.
            SceneManager.sceneLoaded -= OnSceneLoaded;
            SceneManager.sceneLoaded += OnSceneLoaded;
            EnsureExists();
        }

        private static void OnSceneLoaded(Scene s, LoadSceneMode m) => EnsureExists();

        public static GraveRoot EnsureExists()
        {
            if (I != null) return I;
            var go = new GameObject("~GraveRoot");
            return go.AddComponent<GraveRoot>();
        }

        private void Awake()
        {
            // A second copy destroys itself, so the first registered instance keeps drawing.
            if (I != null && I != this)
            {
                Destroy(gameObject);
                return;
            }

            I = this;

            var sh = Shader.Find("FenleZo/Prop");
            if (sh == null)
            {
                Debug.LogError("[GraveRoot] 셰이더를 찾을 수 없다: FenleZo/Prop — BuildFixups.CUSTOM_SHADERS 등록 여부 확인(빌드에서만 스트립되는 함정)");
                // Disabling stops LateUpdate; _ok also stays false and no batches exist.
                enabled = false;
                return;
            }

            _mat = new Material(sh) { name = "RF_Grave", hideFlags = HideFlags.HideAndDontSave };

            // Zero sway amplitude keeps markers still; both batches share this material, so these
            // settings apply to graves and backpacks alike.
            _mat.SetFloat("_SwayAmp", 0f);
            _mat.SetFloat("_SwayYHeight", 1f);
            _mat.SetFloat("_SwaySpeed", 1f);
            _mat.SetFloat("_DeclutterOn", 0f);
            _mat.SetFloat("_EmissionMul", 1f);

            _rp = new RenderParams(_mat)
            {
                shadowCastingMode = ShadowCastingMode.On,
                receiveShadows = true,
            };

            // Meshes must exist before the batches, since each Batch stores its mesh reference.
            BuildMeshes();

            _grave    = new Batch(_graveMesh, CAP);
            _backpack = new Batch(_backpackMesh, CAP);

            _ok = _graveMesh != null;
        }

        private void OnDestroy()
        {
            // Null-conditional because Awake can return before the batches are created.
            _grave?.Inst.Release();
            _backpack?.Inst.Release();

            if (_graveMesh    != null) Destroy(_graveMesh);
            if (_backpackMesh != null) Destroy(_backpackMesh);
            if (_mat != null) Destroy(_mat);

            if (I == this) I = null;
        }

        private void BuildMeshes()
        {
            // A null or vertex-less result leaves the mesh null rather than creating an empty one.
            var gb = PartMesh.BuildPartsModelGeometry(GraveParts(), "solid", true, false);
            if (gb != null && gb.V.Count > 0)
            {
                _graveMesh = gb.ToMesh(null, true, true);
                _graveMesh.name = "RF_Grave";
                _graveMesh.hideFlags = HideFlags.DontSave;
                // Passing true frees the CPU-side copy, so the mesh is no longer readable from
                // script.
                _graveMesh.UploadMeshData(true);
            }

            var bb = PartMesh.BuildPartsModelGeometry(BackpackParts(), "solid", true, false);
            if (bb != null && bb.V.Count > 0)
            {
                _backpackMesh = bb.ToMesh(null, true, true);
                _backpackMesh.name = "RF_GraveBackpack";
                _backpackMesh.hideFlags = HideFlags.DontSave;
                _backpackMesh.UploadMeshData(true);
            }
        }

        private static List<Part> GraveParts()
        {
            // Offsets are relative to the grave root: stone centred, post and crossbeam 0.22
            // behind it, with the beam at 0.50 height across the post.
            return new List<Part>
            {
                new Part { Kind = "stoneplate", Mat = "dirt",
                           P = new double3(0.00, 0.05, 0.02), S = new double3(0.62, 0.11, 0.42) },
                new Part { Kind = "woodpost", Mat = "timber",
                           P = new double3(0.00, 0.34, -0.22), S = new double3(0.07, 0.66, 0.07) },
                new Part { Kind = "woodbeam", Mat = "timber",
                           P = new double3(0.00, 0.50, -0.22), S = new double3(0.32, 0.06, 0.06) },
            };
        }

        /// <summary>
        /// Parts are centred at x 0.50, so the backpack sits beside the marker rather than inside
        /// it.
        /// </summary>
        private static List<Part> BackpackParts() =>
            new List<Part>
            {
                new Part { Kind = "bevelbox", Mat = "plank", Col = 0x8A5A34,
                           P = new double3(0.50, 0.20, 0.06), S = new double3(0.30, 0.36, 0.22) },
                new Part { Kind = "box", Mat = "plank", Col = 0x6E4526,
                           P = new double3(0.50, 0.32, 0.18), S = new double3(0.26, 0.12, 0.05),
                           R = new double3(0.18, 0, 0) },
                new Part { Kind = "box", Mat = "plank", Col = 0x6E4526,
                           P = new double3(0.41, 0.06, 0.06), S = new double3(0.04, 0.22, 0.20) },
                new Part { Kind = "box", Mat = "plank", Col = 0x6E4526,
                           P = new double3(0.59, 0.06, 0.06), S = new double3(0.04, 0.22, 0.20) },
                new Part { Kind = "box", Mat = "plank", Col = 0xC9A24A,
                           P = new double3(0.50, 0.26, 0.20), S = new double3(0.06, 0.06, 0.02) },
            };

        /// <summary>Caller hands over the spots it wants drawn.</summary>
        public void SetGraves(IReadOnlyList<GraveInfo> graves)
        {
            _src.Clear();
            if (graves == null) return;
            // Copies in order and stops at CAP, so with 40 graves only the first 32 are drawn;
            // null simply clears the list.
            for (int i = 0; i < graves.Count && _src.Count < CAP; i++) _src.Add(graves[i]);
        }

        private void LateUpdate()
        {
            if (!_ok) return;

            var gr = GameRoot.I;
            if (gr == null || !gr.Ready || gr.Sim == null) return;

            // Begin restarts both batches, so instances are rebuilt from scratch each frame.
            _grave.Inst.Begin();
            _backpack.Inst.Begin();

            int seed = gr.WorldSeed;

            for (int i = 0; i < _src.Count; i++)
            {
                var g = _src[i];
                // Height comes from the world seed and tile coordinates, placing each grave on the
                // generated terrain.
                float z = (float)WorldGen.HeightAt(seed, g.Gx, g.Gy);
                Vector3 root = RenderConst.TileToWorld(g.Gx, g.Gy, z);

                Push(_grave, root, Quaternion.identity, Vector3.one);
                if (g.HasItems) Push(_backpack, root, Quaternion.identity, Vector3.one);
            }

            // One 400 by 240 by 400 box centred on the player's render position serves as culling
            // bounds for both draws.
            var bounds = new Bounds(gr.PlayerRenderPos, new Vector3(400f, 240f, 400f));
            _rp.worldBounds = bounds;

            Draw(_grave);
            Draw(_backpack);
        }

        /// <summary>
        /// Skips batches whose mesh failed to build, so no instances accumulate for them.
        /// </summary>
        private static void Push(Batch b, in Vector3 pos, in Quaternion rot, in Vector3 scale)
        {
            if (b == null || b.Mesh == null) return;

            var inst = new PropInstance
            {
                Pos = pos,
                Emissive = 0f,
                Rot = new Vector4(rot.x, rot.y, rot.z, rot.w),
                Scale = scale,
                SwayPhase = 0f,
                Color = BuildingArt.WHITE_V3,
                Pad = 0f,
            };
            b.Inst.Add(in inst);
        }

        private void Draw(Batch b)
        {
            // Skips empty batches, for example the backpack batch when no grave has items.
            if (b == null || b.Inst.Count == 0 || b.Mesh == null) return;

            b.Inst.Upload();
            // _rp is shared by both batches, so its property block is swapped before each draw to
            // point at that batch's buffer.
            _rp.matProps = b.Inst.Props;
            Graphics.RenderMeshPrimitives(in _rp, b.Mesh, 0, b.Inst.Count);
        }

        private sealed class Batch
        {
            public Mesh Mesh;
            public InstBatch<PropInstance> Inst;

            public Batch(Mesh m, int cap)
            {
                Mesh = m;
                // Each batch owns its own instance buffer sized to cap.
                Inst = new InstBatch<PropInstance>(cap, 64, "_RF_PropBuf");
            }
        }
    }
}
