// Stand-in for Unity's uGUI Dropdown (an option list and the chosen index; a change calls onValueChanged).
using System.Collections.Generic;
using UnityEngine.Events;

namespace UnityEngine.UI
{
    public class Dropdown : Selectable
    {
        public class OptionData
        {
            public OptionData() { }
            public OptionData(string text) { this.text = text; }

            public string text { get; set; }
        }

        public class DropdownEvent : UnityEvent<int> { }

        private List<OptionData> optionList = new List<OptionData>();
        private int v;

        public DropdownEvent onValueChanged { get; set; } = new DropdownEvent();

        public List<OptionData> options
        {
            get { return optionList; }
            set { optionList = value; }
        }

        /// <summary>Held within the options; an unchanged value or an empty list calls no listener.</summary>
        public int value
        {
            get { return v; }
            set { Set(value, true); }
        }

        private void Set(int input, bool sendCallback)
        {
            if (input == v || optionList.Count == 0) return;
            v = Mathf.Clamp(input, 0, optionList.Count - 1);
            if (sendCallback) onValueChanged.Invoke(v);
        }

        public void AddOptions(List<string> newOptions)
        {
            foreach (var text in newOptions) optionList.Add(new OptionData(text));
        }

        public void ClearOptions()
        {
            optionList.Clear();
            v = 0;
        }
    }
}
