using UnityEngine.UIElements;

namespace FenleZo.UI
{
    /// <summary>
    /// 조작 가능 패널 표면의 클릭 안내 규약.
    /// </summary>
    public static class UiHints
    {
        /// <summary>
        /// Mutable shared key label; changing it updates every hint and badge created afterwards
        /// but not ones already built.
        /// </summary>
        public static string FreeCursorKey = "Alt";
        /// <summary>수정자 키캡 + 설명 문장(위치 중립 — "상단" 금지).</summary>
        public static string ClickHintText(string action = null) =>
            string.IsNullOrEmpty(action) ? FreeCursorKey + " 를 누른 채 클릭"
                                         : FreeCursorKey + " 를 누른 채 클릭 · " + action;

        /// <summary>수정자 키캡 배지를 붙이고 툴팁에 안내 문장을 단다.</summary>
        public static VisualElement AttachClickBadge(VisualElement parent, string action = null)
        {
            // Returns null without adding anything when there is no parent.
            if (parent == null) return null;
            VisualElement badge = Widgets.KeyCap(FreeCursorKey);
            badge.style.marginLeft = 6f;
            // The badge shows only the key; the full instruction sentence lives in its tooltip.
            badge.tooltip = ClickHintText(action);
            parent.Add(badge);
            return badge;
        }
    }
}
