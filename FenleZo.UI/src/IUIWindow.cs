namespace FenleZo.UI
{
    /// <summary>WindowStack 에 등록되는 완전한 창 — Esc 는 열린 창 중 Priority 가 가장 높은 것을 닫는다.</summary>
    public interface IUIWindow
    {
        bool IsOpen { get; }
        int Priority { get; }
        void Close();
    }
}
