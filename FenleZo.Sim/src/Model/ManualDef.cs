using System.Collections.Generic;

namespace FenleZo.Sim
{
    /// <summary>수작업 건물 정의 — 이름·비용·해금 단계와 종류 플래그(울타리·도로·문·전선·전력).</summary>
    public class ManualDef
    {
        public string Name;
        public Dictionary<string, int> Cost = new Dictionary<string, int>();
        public int MinTier;                   // 0 = 1단계
        public bool NeedWorkbench;            // 작업대가 있어야 지을 수 있음
        public bool Zone;                     // 거점 영역 안에서만
        public bool Fence, Road, Door, Wire, Dirt;
        public int Power;                     // 발전기 출력(0 = 발전기 아님)
        public bool Consumer;                 // 전력 소비(램프)
        public float? Hp;                     // 내구(경로형은 한 칸당)
        public PathPaint Paint;               // 지형 경로 페인트 종류(None = 아님)
        public bool PaintErase;               // 경로 지우개
        public FarmPaint FarmPaint;           // 밭 칠하기/지우기
    }
}
