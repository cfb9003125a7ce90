// Stand-in for UnityEngine.UIElements.IResolvedStyle (the inline style with inheritance and defaults; sizes from the computed layout).
namespace UnityEngine.UIElements
{
    /// <summary>
    /// Unity's IResolvedStyle declares many more properties, such as color, opacity and the
    /// margins, but this stub has only these eight.
    /// </summary>
    public interface IResolvedStyle
    {
        float width { get; }
        float height { get; }
        DisplayStyle display { get; }
        Visibility visibility { get; }
        WhiteSpace whiteSpace { get; }
        float fontSize { get; }
        FlexDirection flexDirection { get; }
        Translate translate { get; }
    }

    internal sealed class ResolvedStyle : IResolvedStyle
    {
        // USS defaults of the runtime theme.
        internal const float DefaultFontSize = 12f;

        private readonly VisualElement m_Owner;

        internal ResolvedStyle(VisualElement owner) { m_Owner = owner; }

        private IStyle S { get { return m_Owner.style; } }

        public float width { get { return m_Owner.layout.width; } }
        public float height { get { return m_Owner.layout.height; } }

        public DisplayStyle display { get { var v = S.display; return v.keyword == StyleKeyword.Undefined ? v.value : DisplayStyle.Flex; } }
        public FlexDirection flexDirection { get { var v = S.flexDirection; return v.keyword == StyleKeyword.Undefined ? v.value : FlexDirection.Column; } }
        public Translate translate { get { var v = S.translate; return v.keyword == StyleKeyword.Undefined ? v.value : Translate.None(); } }

        // Inherited properties walk up the parents.
        public Visibility visibility
        {
            get
            {
                for (var e = m_Owner; e != null; e = e.hierarchy.parent)
                {
                    var v = e.style.visibility;
                    if (v.keyword == StyleKeyword.Undefined) return v.value;
                }
                return Visibility.Visible;
            }
        }

        public WhiteSpace whiteSpace
        {
            get
            {
                for (var e = m_Owner; e != null; e = e.hierarchy.parent)
                {
                    var v = e.style.whiteSpace;
                    if (v.keyword == StyleKeyword.Undefined) return v.value;
                }
                return WhiteSpace.Normal;
            }
        }

        public float fontSize
        {
            get
            {
                for (var e = m_Owner; e != null; e = e.hierarchy.parent)
                {
                    var v = e.style.fontSize;
                    if (v.keyword == StyleKeyword.Undefined && v.value.unit == LengthUnit.Pixel) return v.value.value;
                }
                return DefaultFontSize;
            }
        }
    }
}
