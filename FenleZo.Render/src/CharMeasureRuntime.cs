/*
 * Measures a character instance's rendered height and scales it to a target height. Height takes
 * the union of the world-space bounds of its mesh and skinned-mesh renderers. ScaleFor turns that
 * height into a ratio, and FitHeight applies the ratio to localScale.
 */
using UnityEngine;

namespace FenleZo.Render
{
    /// <summary>런타임 캐릭 높이 측정(렌더러 바운즈 합집합) → 목표 높이에 맞춘 스케일.</summary>
    public static class CharMeasureRuntime
    {
        public const float SCALE_MIN = 0.05f;
        public const float SCALE_MAX = 20f;

        public static float Height(GameObject inst)
        {
            if (inst == null) return 0f;
            bool any = false;
            Bounds b = default;
            // The true argument includes renderers on inactive children. Renderers of any other
            // type, and bounds with near-zero size, are skipped, so they cannot stretch the union.
            foreach (var r in inst.GetComponentsInChildren<Renderer>(true))
            {
                if (!(r is SkinnedMeshRenderer) && !(r is MeshRenderer)) continue;
                Bounds rb = r.bounds;
                if (rb.size.sqrMagnitude <= 1e-10f) continue;
                if (!any) { b = rb; any = true; }
                else b.Encapsulate(rb);
            }
            // A result of 0 means no usable renderer was found, and ScaleFor treats that as a
            // failed measurement.
            return any ? b.size.y : 0f;
        }

        public static float ScaleFor(GameObject inst, float targetH, string key)
        {
            float h = Height(inst);
            if (h <= 0.001f)
            {
                Debug.LogWarning("[CharMeasureRuntime] 높이 측정 실패(≈0): " + key + " — 스케일 1 유지");
                return 1f;
            }
            // For example, targetH 1.8 and a measured height of 0.9 give 2. A measured height of
            // 0.05 would give 36, which is above SCALE_MAX, so 1 is returned instead.
            float s = targetH / h;
            if (s < SCALE_MIN || s > SCALE_MAX)
            {
                Debug.LogError(string.Format("[CharMeasureRuntime] ★스케일 폭주 방어: {0} 측정높이={1:F3} targetH={2:F2} → {3:F2}배. ", key, h, targetH, s)
                    + "메시 바운즈가 이상하다(바인드포즈 AABB 오류 의심) — 스케일 1 로 강제한다.");
                return 1f;
            }
            return s;
        }

        public static float FitHeight(GameObject inst, float targetH, string key)
        {
            if (inst == null) return 1f;
            float s = ScaleFor(inst, targetH, key);
            // The scale multiplies the existing localScale rather than replacing it. Because the
            // bounds are in world space, a second call measures the already-fitted height and gets
            // a ratio near 1.
            if (s != 1f) inst.transform.localScale *= s;
            return s;
        }
    }
}
