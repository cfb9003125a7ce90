/*
 * Draws floating lily pads on water tiles within 30 tiles of the camera, using one GPU-instanced
 * draw call. Every pad's position, scale, spin and colour come from a hash of its tile, so the
 * same tile always gets the same pad. Update rebuilds the instance arrays only on the first call
 * or after the camera has moved more than REBUILD_TILES. On every other frame it only rewrites
 * each pad's height from a sum of sines. The constructor builds the material and the pad mesh;
 * Dispose destroys them, and Update does nothing once they are gone.
 */
using UnityEngine;
using UnityEngine.Rendering;
using FenleZo.Core;
using FenleZo.World;

namespace FenleZo.Render
{
    /// <summary>
    /// 수면 위 수련 잎 레이어.
    /// 플레이어 주변 반경 30타일 원 안의 잔잔한 물(수심 ≤ 1.6) 타일에 타일 해시만으로 결정론적으로 잎을 심는다.
    /// 카메라가 4타일 이상 움직였을 때만 배치를 재계산하고, 매 프레임에는 파도 높이만 갱신해 GPU 인스턴싱으로 그린다.
    /// 셰이더: FenleZo/WaterPlant(MPB _PlantTint) 재사용.
    /// </summary>
    public sealed class WaterLilies
    {
        /// <summary>
        /// World seed passed to every WaterTileCache and WorldGen query; placement needs no random
        /// stream because all per-pad values come from TileHash.
        /// </summary>
        private readonly int _seed;

        private Material _mat;
        private Mesh _mesh;
        private MaterialPropertyBlock _mpb;
        private RenderParams _rp;
        /// <summary>
        /// _mats, _tints and _wave run in step: slot i holds one pad's transform, colour and wave
        /// input, and only slots below _count are valid.
        /// </summary>
        private readonly Matrix4x4[] _mats = new Matrix4x4[MAX_INST];
        private readonly Vector4[] _tints = new Vector4[MAX_INST];
        private readonly Vector4[] _wave = new Vector4[MAX_INST];
        private int _count;
        private bool _built;
        /// <summary>
        /// The first Update rebuilds no matter what these hold, because _built is still false.
        /// </summary>
        private float _lastCx = float.MaxValue;
        private float _lastCz = float.MaxValue;

        private const float DISK_R = 30f;
        private const int MAX_INST = 512;
        private const float REBUILD_TILES = 4f;   // 이만큼 이동(유클리드)할 때만 방출 재계산
        private const float STILL_MAX_DEPTH = 1.6f;  // 수심 ≤ 1.6m
        private const float PAD_R = 0.26f;
        private const float PAD_LIFT = 0.012f;     // 수면(0.355) 위로 살짝 띄움

        public int VisibleCount => _count;

        public WaterLilies(int worldSeed)
        {
            _seed = worldSeed;
            var sh = Shader.Find("FenleZo/WaterPlant");
            // Without the shader, _mat stays null and Update returns at once, so the layer draws
            // nothing.
            if (sh == null)
            {
                Debug.LogError("[WaterLilies] 셰이더를 찾을 수 없다: FenleZo/WaterPlant — BuildFixups.CUSTOM_SHADERS 등록 확인");
                return;
            }
            _mat = new Material(sh) { name = "RF_Lily", hideFlags = HideFlags.HideAndDontSave, enableInstancing = true };
            _mesh = BuildPadMesh();
            _mpb = new MaterialPropertyBlock();
            // Uploading a full MAX_INST-length white array gives the block's _PlantTint array its
            // full length before Rebuild rewrites it.
            for (int i = 0; i < MAX_INST; i++) _tints[i] = Vector4.one;
            _mpb.SetVectorArray(ID_PlantTint, _tints);
            _rp = new RenderParams(_mat)
            {
                layer = 0,
                receiveShadows = false, shadowCastingMode = ShadowCastingMode.Off,
                lightProbeUsage = LightProbeUsage.Off, reflectionProbeUsage = ReflectionProbeUsage.Off,
                matProps = _mpb,
            };
        }

