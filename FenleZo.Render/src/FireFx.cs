/*
 * Draws fire effects at positions that other code registers through Emit on every frame. A single
 * instance of the component exists, created after scene load or found in the scene. In LateUpdate
 * it turns each site into up to BLOBS animated blob instances, each blob on its own hashed phase.
 * All blobs are sent to the GPU in one instanced draw. A small pool of point lights is then placed
 * on the nearest strong sites. The site list is emptied at the end of each LateUpdate, so a fire
 * that stops emitting disappears the next frame. The material, blob mesh and instance batch are
 * created only when the first site arrives.
 */
using System.Collections.Generic;
using FenleZo.Render.Builder3D;
using FenleZo.World;
using UnityEngine;
using UnityEngine.Rendering;

namespace FenleZo.Render
{
    /// 불빛을 겁니다. 화로·초롱·횃불 같은 불 사이트를 매 프레임 받아
    /// 인스턴스 드로 한 번에 불덩이 묶음 + 공유 Point Light로 그립니다.
    [DefaultExecutionOrder(240)]
    [DisallowMultipleComponent]
    public sealed class FireFx : MonoBehaviour
    {
        /// <summary>
        /// One registered fire for the current frame. D2 is filled in by LateUpdate as the squared
        /// distance to the camera and is used only to choose which sites get lights.
        /// </summary>
        private struct Site
        {
            public Vector3 Pos;
            public float Radius;
            public float Height;
            public float Strength;
            public int Palette;
            public int Id;
            public float D2;
        }

        /// <summary>
        /// Piecewise-linear colour over a blob's life p, pairing each RAMP_T stop with the RAMP_C
        /// colour at the same index. The colour runs from pale yellow through orange and red to
        /// near black.
        /// </summary>
        private static readonly float[] RAMP_T = { 0f, .10f, .24f, .40f, .62f, 1f };
        private static readonly Vector3[] RAMP_C =
        {
            new Vector3(1.00f,.92f,.62f), new Vector3(1.00f,.72f,.16f), new Vector3(1.00f,.38f,.05f),
            new Vector3(.72f,.11f,.02f), new Vector3(.14f,.03f,.01f), new Vector3(.02f,.02f,.02f),
        };
        /// <summary>
        /// Per-site tint indexed by Site.Palette. Emit clamps the palette into this range, and
        /// LIGHT_COLOR is indexed the same way.
        /// </summary>
        private static readonly Vector3[] PALETTE =
        {
            new Vector3(1f,1f,1f),                 // 0 모닥불(본색)
            new Vector3(.42f,.70f,1f),              // 1 차가운 푸름
            new Vector3(.78f,.46f,1f),              // 2 보라
        };
        private static readonly System.Comparison<Site> SITE_COMPARE = (a, b) => a.D2.CompareTo(b.D2);
        private static readonly Color[] LIGHT_COLOR =
        {
            new Color(1f,.35f,.12f),
            new Color(.3f,.6f,1f),
            new Color(.7f,.35f,1f),
        };

        public static FireFx I { get; private set; }

        /// <summary>
        /// Base loop rate of a blob's life cycle. Each blob scales it by 0.72 to 1.34 from its own
        /// hash.
        /// </summary>
        public float Rate = 0.95f;
        /// <summary>
        /// Raises light intensity, range and the chance of shadows. At 0.5 the base intensity is 20
        /// and the base range is 13.5.
        /// </summary>
        public float Darkness = 0.5f;
        public const string FIRE_SHADER = "FenleZo/FireBlob";
        /// <summary>
        /// The instance batch capacity. Once it is full, the rest of the frame's blobs are dropped.
        /// </summary>
        public const int CAP = 1400;
        public const int BLOBS = 26;
        public const int MAX_LIGHTS = 6;
        public float LightScale = 0.20f;

        private readonly List<Site> _sites = new List<Site>(64);
        private readonly List<Light> _lights = new List<Light>(MAX_LIGHTS);
        private InstBatch<PropInstance> _inst;
        private Mesh _blob;
        private Material _mat;
        private RenderParams _rp;
        private bool _ready;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Bootstrap() => EnsureExists();

        /// <summary>
        /// Returns the cached instance, adopts one already in the scene, or creates a new object.
        /// In play mode that object is kept across scene loads.
        /// </summary>
        public static FireFx EnsureExists()
        {
            if (I != null) return I;
            var found = Object.FindFirstObjectByType<FireFx>();
            if (found != null) { I = found; return I; }
            var go = new GameObject("~FireFx");
            if (Application.isPlaying) Object.DontDestroyOnLoad(go);
            var fx = go.AddComponent<FireFx>();
            I = fx;
            return fx;
        }

