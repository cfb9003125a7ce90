// Stand-in for UnityEngine.UIElements.IStyle (an element's inline style; every value set is kept, nothing is drawn).

namespace UnityEngine.UIElements
{
    /// <summary>
    /// Declares only part of Unity's IStyle; members such as cursor and textOverflow have no
    /// counterpart here, so code that uses them will not compile against this stub.
    /// </summary>
    public interface IStyle
    {
        StyleEnum<Align> alignItems { get; set; }
        StyleEnum<Align> alignSelf { get; set; }
        StyleColor backgroundColor { get; set; }
        StyleBackground backgroundImage { get; set; }
        StyleColor borderBottomColor { get; set; }
        StyleColor borderLeftColor { get; set; }
        StyleColor borderRightColor { get; set; }
        StyleColor borderTopColor { get; set; }
        StyleLength borderBottomLeftRadius { get; set; }
        StyleLength borderBottomRightRadius { get; set; }
        StyleLength borderTopLeftRadius { get; set; }
        StyleLength borderTopRightRadius { get; set; }
        StyleFloat borderBottomWidth { get; set; }
        StyleFloat borderLeftWidth { get; set; }
        StyleFloat borderRightWidth { get; set; }
        StyleFloat borderTopWidth { get; set; }
        StyleLength bottom { get; set; }
        StyleLength left { get; set; }
        StyleLength right { get; set; }
        StyleLength top { get; set; }
        StyleColor color { get; set; }
        StyleEnum<DisplayStyle> display { get; set; }
        StyleLength flexBasis { get; set; }
        StyleEnum<FlexDirection> flexDirection { get; set; }
        StyleFloat flexGrow { get; set; }
        StyleFloat flexShrink { get; set; }
        StyleEnum<Wrap> flexWrap { get; set; }
        StyleLength fontSize { get; set; }
        StyleLength letterSpacing { get; set; }
        StyleLength width { get; set; }
        StyleLength height { get; set; }
        StyleLength maxWidth { get; set; }
        StyleLength maxHeight { get; set; }
        StyleLength minWidth { get; set; }
        StyleLength minHeight { get; set; }
        StyleEnum<Justify> justifyContent { get; set; }
        StyleLength marginBottom { get; set; }
        StyleLength marginLeft { get; set; }
        StyleLength marginRight { get; set; }
        StyleLength marginTop { get; set; }
        StyleLength paddingBottom { get; set; }
        StyleLength paddingLeft { get; set; }
        StyleLength paddingRight { get; set; }
        StyleLength paddingTop { get; set; }
        StyleFloat opacity { get; set; }
        StyleEnum<Overflow> overflow { get; set; }
        StyleEnum<Position> position { get; set; }
        StyleRotate rotate { get; set; }
        StyleScale scale { get; set; }
        StyleTranslate translate { get; set; }
        StyleTransformOrigin transformOrigin { get; set; }
        StyleTextShadow textShadow { get; set; }
        StyleFont unityFont { get; set; }
        StyleFontDefinition unityFontDefinition { get; set; }
        StyleEnum<FontStyle> unityFontStyleAndWeight { get; set; }
        StyleEnum<TextAnchor> unityTextAlign { get; set; }
        StyleColor unityTextOutlineColor { get; set; }
        StyleFloat unityTextOutlineWidth { get; set; }
        StyleEnum<Visibility> visibility { get; set; }
        StyleEnum<WhiteSpace> whiteSpace { get; set; }
    }

    /// <summary>The inline style of one element. An unset value reads back with keyword Null;
    /// assigning keyword Null clears it again. Setting a value marks the owner's layout dirty.</summary>
    internal sealed class InlineStyle : IStyle
    {
        private const int Count = 61;

        private readonly VisualElement m_Owner;
        // One boxed value per property, by index; null until the first property is set.
        private object[] m_Values;

        internal InlineStyle(VisualElement owner) { m_Owner = owner; }

        private T Get<T>(int index, T unset)
        {
            var v = m_Values != null ? m_Values[index] : null;
            return v != null ? (T)v : unset;
        }

