/*
 * Draws one slime as a GameObject that shares a single procedurally built mesh and one material
 * with every other slime; each slime's color, phase, squash and wobble go through its own
 * MaterialPropertyBlock. Create attaches the static mesh and material as they stand, so
 * EnsureShared must return true before it is called. After that, Update moves, scales and recolors
 * the slime each frame, and Destroy removes its object.
 */
using UnityEngine;

namespace FenleZo.Render
{
    /// <summary>
    ///슬라임 렌더: 절차 생성 메시 하나 + 커스텀 색/포즈 머티리얼(인스턴스별 PropertyBlock).</summary>
    public sealed class SlimeBlob
    {
        public Transform Tr;
        public MeshRenderer R;

        const int SEG_U = 20, SEG_V = 12;                        // 쿼드 규모(20×12)
        public const string SHADER_NAME = "FenleZo/Slime";

        static Mesh _mesh;
        static Material _mat;
        static bool _warned;

        MaterialPropertyBlock _mpb;
        float _crawl;                                            //누적 기어가기 위상(rad)
        float _seed;

        const float CRAWL_STRIDE = 0.62f, SQUASH_AMP = 0.22f, IDLE_AMP = 0.05f, HOP_H = 0.045f;
        public const float ADULT_RATIO = 0.7f;

        public static bool EnsureShared()
        {
            if (_mesh != null && _mat != null) return true;
            Shader sh = Shader.Find(SHADER_NAME);
            // Only the first miss is logged. It returns false without building anything, so a
            // later call looks the shader up again.
            if (sh == null) { if (!_warned) { _warned = true; Debug.LogError("[SlimeBlob] 셰이더 없음: " + SHADER_NAME + " — BuildFixups.CUSTOM_SHADERS 등록 확인(빌드에서만 스트립되는 함정)"); } return false; }
            if (_mesh == null) _mesh = BuildBlob();
            if (_mat == null) { _mat = new Material(sh); _mat.enableInstancing = true; }
            return true;
        }

        public void Create(Transform parent, int id)
        {
            var go = new GameObject("slime");
            go.transform.SetParent(parent, false);
            Tr = go.transform;
            go.AddComponent<MeshFilter>().sharedMesh = _mesh;
            R = go.AddComponent<MeshRenderer>();
            R.sharedMaterial = _mat;
            R.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;           // 그림자 캐스팅 끔
            R.receiveShadows = false;
            _mpb = new MaterialPropertyBlock();
            // C# % keeps the sign of id, so non-negative ids land in 0..2π; e.g. id 5 gives 8.09 %
            // 6.28 ≈ 1.81.
            _seed = id * 1.6180339f % 6.2831855f;                                        // 개체별 위상 엇갈림(황금비 분산)
        }

        public void Destroy()
        {
            if (Tr != null) UnityEngine.Object.Destroy(Tr.gameObject);
            Tr = null; R = null; _mpb = null;
        }

        /// <summary>pos에 놓고 이동량 moved에 따라 제자리 숨쉬기↔기어가기. height는 몸집 배율(새끼 0.7)</summary>
        public void Update(Vector3 pos, Quaternion yaw, float height, float moved, Color body, float dt)
        {
            if (Tr == null) return;
            bool walking = moved > 0.0001f;
            // One full sine cycle per 0.62 units moved (moving 0.31 adds π), while idle advances
            // 1.6 rad per second.
            if (walking) _crawl += (moved / CRAWL_STRIDE) * Mathf.PI * 2f;
            else _crawl += dt * 1.6f;
            float amp = walking ? SQUASH_AMP : IDLE_AMP;
            float sq = Mathf.Sin(_crawl);
            // Walking squash runs 0.78..1 and idle runs 0.95..1. Hop is used only on the positive
            // half of the sine, up to 0.045.
            float squash = 1f - amp * Mathf.Abs(sq);
            float hop = walking ? Mathf.Max(0, sq) * HOP_H : 0f;
            // The z scale grows by half of what squash takes away, so squash 0.78 gives 1.11.
            float sy = 1f + (1f - squash) * 0.5f;

            Tr.SetPositionAndRotation(new Vector3(pos.x, pos.y + hop, pos.z), yaw);
            Tr.localScale = new Vector3(height, height, height * sy);

            // Reading the block first keeps other values already set on this renderer.
            R.GetPropertyBlock(_mpb);
            // The alpha channel carries the CRAWL_STRIDE constant.
            _mpb.SetColor(ID_BASE, new Color(body.r, body.g, body.b, CRAWL_STRIDE));
            // Rim is the body color moved 65% toward white, e.g. a channel at 0.2 becomes 0.72.
            _mpb.SetColor(ID_RIM, new Color(Mathf.Lerp(body.r, 1f, 0.65f), Mathf.Lerp(body.g, 1f, 0.65f), Mathf.Lerp(body.b, 1f, 0.65f), 1f));
            _mpb.SetFloat(ID_PHASE, _seed);
            _mpb.SetFloat(ID_SQUASH, squash);
            _mpb.SetFloat(ID_WOBBLE, walking ? 0.055f : 0.032f);
            R.SetPropertyBlock(_mpb);
        }

