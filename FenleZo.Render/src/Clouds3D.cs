/*
 * Draws 58 low-poly clouds as GPU instances and moves them with the wind each frame. The
 * constructor builds three cloud meshes. It scatters the clouds by hash over a ring around the
 * origin and gives each cloud one mesh variant. Each Update moves the stored offsets along the
 * wind and wraps any cloud that leaves the ring. It then places the clouds around the camera
 * position it is given and issues one RenderMeshInstanced call per variant. Tint, SetOvercast and
 * SetSunGlow change material or layout state, and that state is read by later Update calls.
 */
#nullable enable
using FenleZo.Data;
using FenleZo.Sim;
using FenleZo.Audio;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Profiling;

namespace FenleZo.Render;


/// <summary>
/// 3D 저폴리 구름 — 변형 메시 3종을 RenderMeshInstanced로 그린다(변형당 1 드로우콜).
/// 카메라를 따라 고리 안에 놓이고 바람을 따라 흐른다. 프레임당 할당 없음.
/// </summary>
public sealed class Clouds3D
{
    static readonly int ID_COLOR = Shader.PropertyToID("_CloudColor");
    static readonly int ID_EMISSIVE = Shader.PropertyToID("_Emissive");
    static readonly int ID_EMISSIVE_I = Shader.PropertyToID("_EmissiveI");
    // 태양 쪽 빛 번짐
    static readonly int ID_GLOW_DIR = Shader.PropertyToID("_SunGlowDir");
    static readonly int ID_GLOW_COL = Shader.PropertyToID("_SunGlowCol");
    static readonly int ID_GLOW_I = Shader.PropertyToID("_SunGlowI");
    public const string CLOUD_SHADER = "FenleZo/Cloud";

    /// <summary>
    /// The 58 clouds are split 20, 20 and 18 across the three variants, which is exactly the size
    /// of each matrix array.
    /// </summary>
    const int CLOUD_COUNT = 58;
    /// <summary>
    /// Spawn radii fall between CLOUD_RING_R_IN and this value, measured from the camera. Update
    /// wraps a cloud only once it passes 720.
    /// </summary>
    const float CLOUD_RING_R = 680f;
    const float CLOUD_RING_R_IN = 300f;
    const float CLOUD_Y_MIN = 300f;
    const float CLOUD_Y_MAX = 470f;
    const float CLOUD_DRIFT = 2.9f;

    Material? _mat;
    readonly Mesh[] _meshes = new Mesh[3]; // 변형 3종
    /// <summary>
    /// Each variant has its own matrix array, refilled from index 0 on every Update and drawn up to
    /// the count in _counts.
    /// </summary>
    readonly Matrix4x4[][] _matrices = new Matrix4x4[3][]; // 변형별 인스턴스 행렬
    readonly int[] _counts = new int[3];
    readonly Cloud[] _cl = new Cloud[CLOUD_COUNT];
    /// <summary>
    /// This value is reused every frame; Update only changes its camera and worldBounds.
    /// </summary>
    RenderParams _rp;
    float _overcast; // 0 맑음 ~ 1 짙음
    bool _visible = true;

    public bool Valid => _mat != null;

