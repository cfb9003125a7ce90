using FenleZo.Sim;
using FenleZo.World;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace FenleZo.Render
{
    /// <summary>
    /// Hostile-target decal: while the player's target is a live monster, a pulsing
    /// ring is URP-decal-projected onto the ground under its feet, so it conforms to
    /// the terrain.
    ///
    /// Dependencies (optional, never fatal): ArtCatalog.TargetDecal — when the
    /// asset is absent the feature warns ONCE, then goes silent; nothing throws.
    /// </summary>
    [DefaultExecutionOrder(250)]
    public sealed class TargetDecal : MonoBehaviour
    {
        /// <summary>Ring diameter for a monster of scale 1.</summary>
        private const float BASE_DIAMETER = 1.6f;
        /// <summary>Projection depth of the decal box.</summary>
        private const float PROJECT_DEPTH = 2f;
        /// <summary>Living-threat pulse — slow, just enough to read "alive".</summary>
        private const float PULSE_HZ  = 1.6f;
        /// <summary>
        /// With PULSE_AMP 0.06 the size swings between 0.94 and 1.06 of its base.
        /// </summary>
        private const float PULSE_AMP = 0.06f;

        /// <summary>
        /// Single live instance on its own persistent object.
        /// </summary>
        public static TargetDecal I { get; private set; }

        private DecalProjector _proj;
        private bool _warned;

        /// <summary>Created after the first scene has loaded and kept across scene loads.</summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Bootstrap()
        {
            if (I != null) return;
            var go = new GameObject("~TargetDecal");
            DontDestroyOnLoad(go);
            go.AddComponent<TargetDecal>();
        }

        private void Awake()
        {
            // A duplicate destroys its entire object, which holds nothing else.
            if (I != null && I != this) { Destroy(gameObject); return; }
            I = this;
        }

        private void OnDestroy()
        {
            if (I == this) I = null;
        }

        private void LateUpdate()
        {
            var root = GameRoot.I;
            if (root == null || !root.Ready || root.Sim == null) { Hide(); return; }
            var m = TargetMonster(root.Sim);
            if (m == null) { Hide(); return; }
            // Missing material: returns without hiding; the projector was never made, so nothing
            // is drawn.
            if (!EnsureProjector()) return;

            // Interpolated between the previous and current sim position, like the
            // monster itself is drawn.
            float alpha = root.Alpha;
            // Px/Py are the previous sim position and X/Y the current one.
            float lx = Mathf.Lerp(m.Px, m.X, alpha);
            float ly = Mathf.Lerp(m.Py, m.Y, alpha);

            float groundY = (float)WorldGen.RenderHeightAt(root.WorldSeed, lx, ly);
            var world = RenderConst.TileToWorld(lx, ly, groundY);
            // The centred box reaches the ground from half a metre above it.
            world.y += 0.5f;
            // Euler(90,0,0) points the projector's forward axis straight down.
            _proj.transform.SetPositionAndRotation(world, Quaternion.Euler(90f, 0f, 0f));

            // A non-positive scale counts as 1; scale 2 gives a 3.2 ring pulsing between about 3.0
            // and 3.4.
            float s = BASE_DIAMETER * (m.Scale > 0f ? m.Scale : 1f)
                      * (1f + Mathf.Sin(Time.time * PULSE_HZ * Mathf.PI * 2f) * PULSE_AMP);
            _proj.size = new Vector3(s, s, PROJECT_DEPTH);
            // Only toggled on change to avoid setting enabled every frame.
            if (!_proj.enabled) _proj.enabled = true;
        }

        /// <summary>
        /// The player's current target, if it is a living monster.
        /// </summary>
        private static Monster TargetMonster(Sim.Sim sim)
        {
            var p = sim.Player;
            if (p == null || !p.TargetId.HasValue) return null;
            var ms = sim.Monsters;
            for (int i = 0; i < ms.Count; i++)
                if (ms[i].Id == p.TargetId.Value && ms[i].Hp > 0f) return ms[i];
            return null;
        }

        private bool EnsureProjector()
        {
            // Built lazily once; later frames reuse it.
            if (_proj != null) return true;
            var cat = ArtCatalog.Instance;
            var mat = cat != null ? cat.TargetDecal : null;
            if (mat == null)
            {
                // Logs once per instance; later misses return false quietly.
                if (!_warned)
                {
                    _warned = true;
                    Debug.LogWarning("[TargetDecal] ArtCatalog.TargetDecal 이 비어 있다 — 메뉴 FenleZo/Art/타겟 데칼 셋업(URP Decal) 을 한 번 실행할 것");
                }
                return false;
            }
            var go = new GameObject("TargetRing");
            // Parented to the persistent object so it survives scene loads with it.
            go.transform.SetParent(transform, false);
            _proj = go.AddComponent<DecalProjector>();
            _proj.material = mat;
            _proj.pivot = Vector3.zero;                                     // centred: reaches above AND below
            _proj.renderingLayerMask = unchecked((RenderingLayerMask)0xFFFFFFFDu); // every rendering layer except layer 1
            return true;
        }

        private void Hide()
        {
            if (_proj != null && _proj.enabled) _proj.enabled = false;
        }
    }
}