        private void Awake()
        {
            if (I != null && I != this) { Destroy(gameObject); return; }
            I = this;
        }

        private void OnDestroy()
        {
            if (I == this) I = null;
            _inst?.Release();
            if (_mat != null) Destroy(_mat);
            if (_blob != null) Destroy(_blob);
        }

        /// 재료는 첫 사이트가 들어온 프레임에 만든다 — 그 전엔 GPU를 건드리지 않는다.
        private bool EnsureResources()
        {
            if (_ready) return true;
            var shader = Shader.Find(FIRE_SHADER);
            if (shader == null)
            {
                Debug.LogError("[FireFx] 셰이더 없음: " + FIRE_SHADER + " — BuildFixups.CUSTOM_SHADERS 등록 확인");
                enabled = false;
                return false;
            }
            _mat = new Material(shader) { name = "RF_FireBlob", hideFlags = HideFlags.HideAndDontSave };
            _blob = BuildBlobMesh();
            _inst = new InstBatch<PropInstance>(CAP, 64, "_RF_PropBuf");
            _rp = new RenderParams(_mat)
            {
                shadowCastingMode = ShadowCastingMode.Off,
                receiveShadows = false,
                layer = gameObject.layer,
            };
            _ready = true;
            return true;
        }

        /// 사이트는 매 프레임 다시 등록한다(LateUpdate가 비운다).
        /// id는 사이트 불덩이 위상의 시드다.
        public static void Emit(int id, Vector3 basePos, float radius, float height, float strength = 1f, int palette = 0)
        {
            FireFx fx = I;
            if (fx == null || !fx.isActiveAndEnabled) return;
            if (strength <= 0.01f) return;
            fx._sites.Add(new Site
            {
                Pos = basePos,
                Radius = Mathf.Max(0.05f, radius),
                Height = Mathf.Max(0.1f, height),
                Strength = Mathf.Clamp01(strength),
                Palette = Mathf.Clamp(palette, 0, PALETTE.Length - 1),
                Id = id,
            });
        }

