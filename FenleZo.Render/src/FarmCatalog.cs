using System;
using System.Collections.Generic;
using FenleZo.Data;
using UnityEngine;

namespace FenleZo.Render
{
    /// <summary>
    /// 밭 에셋(밭칸 타일 2 · 작물 10유형×4단계 · 유형 표식) 카탈로그.
    /// 전부 <see cref="ArtCatalog"/> 의 밭 메시를 빌려 쓴다.
    /// 밭칸 메시 크기로 공통 배율(<see cref="PackScale"/>)을 정해 밭칸이 타일을 1.04배로 덮도록 한다.
    /// </summary>
    public static class FarmCatalog
    {
        // ------------------------ 레이아웃 ------------------------
        const float TILE_COVER = 1.04f; // 밭칸 타일 한 변 덮기 배율
        /// <summary>
        /// Soil height as a fraction of the plot mesh height.
        /// </summary>
        const float SOIL_FRAC = 0.53f;  // 토양 본뜬 높이 비율

        public const int CROP_TYPES = 10;
        public const int CROP_STAGES = 4;

        static bool _probed, _ready;
        static float _packScale = 1f;       // 본 미터 1 = 월드 packScale 미터
        /// <summary>
        /// Index 0 is unused, so types go from 1 to 10 directly.
        /// </summary>
        static Mesh[,] _cropMesh;           // [type 1..10][stage 0..3] — s3 는 ripeIndex 단계로 대체
        static Mesh[] _markerMesh;          // [type]
        static Mesh[] _plotMesh;            // [variant 0..1]
        static int[] _ripeStage;            // 유형별 만개 단계 — 2 또는 3
        static float _soilY;

        /// <summary>밭칸 메시가 준비됐는가(ArtCatalog 도착).</summary>
        public static bool Ready
        {
            get { Probe(); return _ready; }
        }

        /// <summary>밭 에셋 본 미터 → 월드 미터 배율(밭칸 1변이 타일을 덮도록).</summary>
        public static float PackScale { get { Probe(); return _packScale; } }

        /// <summary>심기 전 밭칸 토양의 월드 높이(팩 원점 기준).</summary>
        public static float SoilY { get { Probe(); return _soilY; } }

        static void Probe()
        {
            // Runs only once; if ArtCatalog or plot1 is missing at the first call, Ready stays
            // false and is not retried.
            if (_probed) return;
            _probed = true;
            var cat = ArtCatalog.Instance;
            if (cat == null) return;
            if (!cat.TryGetFarm("plot1", out var plot1)) return;

            var plotW = Mathf.Max(plot1.Size.x, plot1.Size.z);
            if (plotW < 0.0001f)
            {
                Debug.LogWarning("[FarmCatalog] 밭 메시 폭이 0 — 배율 1 로 진행");
                plotW = 1f;
            }
            // For example, a plot 2 units wide gives a scale of 0.52, so the plot covers 1.04
            // world metres.
            _packScale = TILE_COVER / plotW;
            _soilY = plot1.Size.y * SOIL_FRAC * _packScale;

            _plotMesh = new[] { Raw(cat, "plot1"), Raw(cat, "plot2") };
            _cropMesh = new Mesh[CROP_TYPES + 1, CROP_STAGES];
            _markerMesh = new Mesh[CROP_TYPES + 1];
            _ripeStage = new int[CROP_TYPES + 1];
            for (var t = 1; t <= CROP_TYPES; t++)
            {
                // 유형별 만개 단계: crop{t}_2 메시가 있으면 2, 없으면 3. s3 자리에는 그 단계를 보여준다.
                _ripeStage[t] = SizeOf(cat, $"crop{t}_2").y > 0.0001f ? 2 : 3;
                for (var s = 0; s < CROP_STAGES; s++)
                {
                    // Slot 3 shows the ripe mesh, so a type without a crop{t}_2 mesh uses
                    // crop{t}_3 there.
                    var src = s == 3 ? _ripeStage[t] : s;
                    _cropMesh[t, s] = Raw(cat, $"crop{t}_{src}");
                }
                _markerMesh[t] = Raw(cat, $"marker{t}");
            }
            _ready = _plotMesh[0] != null;
        }

