// Stand-in for UnityEngine.UIElements.TextElement and Label (text kept and measured roughly; nothing is drawn).
namespace UnityEngine.UIElements
{
    public class TextElement : VisualElement
    {
        public static readonly string ussClassName = "unity-text-element";

        private string m_Text = string.Empty;

        public TextElement() { AddToClassList(ussClassName); }

        public virtual string text
        {
            get { return m_Text; }
            set
            {
                value = value ?? string.Empty;
                if (m_Text == value) return;
                m_Text = value;
                MarkLayoutDirty();
                MarkDirtyRepaint();
            }
        }

        /// <summary>Rough size of the text as this element would lay it out.</summary>
        public Vector2 MeasureTextSize(string textToMeasure, float width, MeasureMode widthMode, float height, MeasureMode heightMode)
        {
            float maxW = widthMode == MeasureMode.Undefined ? float.NaN : width;
            var size = MeasureString(textToMeasure, maxW);
            if (widthMode == MeasureMode.Exactly) size.x = width;
            if (heightMode == MeasureMode.Exactly) size.y = height;
            else if (heightMode == MeasureMode.AtMost) size.y = System.Math.Min(size.y, height);
            return size;
        }

        internal override Vector2 MeasureOwnContent(float availableWidth) { return MeasureString(text, availableWidth); }

        private Vector2 MeasureString(string s, float availableWidth)
        {
            var ls = style.letterSpacing;
            float spacing = ls.keyword == StyleKeyword.Undefined && ls.value.unit == LengthUnit.Pixel ? ls.value.value : 0f;
            // Size comes only from the font size, the inline pixel letter spacing and the wrap
            // flag, not from the font's glyph metrics and the resolved letter spacing that Unity
            // uses.
            return LayoutEngine.MeasureText(s, resolvedStyle.fontSize, spacing, resolvedStyle.whiteSpace != WhiteSpace.NoWrap && resolvedStyle.whiteSpace != WhiteSpace.Pre, availableWidth);
        }
    }

    public class Label : TextElement
    {
        public new static readonly string ussClassName = "unity-label";

        public Label() : this(string.Empty) { }

        public Label(string text)
        {
            AddToClassList(ussClassName);
            this.text = text;
        }
    }
}
