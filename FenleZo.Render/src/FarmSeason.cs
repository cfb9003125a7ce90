using FenleZo.Core;
using FenleZo.Sim;
using UnityEngine;

namespace FenleZo.Render
{
    // 들판이 절기를 아는 통로 — 판단은 여기 한 곳, 표현기는 읽기만 한다.
    // 권위는 Sim.Climate가 1분에 한 번 갱신하는 이 정적 상태다. 서버가
    // 정적별로 작물 잎 색을 나눠 두지 않는 것(FarmChunk.cs 상단)은 잎
    // 정점마다 부착 비용이 들기 때문이고, 이 틴트는 정점 색과 곱해지
    // 므로(곱셈이 항등원 1이면 무시된다) 서버를 건드리지 않고도 같은
    // 효과를 낸다. 앵커·소품은 본래 색을 유지한다 — 절기가 '들판에
    // 속한 표면'에만 닿도록.
    public static class FarmSeason
    {
        // 입력은 0~1로 클램프. SPREAD가 지기 시작한 수치(prop-spec §1.3.4):
        // phase가 Wither*1.3을 SPREAD 폭으로 쓸어내리며, 앞서 진 키트는
        // phase<Wither*1.3-SPREAD에서 0으로 접힌다.
        private const float SPREAD = 0.3f;
        /// <summary>
        /// Winter stubble keeps 28% of height and 72% of width at full wither.
        /// </summary>
        private const float STUBBLE_Y = 0.28f;
        private const float STUBBLE_XZ = 0.72f;
        // 야생초 고사 — 별도 커브(asset-spec 12.8 0.8s SmoothStep): 본류가
        // 거의 다 접힌 뒤, 마지막 SPREAD 구간을 스르륵 거둔다.
        private const float WILD_CULL = 0.3f;

        // 고랑 바닥 틴트의 양 끝 — 한파(푸른 기)와 혹서(누런 기).
        private static readonly Vector3 SOIL_COLD = new Vector3(1f, 1.04f, 1.12f);
        private static readonly Vector3 SOIL_WARM = new Vector3(0.93f, 0.92f, 0.88f);

        /// <summary>
        /// Defaults equal the Idle state, so reads before the first Update see summer with no tint.
        /// </summary>
        public static Season Now { get; private set; } = Season.Summer;
        public static float Wither { get; private set; }
        public static float Dry { get; private set; }
        public static float Warmth { get; private set; }   // -1(혹한) ~ +1(혹서)
        public static Color PlantTint { get; private set; } = Color.white;
        public static Color SoilTint { get; private set; } = Color.white;

        private static Color _dryMul;
        private static bool _dryReady;

        // placed.mat(크로마틱) + 풀 천연색 계열에서 "이미 마른" 수치에
        // 드는 대략의 상대값 — 정원 힐(계절 무관 고정 결과)과 같은
        // 원칙으로 둔다. 메마름은 초록색 붓기가 아니라 같은 천연색
        // 주황 계열의 진함(Color 주석 포맷)으로 표현한다.
        private static Color DryMul()
        {
            // Ratio of a dried leaf colour to a fresh forest leaf, per channel; multiplying a
            // fresh colour by it gives the dry one. A zero fresh channel would divide by zero.
            int baked = PropPalette.SpeciesColors(3).Leaf;     // 군락 테마 마른초
            int fresh = PropPalette.TreeColorsFor(BiomeType.Forest).Leaf;
            return new Color(
                ((baked >> 16) & 255) / (float)((fresh >> 16) & 255),
                ((baked >> 8) & 255) / (float)((fresh >> 8) & 255),
                (baked & 255) / (float)(fresh & 255),
                1f);
        }

