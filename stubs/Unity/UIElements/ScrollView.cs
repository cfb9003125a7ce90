// Stand-in for UnityEngine.UIElements.ScrollView and Scroller (a clipping viewport whose content shifts by scrollOffset; the wheel scrolls).
using System;

namespace UnityEngine.UIElements
{
    public enum ScrollViewMode { Vertical, Horizontal }

    public class Scroller : VisualElement
    {
        public Scroller() : this(0f, 100f, null, SliderDirection.Vertical) { }

        /// <summary>
        /// valueChanged is dropped here and never called, whereas Unity's Scroller calls it each
        /// time the scroller's value changes.
        /// </summary>
        public Scroller(float lowValue, float highValue, Action<float> valueChanged, SliderDirection direction = SliderDirection.Vertical)
        {
            slider = new Slider(lowValue, highValue, direction) { name = "unity-slider" };
            lowButton = new RepeatButton { name = "unity-low-button" };
            highButton = new RepeatButton { name = "unity-high-button" };
            Add(lowButton);
            Add(slider);
            Add(highButton);
        }

        public Slider slider { get; private set; }
        public RepeatButton lowButton { get; private set; }
        public RepeatButton highButton { get; private set; }
    }

    public class ScrollView : VisualElement
    {
        public static readonly string ussClassName = "unity-scroll-view";

        private readonly VisualElement m_Content;
        private Vector2 m_Offset;
        private ScrollerVisibility m_HVis;
        private ScrollerVisibility m_VVis;

        public ScrollView() : this(ScrollViewMode.Vertical) { }

        public ScrollView(ScrollViewMode scrollViewMode)
        {
            AddToClassList(ussClassName);
            mode = scrollViewMode;
            contentViewport = new VisualElement { name = "unity-content-viewport" };
            contentViewport.style.flexGrow = 1f;
            contentViewport.style.overflow = Overflow.Hidden;
            m_Content = new VisualElement { name = "unity-content-container" };
            m_Content.m_NoShrink = true;
            if (scrollViewMode == ScrollViewMode.Horizontal) m_Content.style.flexDirection = FlexDirection.Row;
            contentViewport.Add(m_Content);
            // These ranges stay 0 to 100 here because nothing resizes them, unlike Unity, which
            // sets each scroller's high value from the content and viewport sizes after layout.
            verticalScroller = new Scroller(0f, 100f, null, SliderDirection.Vertical) { name = "unity-vertical-scroller" };
            horizontalScroller = new Scroller(0f, 100f, null, SliderDirection.Horizontal) { name = "unity-horizontal-scroller" };
            hierarchy.Add(contentViewport);
            hierarchy.Add(verticalScroller);
            hierarchy.Add(horizontalScroller);
            verticalScrollerVisibility = ScrollerVisibility.Auto;
            horizontalScrollerVisibility = ScrollerVisibility.Auto;
            RegisterCallback<WheelEvent>(OnWheel);
        }

        public ScrollViewMode mode { get; private set; }
        public VisualElement contentViewport { get; private set; }
        public override VisualElement contentContainer { get { return m_Content; } }
        public Scroller verticalScroller { get; private set; }
        public Scroller horizontalScroller { get; private set; }
        private const float mouseWheelScrollSize = 18f;

        // Scrollers take no room here: they are shown only when always visible.
        public ScrollerVisibility verticalScrollerVisibility
        {
            get { return m_VVis; }
            set { m_VVis = value; verticalScroller.style.display = value == ScrollerVisibility.AlwaysVisible ? DisplayStyle.Flex : DisplayStyle.None; }
        }

        public ScrollerVisibility horizontalScrollerVisibility
        {
            get { return m_HVis; }
            set { m_HVis = value; horizontalScroller.style.display = value == ScrollerVisibility.AlwaysVisible ? DisplayStyle.Flex : DisplayStyle.None; }
        }

        public Vector2 scrollOffset
        {
            get { return m_Offset; }
            set
            {
                float maxX = Math.Max(0f, Size(m_Content.layout.width) - Size(contentViewport.layout.width));
                float maxY = Math.Max(0f, Size(m_Content.layout.height) - Size(contentViewport.layout.height));
                m_Offset = new Vector2(Mathf.Clamp(value.x, 0f, maxX), Mathf.Clamp(value.y, 0f, maxY));
                // Only the content shift and the layout change here; the scrollers' sliders keep
                // their values, unlike Unity, whose setter moves both scrollers to the new offset.
                m_Content.m_ScrollShift = m_Offset;
                MarkLayoutDirty();
            }
        }

        private static float Size(float v) { return float.IsNaN(v) ? 0f : v; }

        private void OnWheel(WheelEvent evt)
        {
            var before = m_Offset;
            if (mode == ScrollViewMode.Horizontal) scrollOffset = m_Offset + new Vector2(evt.delta.y * mouseWheelScrollSize, 0f);
            else scrollOffset = m_Offset + new Vector2(evt.delta.x * mouseWheelScrollSize, evt.delta.y * mouseWheelScrollSize);
            if (m_Offset != before) evt.StopPropagation();
        }
    }
}
