using System.Collections.Generic;
using FenleZo.Core;

namespace FenleZo.Sim
{
    /// <summary>가공 요청 대기열 한 칸(Sim.ProcQueue — 지금은 만들고 비우기만 한다).</summary>
    public class ProcQueueItem
    {
    }

    /// <summary>지연 발동 스킬 — 투사체가 닿는 시각(Delay 초 뒤)에 대상 몬스터 id에게 발동.</summary>
    public class PendingProc
    {
        public int TargetId;
        public string Id;
        public float Pow;
        public float Delay;
    }
}
