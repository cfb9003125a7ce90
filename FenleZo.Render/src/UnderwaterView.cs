/*
 * Renders the underwater look around the camera. It draws a tint quad held just in front of the
 * lens whenever the camera is near or below the water surface. While submerged, or while opacity
 * is still fading, it also draws 160 instanced particles that drift and wrap inside a box around
 * the camera. It then draws up to 56 instanced water-plant ribbons scattered on deep enough floor
 * tiles. Opacity eases toward 0.5 while the camera is submerged and is published as a global
 * shader float. If the underwater shader is missing, Update does nothing. If the plant shader is
 * missing, only the plants are skipped.
 */
using UnityEngine;
using UnityEngine.Rendering;
using FenleZo.World;

namespace FenleZo.Render
{
    /// <summary>
    /// 수중 룩 — 카메라 시선이 수면 아래에 있으면 화면에 물결 틴트를 깔고 입자를 흘린다.
    /// </summary>
    public sealed class UnderwaterView
    {
        public const string SHADER_NAME = "FenleZo/Underwater";

        /// <summary>
        /// Particle count, and the half-extents of the camera-centred box they wrap in: ±6
        /// horizontally, ±3.5 vertically.
        /// </summary>
        const int N = 160;
        const float BOX_R = 6f;
        const float BOX_H = 3.5f;
        /// <summary>
        /// Shared drift that every particle gets each second. The plants lean along its horizontal
        /// direction.
        /// </summary>
        static readonly Vector3 FLOW = new Vector3(0.28f, -0.015f, 0.14f);

        const float FADE = 2.2f;
        const float MAX_OPACITY = 0.5f;
        /// <summary>
        /// The tint quad is drawn while the camera is below the water surface plus 2.5.
        /// </summary>
        const float TINT_ACTIVE_ABOVE = 2.5f;
        const int N_WEED = 56;
        /// <summary>
        /// Plants are scattered within a disc of this radius around the camera. They are only
        /// placed on tiles at least WEED_MIN_DEPTH deep.
        /// </summary>
        const float WEED_R = 9f;
        const float WEED_MIN_DEPTH = 0.5f;
        static readonly int ID_UwOpacity = Shader.PropertyToID("_RF_UwOpacity");
        static readonly int ID_PlantTint = Shader.PropertyToID("_PlantTint");

        struct Weed { public float X, Z, Rot, Phase, SwaySpd, Size; public bool On; }

        readonly int _seed;
        Material _tintMat, _dotMat, _weedMat;
        Mesh _quad, _weedMesh;
        RenderParams _dotRp;
        MaterialPropertyBlock _weedMpb;
        RenderParams _weedRp, _tintRp;
        Core.Mulberry32 _rng;
        float _opacity, _t;
        /// <summary>
        /// Particle offsets relative to the camera, plus each particle's own velocity added on top
        /// of FLOW.
        /// </summary>
        readonly Vector3[] _off = new Vector3[N], _vel = new Vector3[N];
        readonly Matrix4x4[] _dotMats = new Matrix4x4[N];
        readonly Weed[] _W = new Weed[N_WEED];
        readonly Matrix4x4[] _weedMats = new Matrix4x4[N_WEED];
        readonly Vector4[] _weedTints = new Vector4[N_WEED];
        /// <summary>
        /// NaN means no plants have been placed yet, which forces a scatter on the first
        /// UpdateWeeds call.
        /// </summary>
        float _weedCx = float.NaN, _weedCz = float.NaN;