        /// <summary>
        /// 위아래가 닫힌 회전체(세로 SEG_V, 둘레 SEG_U), 높이 0.78 — 아래가 넓고 위로 가늘어진다.
        /// 법선은 중심 (0,0.39,0) 기준.
        /// 인덱스: i=v*21+u(21번째=u:20 솔기 중복), 삼각형 v*40+u*2
        /// </summary>
        static Mesh BuildBlob()
        {
            // 21 × 13 = 273 vertices, in rows from bottom (theta 0, y 0) to top (theta π, y 0.78).
            // Sine is zero at both ends, so each pole ring collapses to one point and closes the
            // shape.
            const int UV = (SEG_U + 1) * (SEG_V + 1);
            var v = new Vector3[UV]; var n = new Vector3[UV];
            int u0 = 0;
            for (int s = 0; s <= SEG_V; s++)
            {
                float tt = s / (float)SEG_V, theta = tt * Mathf.PI;
                float sin = Mathf.Sin(theta), cos = -Mathf.Cos(theta);
                // Radius is sin(theta) × taper × 0.5, so the widest ring sits below mid-height.
                float taper = Mathf.Lerp(1.25f, 0.92f, tt);                              // 위쪽으로 살짝 가늘어짐
                sin *= taper;
                float y = (cos * 0.5f + 0.5f) * 0.78f;                                   // 밑면 0, 높이 0.78
                for (int uu = 0; uu <= SEG_U; uu++)
                {
                    float ph = (uu / (float)SEG_U) * Mathf.PI * 2f;
                    var p = new Vector3(Mathf.Cos(ph) * sin * 0.5f, y, Mathf.Sin(ph) * sin * 0.5f);
                    // Normals point radially away from (0, 0.39, 0) rather than following the
                    // tapered surface.
                    v[u0] = p; n[u0] = (p - new Vector3(0, 0.39f, 0)).normalized;
                    u0++;
                }
            }
            var t = new int[SEG_U * SEG_V * 6];
            int ti = 0, S = SEG_U + 1;
            for (int s = 0; s < SEG_V; s++)
                for (int uu = 0; uu < SEG_U; uu++)
                {
                    int a = s * S + uu, b = a + 1, c = (s + 1) * S + uu, d = c + 1;
                    // a, c, b winding is clockwise seen from outside, which is Unity's front side;
                    // 20 × 12 quads × 6 gives 1440 indices.
                    t[ti++] = a; t[ti++] = c; t[ti++] = b; t[ti++] = b; t[ti++] = c; t[ti++] = d;
                }
            var m = new Mesh { name = "SlimeBlob", vertices = v, normals = n, triangles = t };
            m.RecalculateBounds();
            return m;
        }

        /// <summary>
        /// IDs are resolved once at type initialization and reused by every Update.
        /// </summary>
        static readonly int ID_BASE = Shader.PropertyToID("_BaseColor"), ID_RIM = Shader.PropertyToID("_RimColor");
        static readonly int ID_PHASE = Shader.PropertyToID("_Phase"), ID_SQUASH = Shader.PropertyToID("_Squash");
        static readonly int ID_WOBBLE = Shader.PropertyToID("_Wobble");
    }
}
