using System.Collections.Generic;
using FenleZo.Core;

namespace FenleZo.Sim
{
    /// <summary>대장간에 맡겨 둔 도구 하나 — 아이템 키와 내구.</summary>
    public class ToolItem
    {
        public string Key;
        public float Dur;
        public float DurMax;

        public ToolItem() { }
        public ToolItem(string key, float dur, float durMax) { Key = key; Dur = dur; DurMax = durMax; }
    }

    /// <summary>일꾼이 대장간에서 빌려 든 도구.</summary>
    public class ToolLoan
    {
        public string Key;
        public float Dur;
        public float DurMax;
    }
}
