using System;
using UnityEngine;

namespace FenleZo.UI
{
    /// <summary>战斗临场 UI 层的世界标记入口。
    /// Panel 未绑定时静默 no-op（Set/Clear 空跳）。</summary>
    public static class WorldMarkers
    {
        internal static WorldMarkerPanel Panel;

        /// <summary>世界→屏幕投影（3D 相机/Canvas 相机），由场景装配绑定。</summary>
        public static Func<float, float, float, Vector3> Project;

        /// <summary>
        /// With no bound Panel this does nothing, so markers set before binding are not kept.
        /// </summary>
        public static void Set(string id, in WorldMarkerData d) => Panel?.Set(id, in d);

        public static void Clear(string id) => Panel?.Clear(id);
    }
}
