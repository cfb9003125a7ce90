/*
 * Serializable pair of category and item strings choosing an actor.
 */
namespace FenleZo.Render
{
    /// <summary>폴리퍼펙트 액터 선택(카테고리·아이템).</summary>
    [System.Serializable]
    public sealed class PolyActorPick
    {
        public string Category;
        public string Item;
    }
}