        public UnderwaterView(int worldSeed)
        {
            _seed = worldSeed;
            // The RNG for particles and plant placement uses a fixed seed, not worldSeed.
            // worldSeed is only passed to the floor and depth lookups.
            _rng = Core.Rng.Mulberry(815);
            var sh = Shader.Find(SHADER_NAME);
            if (sh == null) { Debug.LogError($"[UnderwaterView] 셰이더를 찾을 수 없다: {SHADER_NAME} — BuildFixups.CUSTOM_SHADERS 에 등록됐는지 확인할 것"); return; }
            _tintMat = new Material(sh) { name = "RF_UwTint", hideFlags = HideFlags.HideAndDontSave };
            // One shader backs two materials, told apart by _Mode: 0 for the tint quad and 1 for
            // the instanced dots.
            _tintMat.SetFloat("_Mode", 0);
            _dotMat = new Material(sh) { name = "RF_UwDot", hideFlags = HideFlags.HideAndDontSave, enableInstancing = true };
            _dotMat.SetFloat("_Mode", 1);
            _quad = BuildQuad();
            _weedMesh = BuildWeedMesh();
            var wsh = Shader.Find("FenleZo/WaterPlant");
            if (wsh != null)
            {
                _weedMat = new Material(wsh) { name = "RF_UwWeed", hideFlags = HideFlags.HideAndDontSave, enableInstancing = true };
                _weedMpb = new MaterialPropertyBlock();
                // The tint array is filled at full N_WEED length before the first draw, so later
                // per-frame writes use the same length.
                for (int i = 0; i < N_WEED; i++) _weedTints[i] = Vector4.one;
                _weedMpb.SetVectorArray(ID_PlantTint, _weedTints);
                _weedRp = new RenderParams(_weedMat)
                {
                    layer = 0, receiveShadows = false, shadowCastingMode = ShadowCastingMode.Off,
                    lightProbeUsage = LightProbeUsage.Off, reflectionProbeUsage = ReflectionProbeUsage.Off,
                    matProps = _weedMpb,
                };
            }
            _tintRp = new RenderParams(_tintMat)
            {
                layer = 0, receiveShadows = false, shadowCastingMode = ShadowCastingMode.Off,
                lightProbeUsage = LightProbeUsage.Off, reflectionProbeUsage = ReflectionProbeUsage.Off,
            };
            _dotRp = new RenderParams(_dotMat)
            {
                layer = 0, receiveShadows = false, shadowCastingMode = ShadowCastingMode.Off,
                lightProbeUsage = LightProbeUsage.Off, reflectionProbeUsage = ReflectionProbeUsage.Off,
            };
            for (int i = 0; i < N; i++)
            {
                // Particles start spread evenly across the box. Velocities are within ±0.06
                // horizontally and ±0.03 vertically.
                _off[i] = new Vector3(((float)_rng.NextDouble() - 0.5f) * 2f * BOX_R,
                    ((float)_rng.NextDouble() - 0.5f) * 2f * BOX_H,
                    ((float)_rng.NextDouble() - 0.5f) * 2f * BOX_R);
                _vel[i] = new Vector3(((float)_rng.NextDouble() - 0.5f) * 0.12f,
                    ((float)_rng.NextDouble() - 0.5f) * 0.06f,
                    ((float)_rng.NextDouble() - 0.5f) * 0.12f);
            }
        }

        /// <summary>
        /// A unit quad on the XY plane. Given the camera's rotation, it faces the view, both for
        /// the tint and for each dot.
        /// </summary>
        static Mesh BuildQuad()
        {
            var m = new Mesh { name = "RF_UwQuad", hideFlags = HideFlags.HideAndDontSave };
            m.SetVertices(new System.Collections.Generic.List<Vector3>
                { new Vector3(-0.5f, -0.5f, 0f), new Vector3(0.5f, -0.5f, 0f), new Vector3(0.5f, 0.5f, 0f), new Vector3(-0.5f, 0.5f, 0f) });
            m.SetUVs(0, new System.Collections.Generic.List<Vector2>
                { new Vector2(0, 0), new Vector2(1, 0), new Vector2(1, 1), new Vector2(0, 1) });
            m.SetTriangles(new[] { 0, 1, 2, 0, 2, 3 }, 0);
            m.RecalculateNormals();
            m.bounds = new Bounds(Vector3.zero, Vector3.one * 4f);
            return m;
        }

