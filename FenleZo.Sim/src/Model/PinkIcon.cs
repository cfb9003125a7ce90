using System.Collections.Generic;
using FenleZo.Core;

namespace FenleZo.Sim
{
    /// <summary>행동 기록에 쓰는 몬스터 처치 아이콘.</summary>
    public static class PinkIcon
    {
        public const string Warrior = "⚔️";
        public const string Archer = "🏹";
    }
}
