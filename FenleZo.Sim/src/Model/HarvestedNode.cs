using System.Collections.Generic;
using FenleZo.Core;

namespace FenleZo.Sim
{
    /// <summary>베어 낸 자원 노드 기록 — 캔 시각(유닉스 ms)과 종류. 재생 시각 판정용.</summary>
    public struct HarvestedNode
    {
        public long Ts;
        public ResourceNodeType T;

        public HarvestedNode(long ts, ResourceNodeType t) { Ts = ts; T = t; }
    }
}