        // ── 수생 식물 테이퍼 리본 ──
        static Mesh BuildWeedMesh()
        {
            var verts = new System.Collections.Generic.List<Vector3>(48);
            var colors = new System.Collections.Generic.List<Color>(48);
            var bot = ViewMaterials.FromHex(0x1D4A3A);
            var tip = ViewMaterials.FromHex(0x4E9A68);
            // Two blades crossed at 0° and 90°, so the plant has visible width from any side.
            for (int blade = 0; blade < 2; blade++)
            {
                float ang = blade == 0 ? 0f : 90f * Mathf.Deg2Rad;
                float c = Mathf.Cos(ang), s = Mathf.Sin(ang);
                for (int i = 0; i < 4; i++)
                {
                    // Each blade has four segments from height 0 to 1. Half-width narrows from
                    // 0.055 at the base to 0.012 at the tip. The whole blade bends sideways by t²
                    // × 0.18: at t = 0.5 the offset is 0.045, and at the top it is 0.18.
                    float t0 = i / 4f, t1 = (i + 1) / 4f;
                    float w0 = Mathf.Lerp(0.055f, 0.012f, t0), w1 = Mathf.Lerp(0.055f, 0.012f, t1);
                    float s0 = t0 * t0 * 0.18f, s1 = t1 * t1 * 0.18f;
                    var q0 = new Vector3(c * (s0 - w0), t0 * 1f, s * (s0 - w0));
                    var q1 = new Vector3(c * (s0 + w0), t0 * 1f, s * (s0 + w0));
                    var q2 = new Vector3(c * (s1 - w1), t1 * 1f, s * (s1 - w1));
                    var q3 = new Vector3(c * (s1 + w1), t1 * 1f, s * (s1 + w1));
                    var cb = Color.Lerp(bot, tip, t0);
                    var ct = Color.Lerp(bot, tip, t1);
                    // Two triangles per segment with their own unshared vertices. That gives 2
                    // blades × 4 segments × 6 = 48 vertices. Colour runs from the bottom colour to
                    // the tip colour by height.
                    verts.Add(q0); verts.Add(q1); verts.Add(q3);
                    colors.Add(cb); colors.Add(cb); colors.Add(ct);
                    verts.Add(q0); verts.Add(q3); verts.Add(q2);
                    colors.Add(cb); colors.Add(ct); colors.Add(ct);
                }
            }
            var m = new Mesh { name = "RF_UwWeed", hideFlags = HideFlags.HideAndDontSave };
            // Unindexed, so each triangle gets its own flat normal from RecalculateNormals.
            var idx = new int[verts.Count];
            for (int i = 0; i < idx.Length; i++) idx[i] = i;
            m.SetVertices(verts);
            m.SetColors(colors);
            m.SetTriangles(idx, 0);
            m.RecalculateNormals();
            m.RecalculateBounds();
            return m;
        }

