using System.Collections.Generic;
using System.Diagnostics;
using FenleZo.World;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace FenleZo.Render
{
    /// <summary>
    /// Grass streaming: 16×16-tile GrassCells around the player, built one at a time by a
    /// GrassCellBuilder under a per-frame time budget (nearest cell first), dropped a ring past the
    /// radius, and drawn instanced each frame. Season tint follows the Sim's day.
    /// </summary>
    [DefaultExecutionOrder(-40)]
    [DisallowMultipleComponent]
    public sealed class GrassRoot : MonoBehaviour
    {
        public const int RADIUS_CELLS = 3;          // 3 cells = 48 tiles around the player
        const double BUDGET_MS = 2.0;
        const int BATCH = 1023;                     // instanced draw limit per call

        public static GrassRoot I { get; private set; }
        /// <summary>Settings: grass density 0 turns the whole layer off.</summary>
        public static bool ForceOff;
        /// <summary>Tufts per tile side (7 → 49 a tile); changing it needs RebuildAll.</summary>
        public static int TuftsPerTileAxis = 7;
        /// <summary>Vertical stretch of every tuft (1 = the authored blade length).</summary>
        public static float BladeLenY = 1f;
        /// <summary>Grass tones (linear) other views match their lawn colours to.</summary>
        public static readonly Color PaletteMid = new Color(0.41f, 0.53f, 0.26f);
        public static readonly Color PaletteHigh = new Color(0.46f, 0.58f, 0.30f);

        readonly Dictionary<long, GrassCell> _cells = new Dictionary<long, GrassCell>();
        readonly Stack<GrassCell> _pool = new Stack<GrassCell>();
        readonly List<long> _scratch = new List<long>(32);
        readonly GrassCellBuilder _builder = new GrassCellBuilder();
        readonly Stopwatch _sw = new Stopwatch();
        Material _mat;
        Mesh _mesh;
        int _seed = int.MinValue;

        static long Key(int cx, int cy) => ((long)cx << 32) ^ (uint)cy;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Bootstrap() { SceneManager.sceneLoaded -= OnSceneLoaded; SceneManager.sceneLoaded += OnSceneLoaded; }
        static void OnSceneLoaded(Scene s, LoadSceneMode m)
        {
            // Only a scene with a game (GameRoot) grows grass.
            if (I == null && GameRoot.I != null) new GameObject("~GrassRoot").AddComponent<GrassRoot>();
        }

        void Awake()
        {
            if (I != null && I != this) { Destroy(gameObject); return; }
            I = this;
            GrassMeshes.LoadAssetTufts(out Mesh lod0, out _);
            _mesh = lod0 != null ? lod0 : GrassMeshes.Blade;
            _mat = GrassMeshes.AssetGrassMaterial;
            if (_mat == null)
            {
                var sh = Shader.Find("FenleZo/Grass");
                if (sh != null) _mat = new Material(sh) { name = "FenleZoGrass", hideFlags = HideFlags.HideAndDontSave };
            }
        }

        void OnDestroy()
        {
            if (I == this) I = null;
            foreach (var c in _cells.Values) c.ReleaseBuffers();
            _cells.Clear();
        }

        /// <summary>Drops every cell; they are rebuilt around the player over the next frames.</summary>
        public void RebuildAll()
        {
            foreach (var c in _cells.Values) { c.ReleaseBuffers(); _pool.Push(c); }
            _cells.Clear();
            _builder.Abort();
        }

        void Update()
        {
            var gr = GameRoot.I;
            if (gr == null || !gr.Ready) return;
            if (ForceOff) { if (_cells.Count > 0) RebuildAll(); return; }
            if (gr.WorldSeed != _seed) { RebuildAll(); _seed = gr.WorldSeed; }

            var sim = gr.Sim;
            if (sim?.Time != null) GrassSeason.Update(sim.Time.DayFloat, true);

            float px = gr.PlayerTileX, py = gr.PlayerTileY;
            int pcx = Mathf.FloorToInt(px / GrassCellBuilder.CELL), pcy = Mathf.FloorToInt(py / GrassCellBuilder.CELL);
            DropFar(pcx, pcy);
            _sw.Restart();
            if (_builder.State == GrassCellBuilder.Phase.Idle)
            {
                if (!PickNearestMissing(pcx, pcy, out int cx, out int cy)) { Draw(); return; }
                _builder.Begin(_seed, cx, cy);
            }
            if (_builder.Step(_sw, BUDGET_MS))
            {
                var cell = _pool.Count > 0 ? _pool.Pop() : new GrassCell();
                cell.Fill(_builder);
                _cells[Key(_builder.Cx, _builder.Cy)] = cell;
                _builder.Abort();   // back to Idle for the next cell
            }
            Draw();
        }

        void DropFar(int pcx, int pcy)
        {
            _scratch.Clear();
            foreach (var kv in _cells)
            {
                var c = kv.Value;
                if (Mathf.Max(Mathf.Abs(c.Cx - pcx), Mathf.Abs(c.Cy - pcy)) > RADIUS_CELLS + 1) _scratch.Add(kv.Key);
            }
            for (int i = 0; i < _scratch.Count; i++)
            {
                var c = _cells[_scratch[i]];
                c.ReleaseBuffers();
                _pool.Push(c);
                _cells.Remove(_scratch[i]);
            }
            // A cell still building that left the window is abandoned.
            if (_builder.State != GrassCellBuilder.Phase.Idle &&
                Mathf.Max(Mathf.Abs(_builder.Cx - pcx), Mathf.Abs(_builder.Cy - pcy)) > RADIUS_CELLS + 1)
                _builder.Abort();
        }

        bool PickNearestMissing(int pcx, int pcy, out int bx, out int by)
        {
            bx = by = 0;
            int best = int.MaxValue;
            for (int dy = -RADIUS_CELLS; dy <= RADIUS_CELLS; dy++)
                for (int dx = -RADIUS_CELLS; dx <= RADIUS_CELLS; dx++)
                {
                    int d2 = dx * dx + dy * dy;
                    if (d2 >= best || _cells.ContainsKey(Key(pcx + dx, pcy + dy))) continue;
                    best = d2; bx = pcx + dx; by = pcy + dy;
                }
            return best != int.MaxValue;
        }

        void Draw()
        {
            if (_mat == null || _mesh == null) return;
            var rp = new RenderParams(_mat);
            foreach (var c in _cells.Values)
            {
                for (int start = 0; start < c.GrassCount; start += BATCH)
                    Graphics.RenderMeshInstanced(rp, _mesh, 0, c.GrassMatrices, Mathf.Min(BATCH, c.GrassCount - start), start);
            }
        }
    }
}
