// Stand-in for UnityEngine.UIElements.PanelSettings and ThemeStyleSheet (the settings of one runtime panel; documents sharing them share the panel).
using System;

namespace UnityEngine.UIElements
{
    /// <summary>
    /// StyleSheet and ThemeStyleSheet are empty here, so a themeStyleSheet holds no style rules and
    /// applies none, unlike Unity, where a style sheet carries parsed USS rules.
    /// </summary>
    public class StyleSheet : ScriptableObject { }

    public class ThemeStyleSheet : StyleSheet { }

    public class PanelSettings : ScriptableObject
    {
        private BaseVisualElementPanel m_Panel;

        public ThemeStyleSheet themeStyleSheet { get; set; }
        public RenderTexture targetTexture { get; set; }
        public PanelScaleMode scaleMode { get; set; } = PanelScaleMode.ConstantPixelSize;
        public float scale { get; set; } = 1f;
        public Vector2Int referenceResolution { get; set; } = new Vector2Int(1200, 800);
        public PanelScreenMatchMode screenMatchMode { get; set; } = PanelScreenMatchMode.MatchWidthOrHeight;
        public float match { get; set; }
        public float sortingOrder { get; set; }
        public bool clearColor { get; set; }
        public Color colorClearValue { get; set; } = Color.clear;
        public bool clearDepthStencil { get; set; } = true;

        internal Func<Vector2, Vector2> screenToPanelSpace { get; private set; }

        public void SetScreenToPanelSpaceFunction(Func<Vector2, Vector2> screentoPanelSpaceFunction)
        {
            screenToPanelSpace = screentoPanelSpaceFunction;
        }

        internal BaseVisualElementPanel panel
        {
            get
            {
                if (m_Panel == null) m_Panel = new BaseVisualElementPanel(this);
                return m_Panel;
            }
        }

        internal bool HasPanel { get { return m_Panel != null; } }

        // Destroying the settings ends their panel: it is no longer ticked or listed.
        internal override void DestroyInternal()
        {
            base.DestroyInternal();
            m_Panel?.Dispose();
            m_Panel = null;
        }
    }
}
