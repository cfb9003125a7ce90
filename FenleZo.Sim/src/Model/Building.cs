using System.Collections.Generic;
using FenleZo.Core;

namespace FenleZo.Sim
{
    /// <summary>배치된 건물 하나 — 타입·칸 좌표와 내구·공사·제작/가공 대기열 상태.</summary>
    public class Building : ICraftHost
    {
        public string Type;
        public string Name;
        public float Gx, Gy;
        public float? BornAt;                 // 배치 시각(오염 성장 애니메이션)
        public bool Starter;                  // 기본 제공 건물 — 회수 불가
        public List<Vec2> Path;               // 경로형 울타리·도로의 점들
        public bool Open;                     // 문이 열려 있는가
        public float? Hp, MaxHp;
        public float? HitAt;                  // 마지막으로 맞은 시각
        public float? Cprog, Ctot;            // 공사 진행도(0~1)·총 공사 시간(초), null = 완공
        public float? Footprint;              // 풋프린트 반폭(없으면 0.5)
        public float? Hmul, Tmul;             // 울타리 높이·두께 배율
        public string BlueprintId;
        public float Facing;
        public int? Capacity;                 // 집 침상 수(블루프린트 집)
        public string Seed;                   // 밭에 심은 작물 id
        public float? SeededAt;
        public bool? LampOn;                  // null = 켜짐
        public List<CraftJob> Jobs { get; set; }
        public List<ProcJob> ProcJobs;
        public Dictionary<string, int> Output { get; set; }
        public List<ToolItem> ToolPool;       // 대장간에 맡긴 도구
        public float? Burning;                // 불타는 정도(0~1), null = 불 없음
        public float? Flam;                   // 가연성 캐시
        public float? Aim;                    // 포탑 조준각
        public float BombCd, TeslaCd, TurretCd;
    }
}
