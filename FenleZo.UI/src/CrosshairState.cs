namespace FenleZo.UI
{
    /// <summary>조준선이 가리키는 대상 — 색만 바뀐다.</summary>
    public enum CrosshairState { None, Interact, Hostile, Interactable = Interact }
}
