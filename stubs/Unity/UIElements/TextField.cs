// Stand-in for UnityEngine.UIElements.TextField and TextInputBaseField<T> (text value, maxLength; the inner input holds the text).
using System;

namespace UnityEngine.UIElements
{
    public interface ITextEdition
    {
        string placeholder { get; set; }
        bool hidePlaceholderOnFocus { get; set; }
    }

    public abstract class TextInputBaseField<TValueType> : BaseField<TValueType>
    {
        public new static readonly string ussClassName = "unity-base-text-field";
        public static readonly string textInputUssName = "unity-text-input";

        /// <summary>The element that takes focus and shows the text (Unity's TextInputBase).</summary>
        internal sealed class TextInput : TextElement
        {
            public TextInput()
            {
                name = textInputUssName;
                focusable = true;
            }

            internal override Vector2 MeasureOwnContent(float availableWidth)
            {
                var size = base.MeasureOwnContent(availableWidth);
                // An empty field is still one line tall.
                return new Vector2(size.x, Math.Max(size.y, resolvedStyle.fontSize * 1.3f));
            }
        }

        private sealed class Edition : ITextEdition
        {
            public string placeholder { get; set; } = string.Empty;
            public bool hidePlaceholderOnFocus { get; set; }
        }

        private readonly Edition m_Edition;

        protected TextInputBaseField(string label, int maxLength, char maskChar) : base(label, new TextInput())
        {
            AddToClassList(ussClassName);
            this.maxLength = maxLength;
            this.maskChar = maskChar;
            m_Edition = new Edition();
            // Focus goes to the inner input, as in Unity.
            delegatesFocus = true;
        }

        internal TextInput textInput { get { return (TextInput)visualInput; } }

        public ITextEdition textEdition { get { return m_Edition; } }
        public int maxLength { get; set; }
        public bool isReadOnly { get; set; }
        public bool isPasswordField { get; set; }
        public char maskChar { get; set; }

        public string text
        {
            get { return textInput.text; }
            protected set { textInput.text = value; }
        }

        public override void Focus()
        {
            if (delegatesFocus && textInput.canGrabFocus) textInput.Focus();
            else base.Focus();
        }
    }

    public class TextField : TextInputBaseField<string>
    {
        public new static readonly string ussClassName = "unity-text-field";

        public TextField() : this(null) { }
        public TextField(string label) : this(label, -1, false, false, '*') { }

        public TextField(string label, int maxLength, bool multiline, bool isPasswordField, char maskChar) : base(label, maxLength, maskChar)
        {
            AddToClassList(ussClassName);
            this.multiline = multiline;
            this.isPasswordField = isPasswordField;
            SetValueWithoutNotify(string.Empty);
        }

        public bool multiline { get; set; }

        public override string value
        {
            get { return base.value; }
            set { base.value = value ?? string.Empty; }
        }

        public override void SetValueWithoutNotify(string newValue)
        {
            base.SetValueWithoutNotify(newValue ?? string.Empty);
            // The inner input gets the raw value even for a password field, while Unity shows
            // maskChar in place of each character when isPasswordField is set.
            text = rawValue;
        }
    }
}