        private void LateUpdate()
        {
            // With no sites, only the lights are switched off and no GPU resources are made or
            // touched.
            if (_sites.Count == 0) { DisableLights(0); return; }              // 낮의 정상 상태 — 재료·GPU 비용 없음
            if (!EnsureResources()) { _sites.Clear(); return; }               // 셰이더 유실 — 로그는 1회(이후 off)
            float t = Time.time;
            Camera cam = Camera.main;
            Vector3 cp = cam != null ? cam.transform.position : Vector3.zero;

            Vector2 wdir = Vector2.zero;
            float wk = 0f;
            if (WindSystem.I != null) { wdir = WindSystem.I.Dir; wk = WindSystem.I.Strength; }

            // Distances are computed before drawing, but sorting happens later in UpdateLights, so
            // blob draw order follows emit order.
            for (int di = 0; di < _sites.Count; di++)
            {
                Site d = _sites[di];
                d.D2 = (d.Pos - cp).sqrMagnitude;
                _sites[di] = d;
            }

            _inst.Begin();
            float minX = float.MaxValue, minY = float.MaxValue, minZ = float.MaxValue;
            float maxX = float.MinValue, maxY = float.MinValue, maxZ = float.MinValue;
            for (int si = 0; si < _sites.Count; si++)
            {
                Site s = _sites[si];
                // The blob count scales with strength but is at least 3. Strength 0.5 gives 13
                // blobs, and strength 0.05 rounds to 1 and is raised to 3.
                int n = Mathf.Clamp(Mathf.RoundToInt(BLOBS * s.Strength), 3, BLOBS);
                Vector3 hue = PALETTE[s.Palette];
                for (int j = 0; j < n; j++)
                {
                    // 불덩이마다 독립 위상 — 사이트 안 불덩이들이 동시에 나고 들지 않는다.
                    float h = Hash01(s.Id * 73856093 ^ (j + 1) * 19349663);
                    float h2 = Hash01(s.Id * 83492791 ^ (j + 1) * 39916801);
                    float h3 = Hash01(s.Id * 19349663 ^ (j + 1) * 73856093);
                    float rate = Rate * (0.72f + 0.62f * h2);
                    // p is the blob's life fraction, repeating from 0 to 1 at its own rate and
                    // offset by h.
                    float p = Frac(t * rate + h);
                    // 부풀며 솟고 → 서서히 사그라든다(끝이 가장 약함 = 잔상 없이 탈각).
                    float fin = Smooth01(p / 0.12f);
                    // The blob swells over the first 12% of its life and fades from 42% to the
                    // end. At p 0.71, fout is 1 − Smooth01(0.5), which is 0.5.
                    float fout = 1f - Smooth01((p - 0.42f) / 0.58f);
                    float fade = fin * fout;
                    // Nearly invisible blobs are skipped, so they use no batch slot.
                    if (fade <= 0.004f) continue;
                    float lift = Mathf.Pow(p, 1.18f);
                    float y = s.Pos.y + s.Height * (0.04f + 0.96f * lift);
                    float ang = h * 6.2831855f + p * (1.3f + 1.6f * h3);
                    // Blobs start out at 42 to 100% of the radius from the centre and drift inward
                    // to half that by the end of life.
                    float drift = s.Radius * (0.42f + 0.58f * h3) * (1f - 0.5f * p);
                    float px = s.Pos.x + Mathf.Cos(ang) * drift;
                    float pz = s.Pos.z + Mathf.Sin(ang) * drift;
                    // The wind offset grows with p², so the base stays put while the top bends.
                    float sway = s.Height * wk * 0.85f * p * p;                 // 바람은 꼭대기에서 감긴다
                    px += wdir.x * sway;
                    pz += wdir.y * sway;

                    // The size is multiplied by fade, so blobs grow in and shrink out instead of
                    // popping. Young blobs are drawn taller than they are wide.
                    float r0 = s.Radius * (0.21f + 0.20f * h2) * fade;
                    float height = r0 * (1.05f + 0.65f * (1f - p));
                    Vector3 col = SampleRamp(p);
                    // Early in life the ramp colour is multiplied by the palette hue. Past p 0.65,
                    // chroma reaches 0 and every palette ends up the same ember and smoke colour.
                    float chroma = 1f - Smooth01((p - 0.3f) / 0.35f);           // 초반엔 팔레트 색
                    col = new Vector3(col.x * Mathf.Lerp(1f, hue.x, chroma), col.y * Mathf.Lerp(1f, hue.y, chroma), col.z * Mathf.Lerp(1f, hue.z, chroma));

                    // Emission falls from 1.15 to 0.02 between p 0.14 and 0.6. Weak sites keep at
                    // least 55% of it.
                    float em = Mathf.Lerp(1.15f, 0.02f, Smooth01((p - 0.14f) / 0.46f));
                    em *= 0.55f + 0.45f * s.Strength;
                    var inst = new PropInstance
                    {
                        Pos = new Vector3(px, y, pz),
                        Emissive = em,
                        Rot = QuatY(h * 6.2831855f + p * 1.2f),
                        Scale = new Vector3(r0, height, r0),
                        SwayPhase = h * 6.2831855f + j * 1.37f,
                        Color = col,
                        Pad = 0f,
                    };
                    // A full batch ends both loops. Setting si to the count exits the outer loop
                    // after the break.
                    if (!_inst.Add(inst)) { si = _sites.Count; break; }
                    // The bounds grow by each blob's largest extent plus 0.2, so the draw's world
                    // bounds cover every blob.
                    float ext = Mathf.Max(r0, height) + 0.2f;
                    if (px - ext < minX) minX = px - ext;
                    if (px + ext > maxX) maxX = px + ext;
                    if (y - ext < minY) minY = y - ext;
                    if (y + ext > maxY) maxY = y + ext;
                    if (pz - ext < minZ) minZ = pz - ext;
                    if (pz + ext > maxZ) maxZ = pz + ext;
                }
            }

            UpdateLights(t);

            if (_inst.Count > 0)
            {
                // One more unit is added to the size, which keeps the bounds non-zero even when
                // there is a single blob.
                _rp.worldBounds = new Bounds(
                    new Vector3((minX + maxX) * 0.5f, (minY + maxY) * 0.5f, (minZ + maxZ) * 0.5f),
                    new Vector3(maxX - minX, maxY - minY, maxZ - minZ) + Vector3.one);
                _inst.Upload();
                _rp.matProps = _inst.Props;
                Graphics.RenderMeshPrimitives(in _rp, _blob, 0, _inst.Count);
            }
            // The sites are cleared only after UpdateLights has used them, which is why Emit must
            // be repeated every frame.
            _sites.Clear();
        }

