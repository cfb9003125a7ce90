using System.Collections.Generic;
using FenleZo.Core;

namespace FenleZo.Sim
{
    /// <summary>제재소·제련소 자동 가공 한 줄 — 입력 n개 → 출력 m개.</summary>
    public class AutoProcess
    {
        public string In;
        public int InN;
        public string Out;
        public int OutN;

        public AutoProcess(string inKey, int inN, string outKey, int outN) { In = inKey; InN = inN; Out = outKey; OutN = outN; }
    }
}