        // 단일면 원판 삼각형 fan(7분할, 반지름 0.26)
        static Mesh BuildPadMesh()
        {
            const int seg = 7;
            var verts = new Vector3[seg * 3];
            var norms = new Vector3[seg * 3];
            var cols = new Color[seg * 3];
            var tris = new int[seg * 3];
            for (int i = 0; i < seg; i++)
            {
                float a = 2f * Mathf.PI * (i / (float)seg), b = 2f * Mathf.PI * ((i + 1) / (float)seg);
                var v1 = new Vector3(Mathf.Cos(a) * PAD_R, 0, Mathf.Sin(a) * PAD_R);
                var v2 = new Vector3(Mathf.Cos(b) * PAD_R, 0, Mathf.Sin(b) * PAD_R);
                int o = i * 3;
                // Putting v2 before v1 makes each triangle clockwise when seen from above, which
                // Unity treats as the front face, matching the up normals.
                verts[o] = Vector3.zero; verts[o + 1] = v2; verts[o + 2] = v1;
                norms[o] = norms[o + 1] = norms[o + 2] = Vector3.up;
                cols[o] = cols[o + 1] = cols[o + 2] = Color.white;
                tris[o] = o; tris[o + 1] = o + 1; tris[o + 2] = o + 2;
            }
            var m = new Mesh { name = "RF_LilyPad", hideFlags = HideFlags.HideAndDontSave, vertices = verts, normals = norms, colors = cols };
            m.SetTriangles(tris, 0);
            m.RecalculateBounds();
            return m;
        }

        /// <summary>
        /// Multiplies each coordinate by a large constant and XORs the two; unchecked lets the
        /// products wrap instead of throwing, and Rebuild reads the result by modulo and by byte
        /// fields.
        /// </summary>
        static uint TileHash(int tx, int ty) => unchecked((uint)(tx * 73856093 ^ ty * 19349663));

        void Rebuild(float camTx, float camTz)
        {
            _count = 0;
            // Rounds half up to a tile index, e.g. 10.5 gives 11 and -3.5 gives -3.
            int ctx = Mathf.FloorToInt(camTx + 0.5f), cty = Mathf.FloorToInt(camTz + 0.5f);
            int RAD = Mathf.CeilToInt(DISK_R);
            float RR = DISK_R * DISK_R;
            // Scanning stops as soon as MAX_INST pads are placed, so a crowded disk drops the
            // tiles that come last in row order.
            for (int dy = -RAD; dy <= RAD && _count < MAX_INST; dy++)
            {
                for (int dx = -RAD; dx <= RAD && _count < MAX_INST; dx++)
                {
                    // Keeps only tiles whose offset lies within DISK_R, e.g. (18, 24) is exactly
                    // 30 away and stays, (22, 21) is not.
                    if (dx * dx + dy * dy > RR) continue;
                    int tx = ctx + dx, ty = cty + dy;
                    if (!WaterTileCache.IsWater(_seed, tx, ty)) continue;
                    // Positive where the tile height lies below the surface level; only non-stream
                    // tiles are filtered by this depth.
                    float seDepth = WaterSurface.SURFACE_LAYERS - WaterTileCache.HeightAt(_seed, tx, ty);   // 수면 높이 2.84 기준 수심
                    uint h = TileHash(tx, ty);
                    if (WorldGen.IsStreamWater(_seed, tx, ty))
                    {
                        if (h % 6 != 0) continue;  // 하천 물은 수심과 무관하게 6타일 중 1타일만 식재
                    }
                    else if (!(seDepth <= STILL_MAX_DEPTH && (h % 9 == 0)))
                        continue;
                    // 타일 당 1송이(position 지터 ±0.35) — hash 비트에서 결정론 파생
                    float ox = ((((h) & 255) / 255f) - 0.5f) * 0.7f;
                    // Each byte of the hash maps to a jitter of -0.35..+0.35, e.g. byte 0 gives
                    // -0.35 and byte 255 gives +0.35.
                    float oz = ((((h >> 8) & 255) / 255f) - 0.5f) * 0.7f;
                    float scl = 0.7f + ((((h >> 16) & 255) / 255f) * 0.7f);   // 0.7..1.4
                    // Bits 4..11 overlap the bytes used for ox and oz, so rotation is not
                    // independent of the jitter.
                    float rot = ((((h >> 4) & 255) / 255f) * Mathf.PI * 2f);  // y 축 랜덤 회전
                    // Bits 24..26 all zero picks pink.
                    bool pink = ((h >> 24) & 7) == 0;   // 1/8 분홍
                    float px = tx + ox, pz = ty + oz;
                    _mats[_count] = Matrix4x4.TRS(new Vector3(px, WaterSurface.SURFACE_Y + PAD_LIFT, pz), Quaternion.AngleAxis(rot * Mathf.Rad2Deg, Vector3.up), new Vector3(scl, 1f, scl));
                    if (pink)
                        _tints[_count] = new Vector4(0.92f, 0.55f, 0.72f, 1f);
                    else
                    {
                        float shade = 0.42f + (((h >> 12) & 255) / 255f) * 0.18f;  // 짙은 녹색 0.42..0.60
                        _tints[_count] = new Vector4(0.18f, shade, 0.22f, 1f);
                    }
                    // Bob amplitude grows with depth and caps at 0.24 from about 1.43 deep, e.g.
                    // depth 1.0 gives 0.7 × 0.24 = 0.168; zero or negative depth gives a pad that
                    // never moves.
                    _wave[_count] = new Vector4(px, pz, Mathf.Clamp01(seDepth * 0.7f) * 0.24f, 0);
                    _count++;
                }
            }
            // Tints change only here, so they are uploaded once per rebuild rather than every
            // frame.
            _mpb.SetVectorArray(ID_PlantTint, _tints);
            _built = true;
        }

