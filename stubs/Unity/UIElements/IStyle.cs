// Stand-in for UnityEngine.UIElements.IStyle (an element's inline style; every value set is kept, nothing is drawn).
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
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
        StyleColor unityBackgroundImageTintColor { get; set; }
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
        private readonly VisualElement m_Owner;
        private readonly Dictionary<string, object> m_Values = new Dictionary<string, object>();

        internal InlineStyle(VisualElement owner) { m_Owner = owner; }

        internal IEnumerable<KeyValuePair<string, object>> SetValues { get { return m_Values; } }

        private T Get<T>(string name, T unset) { return m_Values.TryGetValue(name, out var v) ? (T)v : unset; }

        private void Set<T>(string name, T value, StyleKeyword keyword)
        {
            if (keyword == StyleKeyword.Null) m_Values.Remove(name); else m_Values[name] = value;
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
        private static readonly StyleColor s_NullUnityBackgroundImageTintColor = new StyleColor(StyleKeyword.Null);
        private static readonly StyleFont s_NullUnityFont = new StyleFont(StyleKeyword.Null);
        private static readonly StyleFontDefinition s_NullUnityFontDefinition = new StyleFontDefinition(StyleKeyword.Null);
        private static readonly StyleEnum<FontStyle> s_NullUnityFontStyleAndWeight = new StyleEnum<FontStyle>(StyleKeyword.Null);
        private static readonly StyleEnum<TextAnchor> s_NullUnityTextAlign = new StyleEnum<TextAnchor>(StyleKeyword.Null);
        private static readonly StyleColor s_NullUnityTextOutlineColor = new StyleColor(StyleKeyword.Null);
        private static readonly StyleFloat s_NullUnityTextOutlineWidth = new StyleFloat(StyleKeyword.Null);
        private static readonly StyleEnum<Visibility> s_NullVisibility = new StyleEnum<Visibility>(StyleKeyword.Null);
        private static readonly StyleEnum<WhiteSpace> s_NullWhiteSpace = new StyleEnum<WhiteSpace>(StyleKeyword.Null);

        public StyleEnum<Align> alignItems { get { return Get(nameof(alignItems), s_NullAlignItems); } set { Set(nameof(alignItems), value, value.keyword); } }
        public StyleEnum<Align> alignSelf { get { return Get(nameof(alignSelf), s_NullAlignSelf); } set { Set(nameof(alignSelf), value, value.keyword); } }
        public StyleColor backgroundColor { get { return Get(nameof(backgroundColor), s_NullBackgroundColor); } set { Set(nameof(backgroundColor), value, value.keyword); } }
        public StyleBackground backgroundImage { get { return Get(nameof(backgroundImage), s_NullBackgroundImage); } set { Set(nameof(backgroundImage), value, value.keyword); } }
        public StyleColor borderBottomColor { get { return Get(nameof(borderBottomColor), s_NullBorderBottomColor); } set { Set(nameof(borderBottomColor), value, value.keyword); } }
        public StyleColor borderLeftColor { get { return Get(nameof(borderLeftColor), s_NullBorderLeftColor); } set { Set(nameof(borderLeftColor), value, value.keyword); } }
        public StyleColor borderRightColor { get { return Get(nameof(borderRightColor), s_NullBorderRightColor); } set { Set(nameof(borderRightColor), value, value.keyword); } }
        public StyleColor borderTopColor { get { return Get(nameof(borderTopColor), s_NullBorderTopColor); } set { Set(nameof(borderTopColor), value, value.keyword); } }
        public StyleLength borderBottomLeftRadius { get { return Get(nameof(borderBottomLeftRadius), s_NullBorderBottomLeftRadius); } set { Set(nameof(borderBottomLeftRadius), value, value.keyword); } }
        public StyleLength borderBottomRightRadius { get { return Get(nameof(borderBottomRightRadius), s_NullBorderBottomRightRadius); } set { Set(nameof(borderBottomRightRadius), value, value.keyword); } }
        public StyleLength borderTopLeftRadius { get { return Get(nameof(borderTopLeftRadius), s_NullBorderTopLeftRadius); } set { Set(nameof(borderTopLeftRadius), value, value.keyword); } }
        public StyleLength borderTopRightRadius { get { return Get(nameof(borderTopRightRadius), s_NullBorderTopRightRadius); } set { Set(nameof(borderTopRightRadius), value, value.keyword); } }
        public StyleFloat borderBottomWidth { get { return Get(nameof(borderBottomWidth), s_NullBorderBottomWidth); } set { Set(nameof(borderBottomWidth), value, value.keyword); } }
        public StyleFloat borderLeftWidth { get { return Get(nameof(borderLeftWidth), s_NullBorderLeftWidth); } set { Set(nameof(borderLeftWidth), value, value.keyword); } }
        public StyleFloat borderRightWidth { get { return Get(nameof(borderRightWidth), s_NullBorderRightWidth); } set { Set(nameof(borderRightWidth), value, value.keyword); } }
        public StyleFloat borderTopWidth { get { return Get(nameof(borderTopWidth), s_NullBorderTopWidth); } set { Set(nameof(borderTopWidth), value, value.keyword); } }
        public StyleLength bottom { get { return Get(nameof(bottom), s_NullBottom); } set { Set(nameof(bottom), value, value.keyword); } }
        public StyleLength left { get { return Get(nameof(left), s_NullLeft); } set { Set(nameof(left), value, value.keyword); } }
        public StyleLength right { get { return Get(nameof(right), s_NullRight); } set { Set(nameof(right), value, value.keyword); } }
        public StyleLength top { get { return Get(nameof(top), s_NullTop); } set { Set(nameof(top), value, value.keyword); } }
        public StyleColor color { get { return Get(nameof(color), s_NullColor); } set { Set(nameof(color), value, value.keyword); } }
        public StyleEnum<DisplayStyle> display { get { return Get(nameof(display), s_NullDisplay); } set { Set(nameof(display), value, value.keyword); } }
        public StyleLength flexBasis { get { return Get(nameof(flexBasis), s_NullFlexBasis); } set { Set(nameof(flexBasis), value, value.keyword); } }
        public StyleEnum<FlexDirection> flexDirection { get { return Get(nameof(flexDirection), s_NullFlexDirection); } set { Set(nameof(flexDirection), value, value.keyword); } }
        public StyleFloat flexGrow { get { return Get(nameof(flexGrow), s_NullFlexGrow); } set { Set(nameof(flexGrow), value, value.keyword); } }
        public StyleFloat flexShrink { get { return Get(nameof(flexShrink), s_NullFlexShrink); } set { Set(nameof(flexShrink), value, value.keyword); } }
        public StyleEnum<Wrap> flexWrap { get { return Get(nameof(flexWrap), s_NullFlexWrap); } set { Set(nameof(flexWrap), value, value.keyword); } }
        public StyleLength fontSize { get { return Get(nameof(fontSize), s_NullFontSize); } set { Set(nameof(fontSize), value, value.keyword); } }
        public StyleLength letterSpacing { get { return Get(nameof(letterSpacing), s_NullLetterSpacing); } set { Set(nameof(letterSpacing), value, value.keyword); } }
        public StyleLength width { get { return Get(nameof(width), s_NullWidth); } set { Set(nameof(width), value, value.keyword); } }
        public StyleLength height { get { return Get(nameof(height), s_NullHeight); } set { Set(nameof(height), value, value.keyword); } }
        public StyleLength maxWidth { get { return Get(nameof(maxWidth), s_NullMaxWidth); } set { Set(nameof(maxWidth), value, value.keyword); } }
        public StyleLength maxHeight { get { return Get(nameof(maxHeight), s_NullMaxHeight); } set { Set(nameof(maxHeight), value, value.keyword); } }
        public StyleLength minWidth { get { return Get(nameof(minWidth), s_NullMinWidth); } set { Set(nameof(minWidth), value, value.keyword); } }
        public StyleLength minHeight { get { return Get(nameof(minHeight), s_NullMinHeight); } set { Set(nameof(minHeight), value, value.keyword); } }
        public StyleEnum<Justify> justifyContent { get { return Get(nameof(justifyContent), s_NullJustifyContent); } set { Set(nameof(justifyContent), value, value.keyword); } }
        public StyleLength marginBottom { get { return Get(nameof(marginBottom), s_NullMarginBottom); } set { Set(nameof(marginBottom), value, value.keyword); } }
        public StyleLength marginLeft { get { return Get(nameof(marginLeft), s_NullMarginLeft); } set { Set(nameof(marginLeft), value, value.keyword); } }
        public StyleLength marginRight { get { return Get(nameof(marginRight), s_NullMarginRight); } set { Set(nameof(marginRight), value, value.keyword); } }
        public StyleLength marginTop { get { return Get(nameof(marginTop), s_NullMarginTop); } set { Set(nameof(marginTop), value, value.keyword); } }
        public StyleLength paddingBottom { get { return Get(nameof(paddingBottom), s_NullPaddingBottom); } set { Set(nameof(paddingBottom), value, value.keyword); } }
        public StyleLength paddingLeft { get { return Get(nameof(paddingLeft), s_NullPaddingLeft); } set { Set(nameof(paddingLeft), value, value.keyword); } }
        public StyleLength paddingRight { get { return Get(nameof(paddingRight), s_NullPaddingRight); } set { Set(nameof(paddingRight), value, value.keyword); } }
        public StyleLength paddingTop { get { return Get(nameof(paddingTop), s_NullPaddingTop); } set { Set(nameof(paddingTop), value, value.keyword); } }
        public StyleFloat opacity { get { return Get(nameof(opacity), s_NullOpacity); } set { Set(nameof(opacity), value, value.keyword); } }
        public StyleEnum<Overflow> overflow { get { return Get(nameof(overflow), s_NullOverflow); } set { Set(nameof(overflow), value, value.keyword); } }
        public StyleEnum<Position> position { get { return Get(nameof(position), s_NullPosition); } set { Set(nameof(position), value, value.keyword); } }
        public StyleRotate rotate { get { return Get(nameof(rotate), s_NullRotate); } set { Set(nameof(rotate), value, value.keyword); } }
        public StyleScale scale { get { return Get(nameof(scale), s_NullScale); } set { Set(nameof(scale), value, value.keyword); } }
        public StyleTranslate translate { get { return Get(nameof(translate), s_NullTranslate); } set { Set(nameof(translate), value, value.keyword); } }
        public StyleTransformOrigin transformOrigin { get { return Get(nameof(transformOrigin), s_NullTransformOrigin); } set { Set(nameof(transformOrigin), value, value.keyword); } }
        public StyleTextShadow textShadow { get { return Get(nameof(textShadow), s_NullTextShadow); } set { Set(nameof(textShadow), value, value.keyword); } }
        public StyleColor unityBackgroundImageTintColor { get { return Get(nameof(unityBackgroundImageTintColor), s_NullUnityBackgroundImageTintColor); } set { Set(nameof(unityBackgroundImageTintColor), value, value.keyword); } }
        public StyleFont unityFont { get { return Get(nameof(unityFont), s_NullUnityFont); } set { Set(nameof(unityFont), value, value.keyword); } }
        public StyleFontDefinition unityFontDefinition { get { return Get(nameof(unityFontDefinition), s_NullUnityFontDefinition); } set { Set(nameof(unityFontDefinition), value, value.keyword); } }
        public StyleEnum<FontStyle> unityFontStyleAndWeight { get { return Get(nameof(unityFontStyleAndWeight), s_NullUnityFontStyleAndWeight); } set { Set(nameof(unityFontStyleAndWeight), value, value.keyword); } }
        public StyleEnum<TextAnchor> unityTextAlign { get { return Get(nameof(unityTextAlign), s_NullUnityTextAlign); } set { Set(nameof(unityTextAlign), value, value.keyword); } }
        public StyleColor unityTextOutlineColor { get { return Get(nameof(unityTextOutlineColor), s_NullUnityTextOutlineColor); } set { Set(nameof(unityTextOutlineColor), value, value.keyword); } }
        public StyleFloat unityTextOutlineWidth { get { return Get(nameof(unityTextOutlineWidth), s_NullUnityTextOutlineWidth); } set { Set(nameof(unityTextOutlineWidth), value, value.keyword); } }
        public StyleEnum<Visibility> visibility { get { return Get(nameof(visibility), s_NullVisibility); } set { Set(nameof(visibility), value, value.keyword); } }
        public StyleEnum<WhiteSpace> whiteSpace { get { return Get(nameof(whiteSpace), s_NullWhiteSpace); } set { Set(nameof(whiteSpace), value, value.keyword); } }
    }
}