        private void UpdateLights(float t)
        {
            // Ascending D2, so the lights and the two shadowed lights go to the sites nearest the
            // camera.
            _sites.Sort(SITE_COMPARE);
            int on = 0;
            for (int i = 0; i < _sites.Count && on < MAX_LIGHTS; i++)
            {
                Site s = _sites[i];
                // Weak sites are skipped without using up a light slot, so a farther strong site
                // can take that slot.
                if (s.Strength < 0.15f) continue;                  // 약한 사이트는 불빛 없이 넘김
                // 불이 '산다'는 작은 흔들림.
                float ph = i * 1.3f;
                // Three sine waves keep the multiplier between 0.8 and 1.2. Each light gets its
                // own phase from its sorted index.
                float flicker = 1f
                    + 0.10f * Mathf.Sin(t * 8.0f + ph)
                    + 0.06f * Mathf.Sin(t * 17f + ph * 1.7f)
                    + 0.04f * Mathf.Sin(t * 3.3f + ph * 0.5f);
                float baseI = 7f + Darkness * 26f;
                float baseR = 9f + Darkness * 9f;
                Light L = GetLight(on);
                L.transform.position = s.Pos + new Vector3(0f, s.Height * 0.45f, 0f);
                L.color = LIGHT_COLOR[s.Palette];
                // With Darkness 0.5, strength 1, height ≥ 1 and no flicker, this gives 20 × 0.2 ×
                // 1.3 = 5.2. The range then comes out at 13.5 × 1.2 = 16.2.
                L.intensity = baseI * flicker * s.Strength * LightScale * (0.7f + 0.6f * Mathf.Clamp01(s.Height));
                L.range = baseR * (0.7f + 0.5f * Mathf.Clamp01(s.Height));
                // 그림자는 카메라에 가까운 두 개만.
                L.shadows = (Darkness > 0.32f && on < 2) ? LightShadows.Soft : LightShadows.None;
                L.shadowStrength = 0.85f;
                L.shadowBias = 0.05f;
                L.shadowNormalBias = 0.3f;
                L.enabled = true;
                on++;
            }
            DisableLights(on);
        }

        /// <summary>
        /// Lights are created on demand as disabled child point lights and are never destroyed.
        /// Unused ones are only disabled.
        /// </summary>
        private Light GetLight(int idx)
        {
            while (_lights.Count <= idx)
            {
                var go = new GameObject("RF_FireLight" + _lights.Count);
                go.transform.SetParent(transform, false);
                var L = go.AddComponent<Light>();
                L.type = LightType.Point;
                L.color = LIGHT_COLOR[0];
                L.shadows = LightShadows.None;
                L.shadowNearPlane = 0.2f;
                L.enabled = false;
                _lights.Add(L);
            }
            return _lights[idx];
        }

        private void DisableLights(int from)
        {
            for (int i = from; i < _lights.Count; i++)
                if (_lights[i] != null) _lights[i].enabled = false;
        }

        private static float Frac(float v) => v - Mathf.Floor(v);
        private static float Smooth01(float v) { v = Mathf.Clamp01(v); return v * v * (3f - 2f * v); }

        /// <summary>
        /// Mixes the bits and keeps the low 24, then divides by 2²⁴−1, so the result lies in 0..1
        /// inclusive.
        /// </summary>
        private static float Hash01(int h)
        {
            unchecked
            {
                uint x = (uint)h;
                x = (x ^ (x >> 16)) * 0x7feb352dU;
                x = (x ^ (x >> 15)) * 0x846ca68bU;
                x = x ^ (x >> 16);
                return (x & 0xffffff) / 16777215f;
            }
        }

        /// <summary>
        /// A yaw-only quaternion packed as (x, y, z, w) for the instance buffer.
        /// </summary>
        private static Vector4 QuatY(float yaw)
        {
            float half = yaw * 0.5f;
            return new Vector4(0f, Mathf.Sin(half), 0f, Mathf.Cos(half));
        }

        /// <summary>
        /// Finds the first stop at or above life and interpolates from the previous stop. A life of
        /// 0.17 lies halfway between 0.10 and 0.24, which gives (1, 0.55, 0.105).
        /// </summary>
        private static Vector3 SampleRamp(float life)
        {
            life = Mathf.Clamp01(life);
            for (int i = 1; i < RAMP_T.Length; i++)
            {
                if (life <= RAMP_T[i])
                {
                    float f = Mathf.InverseLerp(RAMP_T[i - 1], RAMP_T[i], life);
                    return Vector3.Lerp(RAMP_C[i - 1], RAMP_C[i], f);
                }
            }
            return RAMP_C[RAMP_C.Length - 1];
        }

