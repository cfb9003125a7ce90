// Stand-in for Unity's uGUI InputField (keeps its text; a change calls onValueChanged).
using UnityEngine.Events;

namespace UnityEngine.UI
{
    public class InputField : Selectable
    {
        public class OnChangeEvent : UnityEvent<string> { }

        private string t = "";

        public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();

        public string text
        {
            get { return t; }
            set
            {
                string newText = value ?? "";
                if (t == newText) return;
                t = newText;
                onValueChanged.Invoke(t);
            }
        }
    }
}
