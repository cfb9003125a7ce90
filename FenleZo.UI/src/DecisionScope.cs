namespace FenleZo.UI
{
    /// <summary>Y/N 단축키가 어느 화면의 결정 카드에 가는지 — 게임 중, 메인 메뉴, 또는 지금 보이는 곳.</summary>
    public enum DecisionScope { Game, MainMenu, Visible }
}
