// Stand-in for UnityEngine.UIElements style value structs (Length, StyleLength, StyleColor, ...): plain values with a keyword.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public struct Length : IEquatable<Length>
    {
        private float m_Value;
        private LengthUnit m_Unit;
        private bool m_Auto;

        public Length(float value) : this(value, LengthUnit.Pixel) { }
        public Length(float value, LengthUnit unit) { m_Value = value; m_Unit = unit; m_Auto = false; }

        public float value { get { return m_Value; } set { m_Value = value; } }
        public LengthUnit unit { get { return m_Unit; } set { m_Unit = value; } }

        public static Length Percent(float value) { return new Length(value, LengthUnit.Percent); }
        /// <summary>
        /// Nothing here sets m_Auto, so IsAuto always returns false, unlike Unity, where
        /// Length.Auto() gives a length for which it returns true.
        /// </summary>
        public bool IsAuto() { return m_Auto; }

        public static implicit operator Length(float value) { return new Length(value); }
        public static bool operator ==(Length a, Length b) { return a.Equals(b); }
        public static bool operator !=(Length a, Length b) { return !a.Equals(b); }
        public bool Equals(Length o) { return m_Value == o.m_Value && m_Unit == o.m_Unit && m_Auto == o.m_Auto; }
        public override bool Equals(object obj) { return obj is Length l && Equals(l); }
        public override int GetHashCode() { return HashCode.Combine(m_Value, m_Unit, m_Auto); }
        public override string ToString() { return m_Auto ? "auto" : m_Unit == LengthUnit.Percent ? m_Value + "%" : m_Value + "px"; }
    }

    public struct StyleLength : IEquatable<StyleLength>
    {
        private Length m_Value;
        private StyleKeyword m_Keyword;

        public StyleLength(float v) : this(new Length(v)) { }
        public StyleLength(Length v) { m_Value = v; m_Keyword = StyleKeyword.Undefined; }
        public StyleLength(StyleKeyword keyword) { m_Value = default(Length); m_Keyword = keyword; }

        public Length value { get { return m_Value; } set { m_Value = value; m_Keyword = StyleKeyword.Undefined; } }
        public StyleKeyword keyword { get { return m_Keyword; } set { m_Keyword = value; } }

        public static implicit operator StyleLength(float v) { return new StyleLength(v); }
        public static implicit operator StyleLength(Length v) { return new StyleLength(v); }
        public static implicit operator StyleLength(StyleKeyword k) { return new StyleLength(k); }
        /// <summary>
        /// StyleLength declares no == or != operator here, unlike Unity's StyleLength, so comparing
        /// two of them with == doesn't compile; use Equals.
        /// </summary>
        public bool Equals(StyleLength o) { return m_Keyword == o.m_Keyword && m_Value == o.m_Value; }
        public override bool Equals(object obj) { return obj is StyleLength s && Equals(s); }
        public override int GetHashCode() { return HashCode.Combine(m_Value, m_Keyword); }
        public override string ToString() { return m_Keyword != StyleKeyword.Undefined ? m_Keyword.ToString() : m_Value.ToString(); }
    }

    public struct StyleFloat : IEquatable<StyleFloat>
    {
        private float m_Value;
        private StyleKeyword m_Keyword;

        public StyleFloat(float v) { m_Value = v; m_Keyword = StyleKeyword.Undefined; }
        public StyleFloat(StyleKeyword keyword) { m_Value = 0f; m_Keyword = keyword; }

        public float value { get { return m_Value; } set { m_Value = value; m_Keyword = StyleKeyword.Undefined; } }
        public StyleKeyword keyword { get { return m_Keyword; } set { m_Keyword = value; } }

        public static implicit operator StyleFloat(float v) { return new StyleFloat(v); }
        /// <summary>
        /// StyleFloat also lacks the == and != operators that Unity's StyleFloat defines, so
        /// comparisons go through Equals.
        /// </summary>
        public bool Equals(StyleFloat o) { return m_Keyword == o.m_Keyword && m_Value == o.m_Value; }
        public override bool Equals(object obj) { return obj is StyleFloat s && Equals(s); }
        public override int GetHashCode() { return HashCode.Combine(m_Value, m_Keyword); }
        public override string ToString() { return m_Keyword != StyleKeyword.Undefined ? m_Keyword.ToString() : m_Value.ToString(); }
    }

    public struct StyleColor : IEquatable<StyleColor>
    {
        private Color m_Value;
        private StyleKeyword m_Keyword;

        public StyleColor(Color v) { m_Value = v; m_Keyword = StyleKeyword.Undefined; }
        public StyleColor(StyleKeyword keyword) { m_Value = Color.clear; m_Keyword = keyword; }

        public Color value { get { return m_Value; } set { m_Value = value; m_Keyword = StyleKeyword.Undefined; } }
        public StyleKeyword keyword { get { return m_Keyword; } set { m_Keyword = value; } }

        public static implicit operator StyleColor(Color v) { return new StyleColor(v); }
        public static bool operator ==(StyleColor a, StyleColor b) { return a.Equals(b); }
        public static bool operator !=(StyleColor a, StyleColor b) { return !a.Equals(b); }
        public bool Equals(StyleColor o) { return m_Keyword == o.m_Keyword && m_Value.Equals(o.m_Value); }
        public override bool Equals(object obj) { return obj is StyleColor s && Equals(s); }
        public override int GetHashCode() { return HashCode.Combine(m_Value, m_Keyword); }
        public override string ToString() { return m_Keyword != StyleKeyword.Undefined ? m_Keyword.ToString() : m_Value.ToString(); }
    }

    public struct StyleEnum<T> : IEquatable<StyleEnum<T>> where T : struct, IConvertible
    {
        private T m_Value;
        private StyleKeyword m_Keyword;

        public StyleEnum(T v) { m_Value = v; m_Keyword = StyleKeyword.Undefined; }
        public StyleEnum(StyleKeyword keyword) { m_Value = default(T); m_Keyword = keyword; }

        public T value { get { return m_Value; } set { m_Value = value; m_Keyword = StyleKeyword.Undefined; } }
        public StyleKeyword keyword { get { return m_Keyword; } set { m_Keyword = value; } }

        public static implicit operator StyleEnum<T>(T v) { return new StyleEnum<T>(v); }
        public static bool operator ==(StyleEnum<T> a, StyleEnum<T> b) { return a.Equals(b); }
        public static bool operator !=(StyleEnum<T> a, StyleEnum<T> b) { return !a.Equals(b); }
        public bool Equals(StyleEnum<T> o) { return m_Keyword == o.m_Keyword && EqualityComparer<T>.Default.Equals(m_Value, o.m_Value); }
        public override bool Equals(object obj) { return obj is StyleEnum<T> s && Equals(s); }
        public override int GetHashCode() { return HashCode.Combine(m_Value, m_Keyword); }
        public override string ToString() { return m_Keyword != StyleKeyword.Undefined ? m_Keyword.ToString() : m_Value.ToString(); }
    }

    /// <summary>A background image: one of a texture, a sprite or a render texture.</summary>
    public struct Background : IEquatable<Background>
    {
        public Texture2D texture { get; set; }
        public Sprite sprite { get; set; }
        public RenderTexture renderTexture { get; set; }

        public static Background FromTexture2D(Texture2D t) { return new Background { texture = t }; }
        public static Background FromRenderTexture(RenderTexture rt) { return new Background { renderTexture = rt }; }

        public bool Equals(Background o) { return ReferenceEquals(texture, o.texture) && ReferenceEquals(sprite, o.sprite) && ReferenceEquals(renderTexture, o.renderTexture); }
        public override bool Equals(object obj) { return obj is Background b && Equals(b); }
        public override int GetHashCode() { return HashCode.Combine(texture, sprite, renderTexture); }
    }

    public struct StyleBackground : IEquatable<StyleBackground>
    {
        private Background m_Value;
        private StyleKeyword m_Keyword;

        public StyleBackground(Background v) { m_Value = v; m_Keyword = StyleKeyword.Undefined; }
        public StyleBackground(Texture2D v) : this(Background.FromTexture2D(v)) { }
        public StyleBackground(StyleKeyword keyword) { m_Value = default(Background); m_Keyword = keyword; }

        /// <summary>
        /// No value property is declared, so the Background given to the constructor can't be read
        /// back, unlike Unity's StyleBackground, which exposes it as value.
        /// </summary>
        public StyleKeyword keyword { get { return m_Keyword; } set { m_Keyword = value; } }

        public static implicit operator StyleBackground(Background v) { return new StyleBackground(v); }
        public bool Equals(StyleBackground o) { return m_Keyword == o.m_Keyword && m_Value.Equals(o.m_Value); }
        public override bool Equals(object obj) { return obj is StyleBackground s && Equals(s); }
        public override int GetHashCode() { return HashCode.Combine(m_Value, m_Keyword); }
    }

    public struct StyleFont : IEquatable<StyleFont>
    {
        private Font m_Value;
        private StyleKeyword m_Keyword;

        public StyleFont(Font v) { m_Value = v; m_Keyword = StyleKeyword.Undefined; }
        public StyleFont(StyleKeyword keyword) { m_Value = null; m_Keyword = keyword; }

        /// <summary>
        /// The font can be set only through the constructor and can't be read back, because no
        /// value property or implicit conversion from Font is declared, unlike Unity's StyleFont.
        /// </summary>
        public StyleKeyword keyword { get { return m_Keyword; } set { m_Keyword = value; } }

        public bool Equals(StyleFont o) { return m_Keyword == o.m_Keyword && ReferenceEquals(m_Value, o.m_Value); }
        public override bool Equals(object obj) { return obj is StyleFont s && Equals(s); }
        public override int GetHashCode() { return HashCode.Combine(m_Value, m_Keyword); }
    }

    /// <summary>A font for text: a legacy Font or an SDF FontAsset.</summary>
    public struct FontDefinition : IEquatable<FontDefinition>
    {
        public Font font { get; set; }
        public UnityEngine.TextCore.Text.FontAsset fontAsset { get; set; }

        public static FontDefinition FromFont(Font f) { return new FontDefinition { font = f }; }
        public static FontDefinition FromSDFFont(UnityEngine.TextCore.Text.FontAsset f) { return new FontDefinition { fontAsset = f }; }

        public bool Equals(FontDefinition o) { return ReferenceEquals(font, o.font) && ReferenceEquals(fontAsset, o.fontAsset); }
        public override bool Equals(object obj) { return obj is FontDefinition f && Equals(f); }
        public override int GetHashCode() { return HashCode.Combine(font, fontAsset); }
    }

    public struct StyleFontDefinition : IEquatable<StyleFontDefinition>
    {
        private FontDefinition m_Value;
        private StyleKeyword m_Keyword;

        public StyleFontDefinition(FontDefinition v) { m_Value = v; m_Keyword = StyleKeyword.Undefined; }
        public StyleFontDefinition(StyleKeyword keyword) { m_Value = default(FontDefinition); m_Keyword = keyword; }

        /// <summary>
        /// The FontDefinition can't be read back here, because no value property is declared,
        /// unlike Unity's StyleFontDefinition.
        /// </summary>
        public StyleKeyword keyword { get { return m_Keyword; } set { m_Keyword = value; } }

        public bool Equals(StyleFontDefinition o) { return m_Keyword == o.m_Keyword && m_Value.Equals(o.m_Value); }
        public override bool Equals(object obj) { return obj is StyleFontDefinition s && Equals(s); }
        public override int GetHashCode() { return HashCode.Combine(m_Value, m_Keyword); }
    }

    public struct Angle : IEquatable<Angle>
    {
        private float m_Value;
        private AngleUnit m_Unit;

        public Angle(float value) : this(value, AngleUnit.Degree) { }
        public Angle(float value, AngleUnit unit) { m_Value = value; m_Unit = unit; }

        public static Angle Degrees(float value) { return new Angle(value, AngleUnit.Degree); }

        public static implicit operator Angle(float value) { return new Angle(value); }
        public static bool operator ==(Angle a, Angle b) { return a.Equals(b); }
        public static bool operator !=(Angle a, Angle b) { return !a.Equals(b); }
        public bool Equals(Angle o) { return m_Value == o.m_Value && m_Unit == o.m_Unit; }
        public override bool Equals(object obj) { return obj is Angle a && Equals(a); }
        public override int GetHashCode() { return HashCode.Combine(m_Value, m_Unit); }
    }

    public struct Rotate : IEquatable<Rotate>
    {
        private Angle m_Angle;
        private Vector3 m_Axis;

        public Rotate(Angle angle) { m_Angle = angle; m_Axis = new Vector3(0f, 0f, 1f); }

        public bool Equals(Rotate o) { return m_Angle == o.m_Angle && m_Axis.Equals(o.m_Axis); }
        public override bool Equals(object obj) { return obj is Rotate r && Equals(r); }
        public override int GetHashCode() { return HashCode.Combine(m_Angle, m_Axis); }
    }

    public struct StyleRotate : IEquatable<StyleRotate>
    {
        private Rotate m_Value;
        private StyleKeyword m_Keyword;

        public StyleRotate(Rotate v) { m_Value = v; m_Keyword = StyleKeyword.Undefined; }
        public StyleRotate(StyleKeyword keyword) { m_Value = default(Rotate); m_Keyword = keyword; }

        /// <summary>
        /// Unity's StyleRotate exposes the Rotate as value; this stub keeps it only for Equals and
        /// GetHashCode.
        /// </summary>
        public StyleKeyword keyword { get { return m_Keyword; } set { m_Keyword = value; } }

        public static implicit operator StyleRotate(Rotate v) { return new StyleRotate(v); }
        public bool Equals(StyleRotate o) { return m_Keyword == o.m_Keyword && m_Value.Equals(o.m_Value); }
        public override bool Equals(object obj) { return obj is StyleRotate s && Equals(s); }
        public override int GetHashCode() { return HashCode.Combine(m_Value, m_Keyword); }
    }

    public struct Translate : IEquatable<Translate>
    {
        private Length m_X;
        private Length m_Y;
        private float m_Z;

        public Translate(Length x, Length y) : this(x, y, 0f) { }
        public Translate(Length x, Length y, float z) { m_X = x; m_Y = y; m_Z = z; }

        public Length x { get { return m_X; } set { m_X = value; } }
        public Length y { get { return m_Y; } set { m_Y = value; } }
        public static Translate None() { return new Translate(0f, 0f, 0f); }

        public bool Equals(Translate o) { return m_X == o.m_X && m_Y == o.m_Y && m_Z == o.m_Z; }
        public override bool Equals(object obj) { return obj is Translate t && Equals(t); }
        public override int GetHashCode() { return HashCode.Combine(m_X, m_Y, m_Z); }
    }

    public struct StyleTranslate : IEquatable<StyleTranslate>
    {
        private Translate m_Value;
        private StyleKeyword m_Keyword;

        public StyleTranslate(Translate v) { m_Value = v; m_Keyword = StyleKeyword.Undefined; }
        public StyleTranslate(StyleKeyword keyword) { m_Value = default(Translate); m_Keyword = keyword; }

        public Translate value { get { return m_Value; } set { m_Value = value; m_Keyword = StyleKeyword.Undefined; } }
        public StyleKeyword keyword { get { return m_Keyword; } set { m_Keyword = value; } }

        public static implicit operator StyleTranslate(Translate v) { return new StyleTranslate(v); }
        public bool Equals(StyleTranslate o) { return m_Keyword == o.m_Keyword && m_Value.Equals(o.m_Value); }
        public override bool Equals(object obj) { return obj is StyleTranslate s && Equals(s); }
        public override int GetHashCode() { return HashCode.Combine(m_Value, m_Keyword); }
    }

    public struct Scale : IEquatable<Scale>
    {
        private Vector3 m_Scale;

        public Scale(Vector2 scale) { m_Scale = new Vector3(scale.x, scale.y, 1f); }

        public bool Equals(Scale o) { return m_Scale.Equals(o.m_Scale); }
        public override bool Equals(object obj) { return obj is Scale s && Equals(s); }
        public override int GetHashCode() { return m_Scale.GetHashCode(); }
    }

    public struct StyleScale : IEquatable<StyleScale>
    {
        private Scale m_Value;
        private StyleKeyword m_Keyword;

        public StyleScale(Scale v) { m_Value = v; m_Keyword = StyleKeyword.Undefined; }
        public StyleScale(StyleKeyword keyword) { m_Value = default(Scale); m_Keyword = keyword; }

        /// <summary>
        /// The held Scale is used only by Equals and GetHashCode, because no value property is
        /// declared, unlike Unity's StyleScale.
        /// </summary>
        public StyleKeyword keyword { get { return m_Keyword; } set { m_Keyword = value; } }

        public static implicit operator StyleScale(Scale v) { return new StyleScale(v); }
        public bool Equals(StyleScale o) { return m_Keyword == o.m_Keyword && m_Value.Equals(o.m_Value); }
        public override bool Equals(object obj) { return obj is StyleScale s && Equals(s); }
        public override int GetHashCode() { return HashCode.Combine(m_Value, m_Keyword); }
    }

    public struct TransformOrigin : IEquatable<TransformOrigin>
    {
        private Length m_X;
        private Length m_Y;
        private float m_Z;

        public TransformOrigin(Length x, Length y) : this(x, y, 0f) { }
        public TransformOrigin(Length x, Length y, float z) { m_X = x; m_Y = y; m_Z = z; }

        public bool Equals(TransformOrigin o) { return m_X == o.m_X && m_Y == o.m_Y && m_Z == o.m_Z; }
        public override bool Equals(object obj) { return obj is TransformOrigin t && Equals(t); }
        public override int GetHashCode() { return HashCode.Combine(m_X, m_Y, m_Z); }
    }

    public struct StyleTransformOrigin : IEquatable<StyleTransformOrigin>
    {
        private TransformOrigin m_Value;
        private StyleKeyword m_Keyword;

        public StyleTransformOrigin(TransformOrigin v) { m_Value = v; m_Keyword = StyleKeyword.Undefined; }
        public StyleTransformOrigin(StyleKeyword keyword) { m_Value = default(TransformOrigin); m_Keyword = keyword; }

        /// <summary>
        /// No value property is declared, so the TransformOrigin can't be read back, unlike Unity's
        /// StyleTransformOrigin.
        /// </summary>
        public StyleKeyword keyword { get { return m_Keyword; } set { m_Keyword = value; } }

        public static implicit operator StyleTransformOrigin(TransformOrigin v) { return new StyleTransformOrigin(v); }
        public bool Equals(StyleTransformOrigin o) { return m_Keyword == o.m_Keyword && m_Value.Equals(o.m_Value); }
        public override bool Equals(object obj) { return obj is StyleTransformOrigin s && Equals(s); }
        public override int GetHashCode() { return HashCode.Combine(m_Value, m_Keyword); }
    }

    public struct TextShadow : IEquatable<TextShadow>
    {
        public Vector2 offset;
        public float blurRadius;
        public Color color;

        public bool Equals(TextShadow o) { return offset.Equals(o.offset) && blurRadius == o.blurRadius && color.Equals(o.color); }
        public override bool Equals(object obj) { return obj is TextShadow t && Equals(t); }
        public override int GetHashCode() { return HashCode.Combine(offset, blurRadius, color); }
    }

    public struct StyleTextShadow : IEquatable<StyleTextShadow>
    {
        private TextShadow m_Value;
        private StyleKeyword m_Keyword;

        public StyleTextShadow(TextShadow v) { m_Value = v; m_Keyword = StyleKeyword.Undefined; }
        public StyleTextShadow(StyleKeyword keyword) { m_Value = default(TextShadow); m_Keyword = keyword; }

        /// <summary>
        /// The TextShadow is not readable here, because no value property is declared, unlike
        /// Unity's StyleTextShadow, which exposes it.
        /// </summary>
        public StyleKeyword keyword { get { return m_Keyword; } set { m_Keyword = value; } }

        public static implicit operator StyleTextShadow(TextShadow v) { return new StyleTextShadow(v); }
        public bool Equals(StyleTextShadow o) { return m_Keyword == o.m_Keyword && m_Value.Equals(o.m_Value); }
        public override bool Equals(object obj) { return obj is StyleTextShadow s && Equals(s); }
        public override int GetHashCode() { return HashCode.Combine(m_Value, m_Keyword); }
    }
}
