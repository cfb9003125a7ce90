using UnityEngine;

namespace FenleZo.Render
{
    /// <summary>카메라 줌에 따른 타일 단위 컬 반경.
    /// ViewR = clamp(round(38/zoom + 6), NODE_VIEW_R, 64) × DistanceMul, 나머지 반경은 ViewR에서 파생된다.
    /// </summary>
    public static class ViewCulling
    {
        /// <summary>ViewR 하한(타일).</summary>
        public const float NODE_VIEW_R = 28f;
        public const float TREE_VIEW_MUL = 2.2f;
        /// <summary>
        /// Example: zoom 1 gives round(44)=44, and zoom 0.5 gives 82, which clamps to 64. Below a
        /// zoom of about 1.73 the 28-tile floor does not bind. DistanceMul is applied after the
        /// clamp, so the result can fall outside 28..64.
        /// </summary>
        public static float ViewR(float zoom = 1f) => Mathf.Min(64f, Mathf.Max(NODE_VIEW_R, Mathf.Round(38f / zoom + 6f))) * DistanceMul;
        public static float TreeCullR(float viewR) => viewR * TREE_VIEW_MUL;

        /// <summary>ViewR 전역 배율.</summary>
        public static float DistanceMul = 1f;

        /// <summary>
        /// The squared radii let callers compare squared distances without a sqrt. The cull radius
        /// adds a 4-tile margin so objects do not pop at the edge.
        /// </summary>
        public static float CullR2(float viewR) => (viewR + 4f) * (viewR + 4f);
        public static float ShadowR2(float viewR) => (viewR * 0.4f) * (viewR * 0.4f);
        public static float FreezeR2(float viewR) => (viewR * 0.38f) * (viewR * 0.38f);
        public static float AnimalFreezeR2(float viewR) => (viewR * 0.92f) * (viewR * 0.92f);

        public static Vector2 CullCenterTile(GameRoot gr)
        {
            Vector3 wp = gr.PlayerRenderPos;                 // 플레이어 렌더 위치를 타일 좌표로
            return RenderConst.WorldToTile(in wp);
        }
    }
}
