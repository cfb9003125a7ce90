using UnityEngine;
using UnityEngine.UIElements;

namespace FenleZo.UI
{
    /// <summary>기능 창 스크롤 공용 스타일: 다크톤 우측 스크롤바.
    /// 기본 밝은 그레이 트랙·화살표 버튼·가로 스크롤러가 창 톤과 따로 놀던 것을 덮는다.</summary>
    public static class ScrollStyle
    {
        public const float THUMB_W = 6f; // 손잡이(Slider) 폭/높이 — 스크롤바 너비 6px.

        /// <summary>세로 스크롤 뷰 — 수평 스크롤러 숨김, 세로만 표시(화면 스크롤 공용 생성자).</summary>
        public static ScrollView Vertical(float maxHeight = float.NaN)
        {
            var sv = new ScrollView(ScrollViewMode.Vertical);
            Apply(sv);
            // NaN means no height cap; any other value limits the view's height.
            if (!float.IsNaN(maxHeight)) sv.style.maxHeight = maxHeight;
            return sv;
        }

        /// <summary>이미 만들어진 스크롤 뷰에도 같은 다크톤 스크롤바를 입힌다.</summary>
        public static void Apply(ScrollView sv)
        {
            if (sv == null) return;
            // The horizontal scroller is hidden but still styled below, in case a caller turns it
            // back on.
            sv.horizontalScrollerVisibility = ScrollerVisibility.Hidden;
            sv.verticalScrollerVisibility = ScrollerVisibility.Auto;
            sv.style.backgroundColor = Color.clear;                      // 뷰포트 뒤 밝은 네모 안 보이게
            sv.contentContainer.style.backgroundColor = Color.clear;
            StyleScroller(sv.verticalScroller, true);
            StyleScroller(sv.horizontalScroller, false);
        }

        static void StyleScroller(Scroller sc, bool vertical)
        {
            if (sc == null) return;
            sc.style.backgroundColor = Color.clear;
            // The scroller's thickness is set on the cross axis only: width for vertical, height
            // for horizontal.
            if (vertical) sc.style.width = THUMB_W; else sc.style.height = THUMB_W;
            if (sc.lowButton != null) sc.lowButton.style.display = DisplayStyle.None;   // 화살표 버튼 제거
            if (sc.highButton != null) sc.highButton.style.display = DisplayStyle.None;

            var sl = sc.slider;
            if (sl == null) return;
            sl.style.backgroundColor = Color.clear;                      // 밝은 트랙 막대 제거
            sl.style.marginTop = 0; sl.style.marginBottom = 0;
            sl.style.marginLeft = 0; sl.style.marginRight = 0;
            if (vertical) sl.style.width = THUMB_W; else sl.style.height = THUMB_W;

            // These are looked up by Unity's internal element names; if one is missing, that step
            // is skipped.
            var tracker = sl.Q("unity-tracker");
            if (tracker != null)
            {
                tracker.style.backgroundColor = Color.clear;
                Theme.BorderWidth(tracker, 0f);
            }

            var dragger = sl.Q("unity-dragger");
            if (dragger != null)
            {
                dragger.style.backgroundColor = Theme.ScrollThumb;
                Theme.BorderWidth(dragger, 0f);
                Theme.Radius(dragger, 3f);
                // The dragger's side margin is zeroed so the 6px thumb lines up with the 6px
                // track.
                if (vertical) { dragger.style.width = THUMB_W; dragger.style.marginLeft = 0; }
                else { dragger.style.height = THUMB_W; dragger.style.marginTop = 0; }
            }
            var border = sl.Q("unity-dragger-border");
            // The dragger's border child is hidden so no lighter outline shows around the thumb.
            if (border != null) border.style.display = DisplayStyle.None;
        }
    }
}