    public Clouds3D()
    {
        var shader = Shader.Find(CLOUD_SHADER);
        if (shader == null)
        {
            Debug.LogError($"[Clouds3D] 셰이더를 찾을 수 없다: {CLOUD_SHADER} (BuildFixups.CUSTOM_SHADERS 등록 확인 — 빌드에서만 스트립되는 함정)");
            return;
        }
        // These hide flags keep the material out of the scene and out of UnloadUnusedAssets, so
        // Dispose has to destroy it.
        _mat = new Material(shader) { name = "FenleZoCloud", hideFlags = HideFlags.HideAndDontSave | HideFlags.DontUnloadUnusedAsset };
        _mat.enableInstancing = true;
        _mat.SetVector(ID_COLOR, new Vector4(1f, 1f, 1f, 1f));
        _mat.SetVector(ID_EMISSIVE, new Vector4(0.62f, 0.69f, 0.82f, 1.0f));
        _mat.SetFloat(ID_EMISSIVE_I, 0.18f);
        _rp = new RenderParams(_mat)
        {
            shadowCastingMode = ShadowCastingMode.Off,
            receiveShadows = false,
            layer = 0,
            worldBounds = new Bounds(Vector3.zero, new Vector3(4000, 4000, 4000)),
        };
        // CeilToInt(58/3) = 20, so variants get 20, 20 and min(20, 58-40) = 18 instances.
        int per = Mathf.CeilToInt(CLOUD_COUNT / 3f);
        int idx = 0;
        var scratchCloud = new System.Collections.Generic.List<Vector3>(2048);
        for (int a = 0; a < 3; a++)
        {
            _meshes[a] = BuildCloudMesh(a, scratchCloud);
            int nMat = Mathf.Min(per, CLOUD_COUNT - a * per);
            if (nMat < 1) nMat = 1;
            _matrices[a] = new Matrix4x4[nMat];
            for (int b = 0; b < nMat && idx < CLOUD_COUNT; b++, idx++)
            {
                // The hash of the cloud index and a salt is deterministic, so every run lays out
                // the same clouds.
                float ang = LowPolyGeo.Hsh(idx, 1f) * Mathf.PI * 2f;
                // The radius is spread between 300 and 680; for example, a hash of 0.5 gives 490.
                float r = CLOUD_RING_R_IN + LowPolyGeo.Hsh(idx, 2f) * (CLOUD_RING_R - CLOUD_RING_R_IN);
                _cl[idx] = new Cloud
                {
                    X = Mathf.Cos(ang) * r,
                    Y = CLOUD_Y_MIN + LowPolyGeo.Hsh(idx, 3f) * (CLOUD_Y_MAX - CLOUD_Y_MIN),
                    Z = Mathf.Sin(ang) * r,
                    S = 0.8f + LowPolyGeo.Hsh(idx, 4f) * 1.7f,
                    Rot = LowPolyGeo.Hsh(idx, 5f) * Mathf.PI * 2f,
                    Variant = a,
                };
            }
        }
    }

    /// <summary>한 구름 변형 — 납작한 icosphere 덩어리 4~6개를 가로로 늘어놓는다.</summary>
    static Mesh BuildCloudMesh(int variant, System.Collections.Generic.List<Vector3> scratch)
    {
        scratch.Clear();
        // Variants 0, 1 and 2 get 4, 5 and 6 puffs.
        int puffs = 4 + variant % 3;
        for (int p = 0; p < puffs; p++)
        {
            float r = 7f + LowPolyGeo.Hsh(p, variant) * 9f;
            // The puffs are centred on x = 0. With 4 puffs, puff 0 sits at -1.5 times a spacing of
            // 6 to 11 units.
            float x = (p - (puffs - 1) * 0.5f) * (6f + LowPolyGeo.Hsh(p, variant + 9) * 5f);
            float y = (LowPolyGeo.Hsh(p, variant + 3) - 0.5f) * 5f;
            float z = (LowPolyGeo.Hsh(p, variant + 5) - 0.5f) * 8f;
            // Y is scaled by 0.66, which flattens each puff. Detail 1 gives 80 triangles per puff.
            LowPolyGeo.AppendIcosphere(scratch, r, 1, new Vector3(1f, 0.66f, 1f), new Vector3(x, y, z));
        }
        return LowPolyGeo.BuildFlatMesh("CloudCluster" + variant, scratch);
    }

    public void Tint(Color col, Color emissive, float emissiveI)
    {
        if (_mat == null) return;
        _mat.SetVector(ID_COLOR, new Vector4(col.r, col.g, col.b, 1f));
        _mat.SetVector(ID_EMISSIVE, new Vector4(emissive.r, emissive.g, emissive.b, 1f));
        _mat.SetFloat(ID_EMISSIVE_I, emissiveI);
    }

    /// <summary>운무 정도(0 맑음~1 짙음) — 구름을 낮추고 키운다.</summary>
    public void SetOvercast(float v)
    {
        // The value is only stored here. Update turns it into a height drop and a scale increase.
        _overcast = Mathf.Clamp01(v);
    }

    /// <summary>태양 방향·색·세기(음수는 0).</summary>
    public void SetSunGlow(Vector3 dir, Color col, float intensity)
    {
        if (_mat == null) return;
        _mat.SetVector(ID_GLOW_DIR, new Vector4(dir.x, dir.y, dir.z, 0f));
        _mat.SetVector(ID_GLOW_COL, new Vector4(col.r, col.g, col.b, 1f));
        _mat.SetFloat(ID_GLOW_I, Mathf.Max(0f, intensity));
    }

