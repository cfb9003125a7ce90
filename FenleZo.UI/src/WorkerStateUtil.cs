using FenleZo.Sim;

namespace FenleZo.UI
{
    /// <summary>일꾼 상태의 짧은 키 — 생각 문구가 없을 때 카드에 대신 쓴다.</summary>
    public static class WorkerStateUtil
    {
        public static string ToKey(WorkerState s) => s switch
        {
            WorkerState.ToNode => "to_node",
            WorkerState.Gather => "gather",
            WorkerState.ToHome => "to_home",
            WorkerState.Down => "down",
            WorkerState.Fleeing => "fleeing",
            _ => "idle",
        };
    }
}