        public void Update(WaterRoot root, GameRoot gr, float dt)
        {
            if (_tintMat == null) return;
            var cam = root.Cam;
            if (cam == null) return;
            // dt is capped at 0.05 so a long frame cannot push particles far or jump the opacity
            // in a single step.
            dt = Mathf.Min(dt, 0.05f);
            _t += dt;
            var cp = cam.transform.position;
            bool sub = root.CameraSubmerged;
            float tgt = sub ? MAX_OPACITY : 0f;
            // Exponential ease: at dt = 0.016 each frame closes about 3.5% of the gap to the
            // target.
            _opacity += (tgt - _opacity) * Mathf.Min(1f, FADE * dt);

            // 카메라가 수면 가까이 있으면 — 가까운 면에 틴트 사각형을 카메라와 함께 그린다.
            if (cp.y < Constants.WATER_SURFACE + TINT_ACTIVE_ABOVE)
            {
                // The quad sits at twice the near-plane distance so it is not clipped.
                // 2·d·tan(fov/2) is the exact frustum height at that distance. For example, near
                // 0.3 and fov 60 give d = 0.6 and height ≈ 0.69, scaled by 1.25 to overfill the
                // edges.
                float alpha = cam.nearClipPlane * 2f;
                float hFov = 2f * alpha * Mathf.Tan(cam.fieldOfView * 0.5f * Mathf.Deg2Rad);
                float wFov = hFov * cam.aspect;
                var pos = cp + cam.transform.forward * alpha;
                var trs = Matrix4x4.TRS(pos, cam.transform.rotation,
                    new Vector3(wFov * 1.25f, hFov * 1.25f, 1f));
                _tintRp.worldBounds = new Bounds(pos, Vector3.one * Mathf.Max(wFov, hFov) * 2f);
                Graphics.RenderMesh(in _tintRp, _quad, 0, trs);
            }

            // Once faded out and above water, particles and plants are skipped. The global opacity
            // keeps its last, near-zero value.
            if (_opacity < 0.01f && !sub) return;
            Shader.SetGlobalFloat(ID_UwOpacity, _opacity);

            // 입자가 카메라 주위 상자 안을 흐른다
            var q = cam.transform.rotation;
            for (int i = 0; i < N; i++)
            {
                // Each axis wraps across the full box. For example, with BOX_R = 6, an x of 6.1
                // becomes −5.9. Because offsets are camera-relative, the cloud travels with the
                // camera.
                var o = _off[i] + (FLOW + _vel[i]) * dt;
                if (o.x > BOX_R) o.x -= BOX_R * 2; else if (o.x < -BOX_R) o.x += BOX_R * 2;
                if (o.y > BOX_H) o.y -= BOX_H * 2; else if (o.y < -BOX_H) o.y += BOX_H * 2;
                if (o.z > BOX_R) o.z -= BOX_R * 2; else if (o.z < -BOX_R) o.z += BOX_R * 2;
                _off[i] = o;
                float wy = cp.y + o.y;
                // Particles that would rise above the water are held just under the surface.
                if (wy > Constants.WATER_SURFACE) wy = Constants.WATER_SURFACE - 0.05f;
                // Dots take the camera's rotation so they always face the view. Each is 0.09 units
                // across.
                _dotMats[i] = Matrix4x4.TRS(new Vector3(cp.x + o.x, wy, cp.z + o.z), q, Vector3.one * 0.09f);
            }
            _dotRp.worldBounds = new Bounds(cp,
                new Vector3(BOX_R * 2f * 1.1f, BOX_H * 2f * 1.1f, BOX_R * 2f * 1.1f));
            Graphics.RenderMeshInstanced(in _dotRp, _quad, 0, _dotMats);

            if (_weedMat != null)
                UpdateWeeds(cp, dt);
        }

