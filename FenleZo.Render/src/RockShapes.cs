using FenleZo.Audio;
using FenleZo.Build;
using UnityEngine;

namespace FenleZo.Render
{
    /// <summary>
    /// 팩의 마이닝 바위 메시 — 광맥/광상/보석/결정 돌은 티어별로 STONE/ORE 메시 한 쌍을 둔다.
    /// 정규화(절차 폴백): 메시 높이 1, 밑면 중심=원점.
    /// 스케일 = 절차적 바위(PropMeshes.BuildRock — 같은 시드)와 같은 식이다.
    /// 팩/에셋이 없으면 절차 메시(BuildRock)로 돌아간다.
    /// </summary>
    public static class RockShapes
    {
        // 땅에 묻는 비율
        public const float BURY = 0.3312f;
        public const float ORE_BURY = 0.43f;

        /// <summary>팩 돌 키 — 스폰 시드의 변형 번호가 가리키는 자리.</summary>
        static readonly string[] ROCK_KEYS = {
            "base_rock_l", "rock_l_vein_empty", "rock_l_deposit_empty", "stone_piece_huge",
            "base_rock_s", "rock_s_vein_empty", "rock_s_deposit_empty", "stone_piece_large",
        };

        /// <summary>광맥/광상/보석/결정 광석 돌 11개 — 광석 티어 순서.</summary>
        static readonly string[] ORE_TIER_KEYS = {
            "ore_rock_vein", "rock_s_vein", "rock_l_vein", "ore_rock_deposit", "rock_s_deposit", "rock_l_deposit",
            "rock_s_gem", "rock_l_gem", "rock_s_crystal", "rock_l_crystal", "rock_l_crystal",
        };

        static bool _built;
        static Mesh[] _rockMesh;      // 바위 메시(캐시) — 시드의 변형 번호로 고른다
        static float[] _rockFullH;    // 바위 원본 높이(스폰 스케일 기준)
        static Mesh[] _oreStone;      // 티어별 광석 돌의 STONE 메시
        static Mesh[] _oreOre;        // 티어별 광석 돌의 ORE 메시
        static float _oreFullH = 1f;  // 광석 돌 원본 높이
        static bool _fromPack;        // 팩에서 전부 나왔는가(아니면 하나라도 절차 폴백)
        static public int RockVariantCount => PropMeshes.ROCK_VARIANTS.Length;
        static public bool FromPack { get { EnsureBuilt(); return _fromPack; } }

        static public void EnsureBuilt()
        {
            // The flag is set before any work, so a second call, or a throw partway through, never
            // rebuilds; arrays left null then stay null.
            if (_built) return; _built = true;
            var cat = ArtCatalog.Instance;
            int vc = PropMeshes.ROCK_VARIANTS.Length;
            _rockMesh = new Mesh[vc]; _rockFullH = new float[vc];
            int got = 0;
            for (int i = 0; i < vc; i++)
            {
                var v = PropMeshes.ROCK_VARIANTS[i];
                float naturalH;
                var proc = PropMeshes.BuildRock(v[0], v[1], v[2], v[3], "RF_RockProc" + i, out naturalH);
                // Full height is the natural height divided by 0.76, e.g. 0.38 gives 0.5;
                // RockScale multiplies this, so pack and procedural rocks share one size rule.
                _rockFullH[i] = naturalH / 0.76f; // 원본 높이
                // The modulo reuses pack keys if there are more variants than keys, so the index
                // never runs past the array.
                var key = ROCK_KEYS[i % ROCK_KEYS.Length];
                if (cat != null && cat.TryGetRock(key, out var e) && e.Stone != null)
                {
                    _rockMesh[i] = e.Stone;
                    got++;
                    // The procedural mesh is built even when a pack mesh is found, because only it
                    // supplies naturalH for the scale.
                    Discard(proc); // 팩 메시를 쓰므로 절차 메시는 버린다
                }
                else
                {
                    NormalizeUnitHeight(proc);
                    proc.hideFlags = HideFlags.HideAndDontSave;
                    _rockMesh[i] = proc;
                }
            }
            // Only true when every variant came from the pack; a single fallback turns it false
            // and triggers the warning below.
            _fromPack = got == vc;

            // Eleven slots match ORE_TIER_KEYS; tiers that fall back share the one procedural mesh
            // and leave the ORE mesh null.
            _oreStone = new Mesh[11]; _oreOre = new Mesh[11];
            var oreProc = PropMeshes.BuildRock(2230, 0.78f, 0.62f, 0.78f, "RF_OreProc", out float oreNatH);
            _oreFullH = oreNatH / 0.76f;
            bool anyProc = false;
            for (int t = 0; t < 11; t++)
            {
                if (cat != null && cat.TryGetRock(ORE_TIER_KEYS[t], out var e) && e.Stone != null)
                { _oreStone[t] = e.Stone; _oreOre[t] = e.Ore; }
                else { _oreStone[t] = oreProc; anyProc = true; }
            }
            // The shared fallback is normalized once, because normalizing it per tier would
            // rescale the same vertices again.
            if (anyProc) { NormalizeUnitHeight(oreProc); oreProc.hideFlags = HideFlags.HideAndDontSave; }
            else Discard(oreProc); // 모든 티어가 팩 메시를 쓰면 절차 메시는 버린다
            if (!_fromPack) Debug.LogWarning(
                $"[RockShapes] 마이닝 팩 바위 메시 {got}/{vc} 만 찾았다 — " +
                "ArtImport.ImportAll(또는 FenleZo/Art 메뉴의 광석·바위 베이크)을 실행했는지 확인");
        }

