using UnityEngine;

namespace FenleZo.Render
{
    /// <summary>RenderingLayer — 캐릭(캐릭터 레이어 비트) vs 지면 데칼(디폴트 비트) 분리.
    /// 캐릭 렌더러에 캐릭터 비트만 주면 DECAL_RECEIVERS 마스크를 쓰는 데칼이 캐릭에 붙지 않는다.
    /// </summary>
    public static class DecalLayers
    {
        public const uint DEFAULT_BIT = 1u;      // 지면/구조물 — URP 디폴트 레이어.
        public const uint CHARACTER_BIT = 2u;    // 캐릭.
        /// <summary>
        /// Decal receiver mask: every bit except the character bit.
        /// </summary>
        public const uint DECAL_RECEIVERS = ~CHARACTER_BIT; // 데칼 수신 마스크(캐릭 비트 제외).

        /// <summary>캐릭 렌더러에 캐릭 레이어 비트만 지정한다.</summary>
        public static void MarkCharacter(Renderer r)
        {
            // This replaces the whole mask, which also drops the default bit, so ground decals no
            // longer project onto the character.
            if (r != null) r.renderingLayerMask = CHARACTER_BIT;
        }

        public static void MarkCharacter(Renderer[] rends)
        {
            if (rends == null) return;
            for (int i = 0; i < rends.Length; i++) MarkCharacter(rends[i]);
        }
    }
}