        // 계절 전환의 단일 진실원 — 1분마다 Sim→GameRoot 이벤트로 호출
        // 된다(Sim.Climate가 계절 바뀔 때 이미 FarmBinder 등을 깨우는
        // 것과 같은 자리). 미리보기는 enabled=false(정적 계약, prop-spec
        // §5.8)로 고정 결과만 받는다.
        public static void Update(float dayFloat, bool enabled)
        {
            // Disabled mode resets all state each call, so previews always get fixed neutral
            // values.
            if (!enabled) { Idle(); return; }

            Now = Climate.SeasonAt(dayFloat);
            PropPalette.SeasonLeafState(Now, Climate.SeasonProgress(dayFloat),
                out float wither, out float dry);
            Wither = wither;
            Dry = dry;
            Warmth = Climate.SeasonWarmth(dayFloat);

            // The dry multiplier is computed once and reused; it depends only on palette
            // constants.
            if (!_dryReady) { _dryMul = DryMul(); _dryReady = true; }
            // 메마름은 명암이 아니라 '색' — 둘 다 무채색의 밝기 변화라서
            // 계절로 휘발하는 무구름(PhenoReflect)에 기대면 태양이 사라지는
            // 봄·겨울이 통째로 건조형 색이 된다. 주황 진함은 어느 하늘색
            // 밑에서도 읽히는 지속 상태(작물 yellow와 같은 곱셈 틴트)다.
            PlantTint = Color.Lerp(Color.white, _dryMul, Dry);

            // §5.4 온난기후 — 가는 기온 재 바닥을 누른다(크로마틱 틴트).
            // 통 곱이 아니라 한파/온화/혹서 3단어치의 차감만 건너형
            // 고랑 바닥을 데운다 → warmth ±4 구간 통 차이는 여기서 확정.
            float t = (Warmth + 1f) * 0.5f;
            // Warmth -1 gives t=0 (SOIL_COLD), 0 gives the midpoint, +1 gives SOIL_WARM; e.g. red
            // is 1.0, 0.965, 0.93.
            SoilTint = new Color(
                Mathf.Lerp(SOIL_COLD.x, SOIL_WARM.x, t),
                Mathf.Lerp(SOIL_COLD.y, SOIL_WARM.y, t),
                Mathf.Lerp(SOIL_COLD.z, SOIL_WARM.z, t), 1f);
        }

        // 바닥 틴트는 물론, 서식(잡초 단계 수·야생초 개체)의 계절 거동도
        // 전환의 계약을 적용할 때만 건드린다 — 미리보기·계약 테스트는
        // enabled=false로 이 상태를 기본값에 묶어 둔다(prop-spec §5.8).
        private static void Idle()
        {
            Wither = 0f; Dry = 0f; Warmth = 0f; Now = Season.Summer;
            PlantTint = Color.white; SoilTint = Color.white;
        }

        // ── Pass X: 잡초 스터블 / 야생초 고사 — 수확기의 한파 ──────────
        // 한 장의 결과: 본류(잡초·풀 더미)는 0.3 폭으로 접히고(KeepOf),
        // 야생초는 그 뒤 스르륵 사라지며(WildShape), 땅 위에 남는 마른
        // 그루터기가 계절이 가장 춥다고 말해준다. 수확기(Autumn 0~0.06,
        // Wither만 켜지고 Dry=0)의 한파가 온전히 읽히는 이유 — 전(前)
        // 구현(phase<Wither*1.3)은 0.06·1.3=0.078의 분수 신발만 벗겨서
        // 서식이 그대로 여름으로 그려졌다(prop-spec §5.5 (1), §5.9 동기
        // 해소). 겨울은 Wither 1.0 — 다년초도 죽은 몸뚱이(스터블 + 고사
        // )만 남는다.

        // phase가 살아남는 정도: 1=그대로, 0=다 접힘. 0~1로 클램프된 전형·
        // 개체 phase 입력(앞서 진 키트가 0으로 접히는 기존 순서 유지).
        public static float KeepOf(float phase)
        {
            if (Wither <= 0f) return 1f;
            // Example: Wither 0.5 sweeps to 0.65; phase 0.35 gives keep 0, phase 0.65 or above
            // gives 1, phase 0.5 gives 0.5.
            return 1f - Mathf.Clamp01((Wither * 1.3f - phase) / SPREAD);
        }

        // 잡초 전형 공통 형태 — 하나의 4×4 덩어리가 겨울엔 아래 75% 부피의
        // 그루터기로 내려앉는다(스케일만, 지퍼 없음).
        public static void WeedShape(float phase, out float sxz, out float sy)
        {
            float keep = KeepOf(phase);
            sy = Mathf.Lerp(STUBBLE_Y, 1f, keep);
            sxz = Mathf.Lerp(STUBBLE_XZ, 1f, keep);
        }

        // 야생초 개체의 의존: keep>0.3부터 SmoothStep(0→1)로 크기를 키우고,
        // 0.3 이하는 숨긴다(수확기=겨울엔 아무것도 서지 않는다). keep 쪽
        // 지퍼는 그대로 지배 조건에 보탠다(렌더러).
        public static bool WildShape(float phase, out float s)
        {
            // Below keep 0.3 a wild plant is hidden; keep 0.65 gives t=0.5 and scale 0.5.
            float keep = KeepOf(phase);
            if (keep <= WILD_CULL) { s = 0f; return false; }
            float t = (keep - WILD_CULL) / (1f - WILD_CULL);
            s = t * t * (3f - 2f * t);   // SmoothStep
            return true;
        }
    }
}
