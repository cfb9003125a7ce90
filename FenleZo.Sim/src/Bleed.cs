namespace FenleZo.Sim
{
    /// <summary>지속 피해 묶음 — TS `bleeds` 원소. Color는 null(미지정=렌더 기본값).</summary>
    public sealed class Bleed
    {
        /// <summary>
        /// Tag keys that identify the damage kind; compare against these constants rather than
        /// spelling the strings again.
        /// </summary>
        public const string TAG_FIRE = "fire";
        public const string TAG_POISON = "poison";
        public const string TAG_BLEED = "bleed";
        public float Dmg;
        public float T;            // 남은 초
        public float Iv;           // 틱 간격
        public float Acc;          // 틱 누적
        /// <summary>
        /// Null leaves the render default in place.
        /// </summary>
        public int? Color;
        public string Icon;        // 상태 팝업 아이콘
        public bool Poison;
    }
}