        static float Wave(float x, float z, float t)
        {
            // Three travelling sines whose peaks sum to at most 0.178, which Update scales by each
            // pad's amplitude.
            return Mathf.Sin(x * 0.5f + t) * 0.07f + Mathf.Sin(z * 0.42f - t * 0.85f) * 0.07f
                 + Mathf.Sin((x + z) * 0.85f + t * 1.5f) * 0.038f;
        }

        public void Update(float camTx, float camTz, float waterTime)
        {
            if (_mat == null || _mesh == null) return;
            float ddx = camTx - _lastCx, ddz = camTz - _lastCz;
            // Compares squared distances, so a move longer than 4 tiles (16 squared) triggers a
            // rebuild.
            if (!_built || ddx * ddx + ddz * ddz > REBUILD_TILES * REBUILD_TILES)
            {
                _lastCx = camTx; _lastCz = camTz;
                Rebuild(camTx, camTz);
            }
            if (_count == 0) return;
            for (int i = 0; i < _count; i++)
            {
                var w = _wave[i];
                // Only the translation Y (m13) changes per frame; position, spin and scale stay as
                // Rebuild set them.
                _mats[i].m13 = WaterSurface.SURFACE_Y + PAD_LIFT + Wave(w.x, w.y, waterTime) * w.z;
            }
            // 66 wide covers the 60-tile disk plus rounding, ±0.35 jitter and up to 0.364 pad
            // radius.
            _rp.worldBounds = new Bounds(new Vector3(camTx, WaterSurface.SURFACE_Y, camTz),
                new Vector3(66f, 3f, 66.0f));
            Graphics.RenderMeshInstanced(_rp, _mesh, 0, _mats, _count);
        }

        public void Dispose()
        {
            // After this, _mat is null and Update returns at once.
            if (_mesh != null) Object.Destroy(_mesh);
            if (_mat != null) Object.Destroy(_mat);
            _mesh = null; _mat = null;
        }

        static readonly int ID_PlantTint = Shader.PropertyToID("_PlantTint");
    }
}
