using FenleZo.World;
using UnityEngine;

namespace FenleZo.Render
{
    /// <summary>
    /// ★ 캐릭 지형 순응 — 동물/NPC 의 표면 법선 산출 단일 진입점.
    /// render 높이(WorldGen.RenderHeightAt)의 중앙차분으로 법선을 구한다.
    /// </summary>
    public static class CharTerrain
    {
        /// <summary>동물 법선 샘플 반경.</summary>
        public const float ANIMAL_SAMP_R = 0.55f;

        public static Vector3 Normal(int seed, float tx, float ty, float sampR)
        {
            // The sample radius never goes below 0.35 tiles, even when a smaller sampR is passed.
            float r = Mathf.Max(0.35f, sampR);
            float hR = (float)WorldGen.RenderHeightAt(seed, tx + r, ty);
            float hL = (float)WorldGen.RenderHeightAt(seed, tx - r, ty);
            float hF = (float)WorldGen.RenderHeightAt(seed, tx, ty + r);
            float hB = (float)WorldGen.RenderHeightAt(seed, tx, ty - r);
            // Converts a height difference over a 2r span into a slope; with r = 0.55 this gives
            // 0.125 / 1.1 ≈ 0.114 per height unit.
            float invStep = RenderConst.HEIGHT_UNIT / (2f * r * RenderConst.TILE_UNIT); // HeightStep(0.125)×TILEWH(1)
            // Each slope is clamped to ±0.9, so the normal tilts at most about 42° per axis on
            // steep terrain.
            float nx = Mathf.Clamp((hR - hL) * invStep, -0.9f, 0.9f);
            float nz = Mathf.Clamp((hF - hB) * invStep, -0.9f, 0.9f);
            float len = Mathf.Sqrt(nx * nx + 1f + nz * nz);
            // len is at least 1 because of the constant 1 term, so the up fallback cannot trigger
            // in practice.
            return len < 1e-6f ? Vector3.up : new Vector3(-nx / len, 1f / len, -nz / len);
        }
    }
}