        /// <summary>플레이 중이면 Destroy, 아니면 DestroyImmediate.</summary>
        static void Discard(Object o)
        {
            if (Application.isPlaying) Object.Destroy(o); else Object.DestroyImmediate(o);
        }

        /// <summary>밑면 중심이 원점(0,0,0), 높이 1로 정규화.</summary>
        static void NormalizeUnitHeight(Mesh m)
        {
            var b = m.bounds;
            // The 1e-4 floor keeps a flat mesh from dividing by zero; e.g. a height of 2 gives a
            // scale of 0.5.
            float s = 1f / Mathf.Max(b.size.y, 1e-4f);
            // The offset moves the bottom centre to the origin before scaling, so the mesh sits on
            // the ground at y=0.
            var ofs = new Vector3(-b.center.x, -(b.min.y), -b.center.z);
            var vs = m.vertices;
            for (int i = 0; i < vs.Length; i++) vs[i] = (vs[i] + ofs) * s;
            m.vertices = vs; m.RecalculateBounds();
        }

        static public int VariantAt(float x, float y)
        {
            EnsureBuilt();
            // Salt 7 picks the variant; RockScale uses salt 9, so size does not follow the variant
            // choice.
            return (int)(PropPalette.TreeHashU(x, y, 7) % (uint)_rockMesh.Length);
        }

        /// <summary>배치별 스케일 — 자리 해시로 크기와 축별 비율을 정한다.</summary>
        static public Vector3 RockScale(float x, float y, int variant)
        {
            EnsureBuilt();
            uint u = PropPalette.TreeHashU(x, y, 9);
            // Each byte of the hash drives one axis; size runs from 0.4 to 0.88, e.g. a byte of
            // 255 gives 0.88.
            float size = 0.4f + (u & 0xffu) / 255f * 0.48f;
            float sx = 0.92f + ((u >> 8) & 0xffu) / 255f * 0.2f;
            float sy = 0.86f + ((u >> 16) & 0xffu) / 255f * 0.34f;
            float sz = 0.92f + ((u >> 24) & 0xffu) / 255f * 0.2f;
            // variant must lie in 0..RockVariantCount-1; it is not clamped here.
            float fullH = _rockFullH[variant] * size;
            return new Vector3(fullH * sx, fullH * sy, fullH * sz);
        }

        static public Mesh RockMesh(int variant)
        {
            EnsureBuilt();
            return _rockMesh[variant];
        }

        /// <summary>묻힌 부분을 뺀 바위 꼭대기 높이.</summary>
        static public float TopHeight(float x, float y)
        {
            EnsureBuilt();
            // Only the part above ground counts, e.g. a Y scale of 1 gives a top of about 0.67.
            return RockScale(x, y, VariantAt(x, y)).y * (1 - BURY);
        }

        /// <summary>티어의 STONE 메시(티어는 0~10으로 자른다).</summary>
        static public Mesh OreStoneMesh(int tier) { EnsureBuilt(); return _oreStone[Mathf.Clamp(tier, 0, 10)]; }
        /// <summary>티어의 ORE 메시(티어는 0~10으로 자른다).</summary>
        static public Mesh OreOreMesh(int tier) { EnsureBuilt(); return _oreOre[Mathf.Clamp(tier, 0, 10)]; }

        /// <summary>광석 돌 배치 스케일 — Y=_oreFullH × 해시 비율.</summary>
        static public Vector3 OreScale(float x, float y)
        {
            EnsureBuilt();
            uint u = PropPalette.TreeHashU(x, y, 11);
            float sxz = 0.92f + (u & 0xffu) / 255f * 0.22f;
            // Y is the full ore height times 0.92–1.14; X and Z are then taken as fractions of Y,
            // so the stone keeps its proportions.
            float sy = _oreFullH * sxz;
            float sx2 = 0.94f + ((u >> 8) & 0xffu) / 255f * 0.14f;
            float sz = 0.94f + ((u >> 16) & 0xffu) / 255f * 0.14f;
            return new Vector3(sy * sx2, sy, sy * sz);
        }
    }
}
