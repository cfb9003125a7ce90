namespace FenleZo.Core
{
    /// <summary>길(폴리라인) 표시 기본값.</summary>
    public static class RoadVisual
    {
        /// <summary>길 브러시 기본 반경(타일). Sim 초기화(Sim.Update.cs)도 같은 값 1.12를 쓴다.</summary>
        public const float POLYLINE_DEFAULT_R = 1.12f;
    }
}