        void UpdateWeeds(Vector3 cp, float dt)
        {
            float cx = cp.x, cz = cp.z;
            // All plants are re-scattered once the camera has moved more than half of WEED_R from
            // the last centre. Comparing squared distance against WEED_R² × 0.25 puts that
            // threshold at 4.5 units. Between scatters the plants stay put in the world.
            if (float.IsNaN(_weedCx) || (cx - _weedCx) * (cx - _weedCx) + (cz - _weedCz) * (cz - _weedCz) > WEED_R * WEED_R * 0.25f)
            {
                _weedCx = cx; _weedCz = cz;
                for (int i = 0; i < N_WEED; i++) PlaceWeed(ref _W[i], cx, cz);
            }

            int n = 0;
            for (int i = 0; i < N_WEED; i++)
            {
                ref Weed w = ref _W[i];
                if (!w.On) continue;
                w.Phase += dt * w.SwaySpd;
                // The lean swings between 0.06 and 0.26 radians. The yaw from Rot is applied
                // first, and the lean is then taken about the horizontal axis perpendicular to
                // FLOW. This way every plant tilts within the vertical plane of the flow.
                float lean = 0.16f + Mathf.Sin(w.Phase) * 0.1f;
                var axis = new Vector3(-FLOW.z, 0f, FLOW.x).normalized;
                var q = Quaternion.AngleAxis(lean * Mathf.Rad2Deg, axis) * Quaternion.AngleAxis(w.Rot * Mathf.Rad2Deg, Vector3.up);
                // The floor height is looked up each frame at the rounded tile, the same rounding
                // PlaceWeed uses.
                float fy = WaterTileCache.FloorY(_seed, Mathf.FloorToInt(w.X + 0.5f), Mathf.FloorToInt(w.Z + 0.5f));
                _weedMats[n] = Matrix4x4.TRS(new Vector3(w.X, fy, w.Z), q, new Vector3(1f, w.Size, 1f));
                _weedTints[n] = Vector4.one;
                // Only placed plants are packed into the first n slots, and only those n instances
                // are drawn.
                n++;
            }
            if (n == 0) return;
            _weedMpb.SetVectorArray(ID_PlantTint, _weedTints);
            _weedRp.worldBounds = new Bounds(cp, new Vector3(WEED_R * 2f * 1.2f, 2f, WEED_R * 2f * 1.2f));
            Graphics.RenderMeshInstanced(in _weedRp, _weedMesh, 0, _weedMats, n);
        }

        void PlaceWeed(ref Weed w, float cx, float cz)
        {
            w.On = false;
            // 거절 샘플링 — 얕은 타일은 건너뛴다, 최대 4번
            for (int tries = 0; tries < 4; tries++)
            {
                float th = (float)_rng.NextDouble() * Mathf.PI * 2f;
                // The sqrt makes samples uniform over the disc area rather than bunched at the
                // centre.
                float rr = WEED_R * Mathf.Sqrt((float)_rng.NextDouble());
                float gx = cx + Mathf.Cos(th) * rr, gz = cz + Mathf.Sin(th) * rr;
                int tx = Mathf.FloorToInt(gx + 0.5f), tz = Mathf.FloorToInt(gz + 0.5f);
                float depth = WaterTileCache.DepthW(_seed, tx, tz);
                // After four shallow samples the plant stays off until the next re-scatter.
                if (depth < WEED_MIN_DEPTH) continue;
                w.X = tx + ((float)_rng.NextDouble() - 0.5f) * 0.8f;
                w.Z = tz + ((float)_rng.NextDouble() - 0.5f) * 0.8f;
                w.Rot = (float)_rng.NextDouble() * Mathf.PI * 2f;
                w.Phase = (float)_rng.NextDouble() * Mathf.PI * 2f;
                w.SwaySpd = 0.6f + (float)_rng.NextDouble() * 0.7f;
                // Plant height is 0.6 to 0.9 times the tile depth, since the ribbon mesh is one
                // unit tall. Position is jittered up to ±0.4 inside the tile.
                w.Size = depth * (0.6f + (float)_rng.NextDouble() * 0.3f);
                w.On = true;
                return;
            }
        }

        public void Dispose()
        {
            // Only the Unity objects are destroyed. With _tintMat null, any later Update returns
            // immediately.
            if (_tintMat != null) { UnityEngine.Object.Destroy(_tintMat); _tintMat = null; }
            if (_dotMat != null) { UnityEngine.Object.Destroy(_dotMat); _dotMat = null; }
            if (_weedMat != null) { UnityEngine.Object.Destroy(_weedMat); _weedMat = null; }
            if (_quad != null) { UnityEngine.Object.Destroy(_quad); _quad = null; }
            if (_weedMesh != null) { UnityEngine.Object.Destroy(_weedMesh); _weedMesh = null; }
        }
    }
}
