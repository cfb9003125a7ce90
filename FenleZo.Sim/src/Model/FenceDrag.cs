using System.Collections.Generic;

namespace FenleZo.Sim
{
    /// <summary>울타리 편집 결과 — 추가로 쓸 재료(Spend)와 돌려받을 재료(Refund).</summary>
    public class FenceCost
    {
        public Dictionary<string, int> Spend = new Dictionary<string, int>();
        public Dictionary<string, int> Refund = new Dictionary<string, int>();
    }

    /// <summary>울타리 점(핸들) 하나를 끄는 중 — 점 번호, 현재 위치, 원래 위치.</summary>
    public class FenceDrag
    {
        public int Idx;
        public float X, Y;
        public float Ox, Oy;
    }

    /// <summary>선택한 울타리 전체를 옮기는 중 — 미리보기 오프셋.</summary>
    public class FenceMoveDrag
    {
        public float Dx, Dy;
    }

    /// <summary>울타리 높이 배율을 끄는 중 — 시작값과 미리보기값.</summary>
    public class FenceHeightDrag
    {
        public float Start;
        public float Preview;
    }
}