    /// <summary>꺼져 있으면 위치만 갱신하고 그리지 않는다.</summary>
    public void SetVisible(bool v) { _visible = v; }

    /// <summary>바람을 따라 흘리고, 카메라 주위에 인스턴스로 그린다(only가 있으면 그 카메라만).</summary>
    public void Update(float dt, float camX, float camZ, Camera? only = null)
    {
        if (_mat == null) return;
        // Null draws to every camera; a given camera limits the draw to that camera.
        _rp.camera = only;
        var ws = WindSystem.I;
        // Without a WindSystem, the clouds drift along +X at a fixed strength of 0.95.
        Vector2 wind = ws != null ? ws.DirAt(385f) : new Vector2(1f, 0);
        float wms = ws != null ? ws.StrengthAt(385f) : 0.95f;
        // With the fallback strength, the drift is (1.1+0.95)*2.9 ≈ 5.9 units per second; at dt
        // 0.016 that is about 0.095 units per frame.
        float drift = (1.1f + wms) * CLOUD_DRIFT * dt;
        float dx = wind.x * drift, dz = wind.y * drift;
        // At full overcast the clouds sit 170 units lower, so the Y range goes from 300–470 to
        // 130–300, and they are drawn 1.55× larger.
        float dy = -_overcast * 170f; // 흐리면 낮아진다
        float puffScale = 1f + _overcast * 0.55f; // 흐리면 커진다
        // Counts are reset each frame so that the matrix arrays are rebuilt from scratch.
        _counts[0] = _counts[1] = _counts[2] = 0;

        for (int i = 0; i < _cl.Length; i++)
        {
            ref var cl = ref _cl[i];
            cl.X += dx;
            cl.Z += dz;
            // Distance is measured from the camera, because X and Z are offsets from the camera
            // and not world positions.
            float r = new Vector2(cl.X, cl.Z).magnitude;
            if (r > 720f)
            {
                // 고리 밖으로 나가면 반대편으로 다시 놓는다
                float a = Mathf.Atan2(cl.Z, cl.X) + Mathf.PI;
                float rr = CLOUD_RING_R_IN + LowPolyGeo.Hsh(i, 7f) * (CLOUD_RING_R - CLOUD_RING_R_IN);
                cl.X = Mathf.Cos(a) * rr;
                cl.Z = Mathf.Sin(a) * rr;
            }
            int v = cl.Variant;
            var mats = _matrices[v];
            int n = _counts[v];
            // This caps writes at the array length. With the constructor's split the cap is never
            // reached.
            if (n >= mats.Length) continue;
            var pos = new Vector3(camX + cl.X, cl.Y + dy, camZ + cl.Z);
            var rot = Quaternion.AngleAxis(cl.Rot * Mathf.Rad2Deg, Vector3.up);
            mats[n] = Matrix4x4.TRS(pos, rot, Vector3.one * (cl.S * puffScale));
            _counts[v] = n + 1;
        }

        // Positions keep drifting while hidden, so the clouds do not jump when shown again.
        if (!_visible) return;
        // The bounds are re-centred on the camera and cover the 720 wrap radius plus cloud size,
        // so the instances are not culled.
        _rp.worldBounds = new Bounds(new Vector3(camX, 235f, camZ), new Vector3(1700, 1410, 1700));
        for (int v = 0; v < 3; v++)
        {
            if (_counts[v] <= 0 || _meshes[v] == null) continue;
            Graphics.RenderMeshInstanced(_rp, _meshes[v], 0, _matrices[v], _counts[v]);
        }
    }

    public void Dispose()
    {
        // After Dispose, _mat is null, so Valid is false and Update, Tint and SetSunGlow do
        // nothing.
        for (int i = 0; i < 3; i++) if (_meshes[i] != null) Object.Destroy(_meshes[i]);
        if (_mat != null) Object.Destroy(_mat);
        _mat = null;
    }

    /// <summary>
    /// X and Z are offsets from the camera, S is the base scale, and Rot is a yaw in radians.
    /// </summary>
    private struct Cloud
    {
        public float X, Y, Z, S, Rot; public int Variant;
    }
}
