namespace FenleZo.UI
{
    /// <summary>DecisionShortcuts 의 Y/N 대상 — 작은 결정 카드.</summary>
    public interface IDecisionPrompt
    {
        bool DecisionOpen { get; }
        int DecisionPriority { get; }
        DecisionScope DecisionScope { get; }
        void DecideYes();
        void DecideNo();
    }
}