        /// <summary>
        /// Every assignment calls the owner's OnStyleChanged, even when the value is unchanged or
        /// an already unset property is cleared; Unity's inline style skips assignments that leave
        /// the value as it was.
        /// </summary>
        private void Set<T>(int index, string name, T value, StyleKeyword keyword)
        {
            if (keyword == StyleKeyword.Null) { if (m_Values != null) m_Values[index] = null; }
            else (m_Values ??= new object[Count])[index] = value;
            m_Owner.OnStyleChanged(name);
        }
        private static readonly StyleEnum<Align> s_NullAlignItems = new StyleEnum<Align>(StyleKeyword.Null);
        private static readonly StyleEnum<Align> s_NullAlignSelf = new StyleEnum<Align>(StyleKeyword.Null);
        private static readonly StyleColor s_NullBackgroundColor = new StyleColor(StyleKeyword.Null);
        private static readonly StyleBackground s_NullBackgroundImage = new StyleBackground(StyleKeyword.Null);
        private static readonly StyleColor s_NullBorderBottomColor = new StyleColor(StyleKeyword.Null);
        private static readonly StyleColor s_NullBorderLeftColor = new StyleColor(StyleKeyword.Null);
        private static readonly StyleColor s_NullBorderRightColor = new StyleColor(StyleKeyword.Null);
        private static readonly StyleColor s_NullBorderTopColor = new StyleColor(StyleKeyword.Null);
        private static readonly StyleLength s_NullBorderBottomLeftRadius = new StyleLength(StyleKeyword.Null);
        private static readonly StyleLength s_NullBorderBottomRightRadius = new StyleLength(StyleKeyword.Null);
        private static readonly StyleLength s_NullBorderTopLeftRadius = new StyleLength(StyleKeyword.Null);
        private static readonly StyleLength s_NullBorderTopRightRadius = new StyleLength(StyleKeyword.Null);
        private static readonly StyleFloat s_NullBorderBottomWidth = new StyleFloat(StyleKeyword.Null);
        private static readonly StyleFloat s_NullBorderLeftWidth = new StyleFloat(StyleKeyword.Null);
        private static readonly StyleFloat s_NullBorderRightWidth = new StyleFloat(StyleKeyword.Null);
        private static readonly StyleFloat s_NullBorderTopWidth = new StyleFloat(StyleKeyword.Null);
        private static readonly StyleLength s_NullBottom = new StyleLength(StyleKeyword.Null);
        private static readonly StyleLength s_NullLeft = new StyleLength(StyleKeyword.Null);
        private static readonly StyleLength s_NullRight = new StyleLength(StyleKeyword.Null);
        private static readonly StyleLength s_NullTop = new StyleLength(StyleKeyword.Null);
        private static readonly StyleColor s_NullColor = new StyleColor(StyleKeyword.Null);
        private static readonly StyleEnum<DisplayStyle> s_NullDisplay = new StyleEnum<DisplayStyle>(StyleKeyword.Null);
        private static readonly StyleLength s_NullFlexBasis = new StyleLength(StyleKeyword.Null);
        private static readonly StyleEnum<FlexDirection> s_NullFlexDirection = new StyleEnum<FlexDirection>(StyleKeyword.Null);
        private static readonly StyleFloat s_NullFlexGrow = new StyleFloat(StyleKeyword.Null);
        private static readonly StyleFloat s_NullFlexShrink = new StyleFloat(StyleKeyword.Null);
        private static readonly StyleEnum<Wrap> s_NullFlexWrap = new StyleEnum<Wrap>(StyleKeyword.Null);
        private static readonly StyleLength s_NullFontSize = new StyleLength(StyleKeyword.Null);
        private static readonly StyleLength s_NullLetterSpacing = new StyleLength(StyleKeyword.Null);
        private static readonly StyleLength s_NullWidth = new StyleLength(StyleKeyword.Null);
        private static readonly StyleLength s_NullHeight = new StyleLength(StyleKeyword.Null);
        private static readonly StyleLength s_NullMaxWidth = new StyleLength(StyleKeyword.Null);
        private static readonly StyleLength s_NullMaxHeight = new StyleLength(StyleKeyword.Null);
        private static readonly StyleLength s_NullMinWidth = new StyleLength(StyleKeyword.Null);
        private static readonly StyleLength s_NullMinHeight = new StyleLength(StyleKeyword.Null);
        private static readonly StyleEnum<Justify> s_NullJustifyContent = new StyleEnum<Justify>(StyleKeyword.Null);
        private static readonly StyleLength s_NullMarginBottom = new StyleLength(StyleKeyword.Null);
        private static readonly StyleLength s_NullMarginLeft = new StyleLength(StyleKeyword.Null);
        private static readonly StyleLength s_NullMarginRight = new StyleLength(StyleKeyword.Null);
        private static readonly StyleLength s_NullMarginTop = new StyleLength(StyleKeyword.Null);
        private static readonly StyleLength s_NullPaddingBottom = new StyleLength(StyleKeyword.Null);
        private static readonly StyleLength s_NullPaddingLeft = new StyleLength(StyleKeyword.Null);
        private static readonly StyleLength s_NullPaddingRight = new StyleLength(StyleKeyword.Null);
        private static readonly StyleLength s_NullPaddingTop = new StyleLength(StyleKeyword.Null);
        private static readonly StyleFloat s_NullOpacity = new StyleFloat(StyleKeyword.Null);
        private static readonly StyleEnum<Overflow> s_NullOverflow = new StyleEnum<Overflow>(StyleKeyword.Null);
        private static readonly StyleEnum<Position> s_NullPosition = new StyleEnum<Position>(StyleKeyword.Null);
        private static readonly StyleRotate s_NullRotate = new StyleRotate(StyleKeyword.Null);
        private static readonly StyleScale s_NullScale = new StyleScale(StyleKeyword.Null);
        private static readonly StyleTranslate s_NullTranslate = new StyleTranslate(StyleKeyword.Null);
        private static readonly StyleTransformOrigin s_NullTransformOrigin = new StyleTransformOrigin(StyleKeyword.Null);
        private static readonly StyleTextShadow s_NullTextShadow = new StyleTextShadow(StyleKeyword.Null);
        private static readonly StyleFont s_NullUnityFont = new StyleFont(StyleKeyword.Null);
        private static readonly StyleFontDefinition s_NullUnityFontDefinition = new StyleFontDefinition(StyleKeyword.Null);
        private static readonly StyleEnum<FontStyle> s_NullUnityFontStyleAndWeight = new StyleEnum<FontStyle>(StyleKeyword.Null);
        private static readonly StyleEnum<TextAnchor> s_NullUnityTextAlign = new StyleEnum<TextAnchor>(StyleKeyword.Null);
        private static readonly StyleColor s_NullUnityTextOutlineColor = new StyleColor(StyleKeyword.Null);
        private static readonly StyleFloat s_NullUnityTextOutlineWidth = new StyleFloat(StyleKeyword.Null);
        private static readonly StyleEnum<Visibility> s_NullVisibility = new StyleEnum<Visibility>(StyleKeyword.Null);
        private static readonly StyleEnum<WhiteSpace> s_NullWhiteSpace = new StyleEnum<WhiteSpace>(StyleKeyword.Null);

