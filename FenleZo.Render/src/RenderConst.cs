using System.Runtime.CompilerServices;
using UnityEngine;

namespace FenleZo.Render
{
    /// <summary>
    /// 좌표계 — 절대로 어기지 않는다.
    ///   월드 XZ 평면: x_unity = tile_x × 1, z_unity = tile_y × 1
    ///   높이: y_unity = h × 0.125
    /// </summary>
    public static class RenderConst
    {
        public const float TILE_UNIT = 1f;
        public const float HEIGHT_UNIT = 0.125f;
        /// <summary>
        /// One height step is 0.125 world units, so h=8 maps to y=1.
        /// </summary>
        public const int MAX_HEIGHT = 42;

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static Vector3 TileToWorld(float tx, float ty, float h = 0f)
            => new(tx * TILE_UNIT, h * HEIGHT_UNIT, ty * TILE_UNIT);

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static Vector2 WorldToTile(in Vector3 w)
            => new(w.x / TILE_UNIT, w.z / TILE_UNIT);

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static float HeightToY(float h) => h * HEIGHT_UNIT;

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static Quaternion FacingToRot(float facingRad)
            => Quaternion.Euler(0f, 90f - facingRad * Mathf.Rad2Deg, 0f);

        /// <summary>FacingToRot의 역 — Y축 회전(도) → facing(라디안).</summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static float RotToFacing(float yawDeg) => (90f - yawDeg) * Mathf.Deg2Rad;

        /// <summary>
        /// 월드 XZ 평면상의 방향벡터 dx·dy(타일 단위) → Unity 월드 벡터.
        /// TileToWorld가 x=tx,z=ty로 정한 그대로다 — Y(높이)는 항상 0이다.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static Vector3 DirToWorld(float dx, float dy)
            => new(dx, 0f, dy);
    }
}
