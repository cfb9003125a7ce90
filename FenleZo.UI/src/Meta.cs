/*
 * Holds one item's display data: the constructor fixes name, icon, rarity, category and
 * description as readonly fields, while Line, Atk, Def and Slot stay null or zero until set
 * afterwards.
 */
namespace FenleZo.UI
{
    /// <summary>ItemMeta 한 항목 — 이름·아이콘·희귀도·카테고리·설명(+무기 계열/공격, 방어구 방어/부위).</summary>
    public sealed class Meta
    {
        public readonly string N;
        public readonly string I;
        public readonly int R;
        public readonly string Cat;
        public readonly string Desc;
        public string Line;
        public float Atk;
        public float Def;
        public string Slot;

        public Meta(string n, string i, int r, string cat, string d)
        {
            N = n; I = i; R = r; Cat = cat; Desc = d;
        }
    }
}
