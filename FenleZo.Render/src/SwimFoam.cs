/*
 * Draws a flat foam quad at the water surface under each player who is swimming and alive. Entries
 * are matched to players by list index, created on first use, and never removed before Dispose.
 * Extra entries beyond the current player count are hidden. The constructor builds one material
 * and one quad that every entry shares. If the shader is missing, both stay null and Update
 * returns at once. Each Update fades an entry's opacity, positions it, eases its heading and
 * speed, and pushes them through that entry's own property block, so the shared material is never
 * edited per player.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using FenleZo.Sim;
using FenleZo.World;

namespace FenleZo.Render
{
    /// <summary>
    /// 수면 기포 — 헤엄치는 캐릭터의 발밑에 깔리는 한 장.
    /// </summary>
    public sealed class SwimFoam
    {
        public const string SHADER_NAME = "FenleZo/SwimFoam";
        /// <summary>
        /// Width and depth of the quad in world units are CharHeight × 2.2. The mesh is a unit
        /// square, so this becomes the X/Z scale.
        /// </summary>
        const float SIZE_MUL  = 2.2f;   // × SwimFloat.CharHeight
        const float LIFT      = 0.05f;   // 수면보다 5cm 위 — 겹침 방지
        /// <summary>
        /// Opacity moves by dt × 5 per call. At dt = 0.016 that is 0.08 per frame, so a full fade
        /// in or out takes about 13 frames.
        /// </summary>
        const float FADE_RATE = 5f;      // 초당 불투명도 — 한쪽 ~0.2초
        /// <summary>
        /// A smoothed speed of 1.6 maps to strength 1. For example, a speed of 0.8 gives 0.5, and
        /// any speed above 1.6 clamps to 1.
        /// </summary>
        const float SPEED_REF = 1.6f;    // 세기 1 에 해당하는 속도
        /// <summary>
        /// Each call closes 18% of the gap to the new value. The rate is per call, not per second.
        /// </summary>
        const float SMOOTH    = 0.18f;   // 방향·세기 보간
        readonly Transform _parent;
        Mesh _quad;
        Material _mat;
        /// <summary>
        /// Global switch: when false, every entry fades out on its next Update.
        /// </summary>
        public static bool DebugEnabled = true;
        static readonly int ID_Dir     = Shader.PropertyToID("_Dir");
        static readonly int ID_Opacity = Shader.PropertyToID("_Opacity");

        /// <summary>이번 프레임 그린 개수.</summary>
        public int VisibleCount { get; private set; }

        /// <summary>
        /// Per-player draw state. Opacity, speed and heading persist between frames so they can be
        /// eased.
        /// </summary>
        sealed class Entry
        {
            public GameObject Go;
            public MeshRenderer R;
            public MaterialPropertyBlock B;
            public float A;                       // 현재 불투명도
            public float Spd = 0f;
            /// <summary>
            /// The heading starts along +Y of the tile plane, so a player who has not moved yet
            /// still has a valid unit direction.
            /// </summary>
            public Vector2 Dir = new Vector2(0f, 1f);
        }
        readonly List<Entry> _entries = new List<Entry>(4);

        public SwimFoam(Transform parent)
        {
            _parent = parent;
            var sh = Shader.Find(SHADER_NAME);
            if (sh == null)
            {
                Debug.LogError("[SwimFoam] 셰이더를 찾을 수 없다: " + SHADER_NAME
                    + " — BuildFixups.CUSTOM_SHADERS 에 등록됐는지 확인할 것");
                return;
            }
            _mat = new Material(sh)
            {
                name = "RF_SwimFoam",
                hideFlags = HideFlags.HideAndDontSave,
            };
            _quad = BuildQuad();
        }

        /// <summary>XZ 단위 사각형. UV 0..1, 노멀 +Y. Quad 프리미티브는 메시가 공유라 쓰지 않는다.</summary>
        static Mesh BuildQuad()
        {
            var m = new Mesh
            {
                name = "RF_SwimFoamQuad",
                hideFlags = HideFlags.HideAndDontSave,
            };
            // A unit square on the XZ plane centred on the origin, matching the XZ scale set in
            // Update.
            m.vertices = new[]
            {
                new Vector3(-0.5f, 0f, -0.5f),
                new Vector3(0.5f, 0f, -0.5f),
                new Vector3(-0.5f, 0f, 0.5f),
                new Vector3(0.5f, 0f, 0.5f),
            };
            m.uv = new[]
            {
                new Vector2(0f, 0f),
                new Vector2(1f, 0f),
                new Vector2(0f, 1f),
                new Vector2(1f, 1f),
            };
            // Clockwise when seen from above, so the front face points up (+Y).
            m.triangles = new[] { 0, 2, 1, 2, 3, 1 };
            m.normals = new[]
            {
                Vector3.up, Vector3.up, Vector3.up, Vector3.up,
            };
            // The bounds are given a small height so the flat quad does not get zero-thickness
            // bounds for culling.
            m.bounds = new Bounds(Vector3.zero, new Vector3(1f, 0.2f, 1f));
            return m;
        }

        /// <summary>
        /// gr.Alpha is the fraction between the previous and current simulation tick. It is used to
        /// interpolate the drawn position between Px/Py and X/Y.
        /// </summary>
        public void Update(GameRoot gr, float dt)
        {
            if (_mat == null) return;
            var players = gr.Sim.Players;
            float alpha = gr.Alpha;
            float size = SwimFloat.CharHeight * SIZE_MUL;

            // ── 캐릭터별 활성/페이드 + 보간·방향·속도 ──
            int visible = 0;
            for (int i = 0; i < players.Count; i++)
            {
                var p = players[i];
                var e = EntryAt(i);

                bool want = DebugEnabled && !p.Dead && p.Swimming;
                // Fading continues even after a player stops swimming or dies. The quad is only
                // hidden once opacity actually reaches zero.
                e.A = Mathf.MoveTowards(e.A, want ? 1f : 0f, dt * FADE_RATE);
                if (e.A <= 0.001f)
                {
                    Show(e, false);
                    continue;
                }

                // 렌더 보간 위치
                float rx = Mathf.Lerp(p.Px, p.X, alpha);
                float ry = Mathf.Lerp(p.Py, p.Y, alpha);
                var wp = RenderConst.TileToWorld(rx, ry, 0f);
                // The height comes from the water surface constant, not the player's own height,
                // so the foam sits flat on the water.
                wp.y = Constants.WATER_SURFACE + LIFT;

                // 방향·세기 — 이전 값에서 보간.
                float vx = p.X - p.Px;
                float vy = p.Y - p.Py;
                // Displacement per tick times TICK_HZ gives a speed per second. That result is
                // compared against SPEED_REF.
                float mag = Mathf.Sqrt(vx * vx + vy * vy) * FixedLoop.TICK_HZ;
                e.Spd += (mag - e.Spd) * SMOOTH;
                // The heading is only updated when the player has moved. A standing player keeps
                // their last direction instead of normalizing a near-zero vector.
                if (vx * vx + vy * vy > 1e-8f)
                {
                    var tgt = new Vector2(vx, vy).normalized;
                    e.Dir = Vector2.Lerp(e.Dir, tgt, SMOOTH).normalized;
                }

                e.Go.transform.position = wp;
                e.Go.transform.localScale = new Vector3(size, 1f, size);
                // One vector carries everything: xy holds the unit heading and z holds strength
                // clamped to 0..1.
                e.B.SetVector(ID_Dir, new Vector4(e.Dir.x, e.Dir.y, Mathf.Clamp01(e.Spd / SPEED_REF), 0f));
                e.B.SetFloat(ID_Opacity, e.A);
                e.R.SetPropertyBlock(e.B);
                Show(e, true);
                visible++;
            }

            // 슬롯 재사용 대비 — 줄어든 만큼 남은 항목은 사라지는 중이어도 끈다
            for (int i = players.Count; i < _entries.Count; i++)
            {
                _entries[i].A = 0f;
                Show(_entries[i], false);
            }
            VisibleCount = visible;
        }

        static void Show(Entry e, bool on)
        {
            // Go is checked so entries whose GameObject was destroyed are skipped. Enabled is only
            // written when it actually changes.
            if (e.Go != null && e.R.enabled != on) e.R.enabled = on;
        }

        Entry EntryAt(int i)
        {
            while (_entries.Count <= i) _entries.Add(NewEntry(_entries.Count));
            return _entries[i];
        }

        Entry NewEntry(int idx)
        {
            var go = new GameObject("~SwimFoam" + idx)
            {
                hideFlags = HideFlags.HideAndDontSave,
            };
            if (_parent != null) go.transform.SetParent(_parent, false);
            var mf = go.AddComponent<MeshFilter>();
            mf.sharedMesh = _quad;
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = _mat; // 공용 — 방향·세기·불투명도는 블록으로 캐릭터마다 다르다
            mr.shadowCastingMode = ShadowCastingMode.Off;
            mr.receiveShadows = false;
            mr.lightProbeUsage = LightProbeUsage.Off;
            mr.reflectionProbeUsage = ReflectionProbeUsage.Off;
            // A new entry starts hidden and at zero opacity. Update enables it once it has faded
            // in.
            mr.enabled = false;
            return new Entry { Go = go, R = mr, B = new MaterialPropertyBlock() };
        }

        public void Dispose()
        {
            for (int i = 0; i < _entries.Count; i++)
                if (_entries[i].Go != null) UnityEngine.Object.Destroy(_entries[i].Go);
            _entries.Clear();
            if (_mat != null) { UnityEngine.Object.Destroy(_mat); _mat = null; }
            if (_quad != null) { UnityEngine.Object.Destroy(_quad); _quad = null; }
        }
    }
}