        public StyleEnum<Align> alignItems { get { return Get(0, s_NullAlignItems); } set { Set(0, nameof(alignItems), value, value.keyword); } }
        public StyleEnum<Align> alignSelf { get { return Get(1, s_NullAlignSelf); } set { Set(1, nameof(alignSelf), value, value.keyword); } }
        public StyleColor backgroundColor { get { return Get(2, s_NullBackgroundColor); } set { Set(2, nameof(backgroundColor), value, value.keyword); } }
        public StyleBackground backgroundImage { get { return Get(3, s_NullBackgroundImage); } set { Set(3, nameof(backgroundImage), value, value.keyword); } }
        public StyleColor borderBottomColor { get { return Get(4, s_NullBorderBottomColor); } set { Set(4, nameof(borderBottomColor), value, value.keyword); } }
        public StyleColor borderLeftColor { get { return Get(5, s_NullBorderLeftColor); } set { Set(5, nameof(borderLeftColor), value, value.keyword); } }
        public StyleColor borderRightColor { get { return Get(6, s_NullBorderRightColor); } set { Set(6, nameof(borderRightColor), value, value.keyword); } }
        public StyleColor borderTopColor { get { return Get(7, s_NullBorderTopColor); } set { Set(7, nameof(borderTopColor), value, value.keyword); } }
        public StyleLength borderBottomLeftRadius { get { return Get(8, s_NullBorderBottomLeftRadius); } set { Set(8, nameof(borderBottomLeftRadius), value, value.keyword); } }
        public StyleLength borderBottomRightRadius { get { return Get(9, s_NullBorderBottomRightRadius); } set { Set(9, nameof(borderBottomRightRadius), value, value.keyword); } }
        public StyleLength borderTopLeftRadius { get { return Get(10, s_NullBorderTopLeftRadius); } set { Set(10, nameof(borderTopLeftRadius), value, value.keyword); } }
        public StyleLength borderTopRightRadius { get { return Get(11, s_NullBorderTopRightRadius); } set { Set(11, nameof(borderTopRightRadius), value, value.keyword); } }
        public StyleFloat borderBottomWidth { get { return Get(12, s_NullBorderBottomWidth); } set { Set(12, nameof(borderBottomWidth), value, value.keyword); } }
        public StyleFloat borderLeftWidth { get { return Get(13, s_NullBorderLeftWidth); } set { Set(13, nameof(borderLeftWidth), value, value.keyword); } }
        public StyleFloat borderRightWidth { get { return Get(14, s_NullBorderRightWidth); } set { Set(14, nameof(borderRightWidth), value, value.keyword); } }
        public StyleFloat borderTopWidth { get { return Get(15, s_NullBorderTopWidth); } set { Set(15, nameof(borderTopWidth), value, value.keyword); } }
        public StyleLength bottom { get { return Get(16, s_NullBottom); } set { Set(16, nameof(bottom), value, value.keyword); } }
        public StyleLength left { get { return Get(17, s_NullLeft); } set { Set(17, nameof(left), value, value.keyword); } }
        public StyleLength right { get { return Get(18, s_NullRight); } set { Set(18, nameof(right), value, value.keyword); } }
        public StyleLength top { get { return Get(19, s_NullTop); } set { Set(19, nameof(top), value, value.keyword); } }
        public StyleColor color { get { return Get(20, s_NullColor); } set { Set(20, nameof(color), value, value.keyword); } }
        public StyleEnum<DisplayStyle> display { get { return Get(21, s_NullDisplay); } set { Set(21, nameof(display), value, value.keyword); } }
        public StyleLength flexBasis { get { return Get(22, s_NullFlexBasis); } set { Set(22, nameof(flexBasis), value, value.keyword); } }
        public StyleEnum<FlexDirection> flexDirection { get { return Get(23, s_NullFlexDirection); } set { Set(23, nameof(flexDirection), value, value.keyword); } }
        public StyleFloat flexGrow { get { return Get(24, s_NullFlexGrow); } set { Set(24, nameof(flexGrow), value, value.keyword); } }
        public StyleFloat flexShrink { get { return Get(25, s_NullFlexShrink); } set { Set(25, nameof(flexShrink), value, value.keyword); } }
        public StyleEnum<Wrap> flexWrap { get { return Get(26, s_NullFlexWrap); } set { Set(26, nameof(flexWrap), value, value.keyword); } }
        public StyleLength fontSize { get { return Get(27, s_NullFontSize); } set { Set(27, nameof(fontSize), value, value.keyword); } }
        public StyleLength letterSpacing { get { return Get(28, s_NullLetterSpacing); } set { Set(28, nameof(letterSpacing), value, value.keyword); } }
        public StyleLength width { get { return Get(29, s_NullWidth); } set { Set(29, nameof(width), value, value.keyword); } }
        public StyleLength height { get { return Get(30, s_NullHeight); } set { Set(30, nameof(height), value, value.keyword); } }
        public StyleLength maxWidth { get { return Get(31, s_NullMaxWidth); } set { Set(31, nameof(maxWidth), value, value.keyword); } }
        public StyleLength maxHeight { get { return Get(32, s_NullMaxHeight); } set { Set(32, nameof(maxHeight), value, value.keyword); } }
        public StyleLength minWidth { get { return Get(33, s_NullMinWidth); } set { Set(33, nameof(minWidth), value, value.keyword); } }
        public StyleLength minHeight { get { return Get(34, s_NullMinHeight); } set { Set(34, nameof(minHeight), value, value.keyword); } }
        public StyleEnum<Justify> justifyContent { get { return Get(35, s_NullJustifyContent); } set { Set(35, nameof(justifyContent), value, value.keyword); } }
        public StyleLength marginBottom { get { return Get(36, s_NullMarginBottom); } set { Set(36, nameof(marginBottom), value, value.keyword); } }
        public StyleLength marginLeft { get { return Get(37, s_NullMarginLeft); } set { Set(37, nameof(marginLeft), value, value.keyword); } }
        public StyleLength marginRight { get { return Get(38, s_NullMarginRight); } set { Set(38, nameof(marginRight), value, value.keyword); } }
        public StyleLength marginTop { get { return Get(39, s_NullMarginTop); } set { Set(39, nameof(marginTop), value, value.keyword); } }
        public StyleLength paddingBottom { get { return Get(40, s_NullPaddingBottom); } set { Set(40, nameof(paddingBottom), value, value.keyword); } }
        public StyleLength paddingLeft { get { return Get(41, s_NullPaddingLeft); } set { Set(41, nameof(paddingLeft), value, value.keyword); } }
        public StyleLength paddingRight { get { return Get(42, s_NullPaddingRight); } set { Set(42, nameof(paddingRight), value, value.keyword); } }
        public StyleLength paddingTop { get { return Get(43, s_NullPaddingTop); } set { Set(43, nameof(paddingTop), value, value.keyword); } }
        public StyleFloat opacity { get { return Get(44, s_NullOpacity); } set { Set(44, nameof(opacity), value, value.keyword); } }
        public StyleEnum<Overflow> overflow { get { return Get(45, s_NullOverflow); } set { Set(45, nameof(overflow), value, value.keyword); } }
        public StyleEnum<Position> position { get { return Get(46, s_NullPosition); } set { Set(46, nameof(position), value, value.keyword); } }
        public StyleRotate rotate { get { return Get(47, s_NullRotate); } set { Set(47, nameof(rotate), value, value.keyword); } }
        public StyleScale scale { get { return Get(48, s_NullScale); } set { Set(48, nameof(scale), value, value.keyword); } }
        public StyleTranslate translate { get { return Get(49, s_NullTranslate); } set { Set(49, nameof(translate), value, value.keyword); } }
        public StyleTransformOrigin transformOrigin { get { return Get(50, s_NullTransformOrigin); } set { Set(50, nameof(transformOrigin), value, value.keyword); } }
        public StyleTextShadow textShadow { get { return Get(51, s_NullTextShadow); } set { Set(51, nameof(textShadow), value, value.keyword); } }
        public StyleFont unityFont { get { return Get(53, s_NullUnityFont); } set { Set(53, nameof(unityFont), value, value.keyword); } }
        public StyleFontDefinition unityFontDefinition { get { return Get(54, s_NullUnityFontDefinition); } set { Set(54, nameof(unityFontDefinition), value, value.keyword); } }
        public StyleEnum<FontStyle> unityFontStyleAndWeight { get { return Get(55, s_NullUnityFontStyleAndWeight); } set { Set(55, nameof(unityFontStyleAndWeight), value, value.keyword); } }
        public StyleEnum<TextAnchor> unityTextAlign { get { return Get(56, s_NullUnityTextAlign); } set { Set(56, nameof(unityTextAlign), value, value.keyword); } }
        public StyleColor unityTextOutlineColor { get { return Get(57, s_NullUnityTextOutlineColor); } set { Set(57, nameof(unityTextOutlineColor), value, value.keyword); } }
        public StyleFloat unityTextOutlineWidth { get { return Get(58, s_NullUnityTextOutlineWidth); } set { Set(58, nameof(unityTextOutlineWidth), value, value.keyword); } }
        public StyleEnum<Visibility> visibility { get { return Get(59, s_NullVisibility); } set { Set(59, nameof(visibility), value, value.keyword); } }
        public StyleEnum<WhiteSpace> whiteSpace { get { return Get(60, s_NullWhiteSpace); } set { Set(60, nameof(whiteSpace), value, value.keyword); } }
    }
}