        /// 불덩이 메시 — 정이십면체를 한 번 쪼갠 80면 구를
        /// 바닥은 넓고 위로 갈수록 좁아지는 방울 모양으로 편다.
        private static Mesh BuildBlobMesh()
        {
            const float phi = 1.6180340f;
            var verts = new List<Vector3>
            {
                new Vector3(-1, phi, 0), new Vector3(1, phi, 0), new Vector3(-1, -phi, 0), new Vector3(1, -phi, 0),
                new Vector3(0, -1, phi), new Vector3(0, 1, phi), new Vector3(0, -1, -phi), new Vector3(0, 1, -phi),
                new Vector3(phi, 0, -1), new Vector3(phi, 0, 1), new Vector3(-phi, 0, -1), new Vector3(-phi, 0, 1),
            };
            // Normalising places all twelve icosahedron vertices on the unit sphere, so the
            // midpoints pushed out below land on the same sphere.
            for (int i = 0; i < verts.Count; i++) verts[i] = verts[i].normalized;
            int[] faces =
            {
                0,11,5, 0,5,1, 0,1,7, 0,7,10, 0,10,11, 1,5,9, 5,11,4, 11,10,2, 10,7,6, 7,1,8,
                3,9,4, 3,4,2, 3,2,6, 3,6,8, 3,8,9, 4,9,5, 2,4,11, 6,2,10, 8,6,7, 9,8,1,
            };
            var tris = new List<int>(faces.Length * 4);
            var mid = new Dictionary<long, int>(faces.Length * 2);
            // Edge midpoints are cached under an order-independent key, so two faces sharing an
            // edge reuse one vertex. This gives 42 vertices and 80 triangles.
            int Mid(int a, int b)
            {
                long key = a < b ? ((long)a << 32) | (uint)b : ((long)b << 32) | (uint)a;
                if (mid.TryGetValue(key, out int v)) return v;
                v = verts.Count;
                verts.Add(((verts[a] + verts[b]) * 0.5f).normalized);
                mid[key] = v;
                return v;
            }
            for (int f = 0; f < faces.Length; f += 3)
            {
                int a = faces[f], b = faces[f + 1], c = faces[f + 2];
                int ab = Mid(a, b), bc = Mid(b, c), ca = Mid(c, a);
                // Each face is split into three corner triangles and one centre triangle, all kept
                // in the same winding order as the face.
                tris.Add(a); tris.Add(ab); tris.Add(ca);
                tris.Add(b); tris.Add(bc); tris.Add(ab);
                tris.Add(c); tris.Add(ca); tris.Add(bc);
                tris.Add(ab); tris.Add(bc); tris.Add(ca);
            }

            var m = new MeshBuf(verts.Count, tris.Count);
            for (int i = 0; i < verts.Count; i++)
            {
                Vector3 v = verts[i];
                // Only the upper half tapers. Every vertex at or below the equator gets the full
                // 0.5 width factor, and the top narrows to 0.175.
                float hy = Mathf.Clamp01(v.y);
                // 바닥 지름은 0.5, 꼭대기로 갈수록 오므라든다.
                float taper = Mathf.Pow(1f - hy, 0.55f);
                float width = 0.5f * (0.35f + 0.65f * taper);
                // 위쪽은 0.75로 솟고 아래쪽은 0.5로 눌린다.
                float y = v.y >= 0f ? v.y * 0.75f : v.y * 0.5f;
                // 꼭짓점마다 0.86~1.14 배율로 흔든다.
                float jitter = 0.86f + 0.28f * Mathf.Abs(Mathf.Sin(i * 12.9898f + 4.1414f));
                m.Vert(v.x * width * jitter, y, v.z * width * jitter);
            }
            for (int t = 0; t < tris.Count; t += 3) m.Tri(tris[t], tris[t + 1], tris[t + 2]);
            m.BakeColor(0xFFFFFF);
            Mesh mesh = m.ToMesh(null, true, true);
            mesh.name = "RF_FireBlob";
            mesh.hideFlags = HideFlags.HideAndDontSave;
            // After the upload the CPU copy is released and the mesh can no longer be read from
            // script.
            mesh.UploadMeshData(markNoLongerReadable: true);
            return mesh;
        }
    }

}