        static Mesh Raw(ArtCatalog cat, string key)
        {
            return cat.TryGetFarm(key, out var e) ? e.Mesh : null;
        }

        static Vector3 SizeOf(ArtCatalog cat, string key)
        {
            return cat.TryGetFarm(key, out var e) ? e.Size : Vector3.zero;
        }

        /// <summary>밭칸 메시(variant 0/1). 부모에서 <see cref="PackScale"/> 배율로 그린다.</summary>
        public static Mesh PlotMesh(int variant)
        {
            Probe();
            // The &1 keeps any variant, even a negative one, in 0..1.
            return _plotMesh == null ? null : _plotMesh[variant & 1];
        }

        /// <summary>작물 메시(유형 1~10 · 단계 0~3). s3 는 유형별 만개 단계로 쓴다.</summary>
        public static Mesh CropMesh(int type, int stage)
        {
            Probe();
            if (_cropMesh == null || type < 1 || type > CROP_TYPES) return null;
            // Stages outside 0..3 are clamped rather than rejected.
            return _cropMesh[type, Mathf.Clamp(stage, 0, 3)];
        }

        /// <summary>유형 표식 메시.</summary>
        public static Mesh MarkerMesh(int type)
        {
            Probe();
            return _markerMesh == null || type < 1 || type > CROP_TYPES ? null : _markerMesh[type];
        }

        /// <summary>
        /// Misses are cached as null too, so a missing key is looked up only once.
        /// </summary>
        static readonly Dictionary<string, Mesh> _named = new Dictionary<string, Mesh>(16);

        /// <summary>유형1 만개 단계 작물의 본뜬 높이. 알 수 없으면 1.</summary>
        public static float RipeCropHeight()
        {
            Probe();
            var cat = ArtCatalog.Instance;
            if (cat == null || _ripeStage == null) return 1f;
            var sz = SizeOf(cat, $"crop1_{_ripeStage[1]}");
            return sz.y > 0.0001f ? sz.y : 1f;
        }

        /// <summary>씨앗 id → 유형(1~10) 고정 매핑.</summary>
        static readonly (string, int)[] CROP_MAP = new[]
        {
            ("rice", 7), ("wheat", 10), ("corn", 8), ("carrot", 4), ("potato", 5), ("cabbage", 3)
        };

        /// <summary>야생 잡풀 유형.</summary>
        public static readonly int[] WILD_TYPES = { 2, 1 };

        /// <summary>씨앗 id → 유형. 매핑된 id는 고정 유형, 그 외 id는 id 문자열의 결정적 해시로 고른다.</summary>
        public static int CropType(string seedId)
        {
            // A null or empty id maps to the first entry's type, 7.
            if (string.IsNullOrEmpty(seedId)) return CROP_MAP[0].Item2;
            for (var i = 0; i < CROP_MAP.Length; i++)
                if (string.Equals(CROP_MAP[i].Item1, seedId, StringComparison.Ordinal)) return CROP_MAP[i].Item2;
            var h = 0;
            // Integer overflow wraps silently. Math.Abs of int.MinValue throws, although h
            // reaching exactly that value is unlikely.
            for (var i = 0; i < seedId.Length; i++) h = h * 31 + seedId[i];
            return Mathf.Abs(h) % CROP_TYPES + 1;
        }

        /// <summary>ArtCatalog 의 밭 메시를 키로 조회(캐시).</summary>
        public static Mesh Named(string key)
        {
            Probe();
            if (key == null) return null;
            if (_named.TryGetValue(key, out var cached)) return cached;
            var cat = ArtCatalog.Instance;
            var m = cat != null ? Raw(cat, key) : null;
            _named[key] = m;
            return m;
        }

        /// <summary>진행도(0~1) → 단계(0~3).</summary>
        public static int StageOf(float progress) => Mathf.Clamp(Mathf.FloorToInt(progress * CROP_STAGES), 0, CROP_STAGES - 1);

        /// <summary>씨앗 id가 데이터의 알려진 작물인가(잘못된 seed 검증).</summary>
        public static bool IsKnownSeed(string seedId) => !string.IsNullOrEmpty(seedId) && Crops.CROPS.ContainsKey(seedId);
    }
}
