namespace FenleZo.Core
{
    /// <summary>Shared combat timings and float-text colours (Sim.Combat.cs imports it with using static).</summary>
    public static class GameConstants
    {
        /// <summary>Default seconds a knockdown keeps the player down.</summary>
        public const float PUSH_RING_T = 0.6f;
        /// <summary>Seconds the player spends in the air when launched.</summary>
        public const float LAUNCH_DUR = 0.9f;

        /// <summary>0xRRGGBB colours for float texts, hit chips and weapon glow.</summary>
        public static class Col
        {
            /// <summary>Accent (amber) for stuns, knockdowns and weapon glow.</summary>
            public const int A7 = 0xFFB347;
            /// <summary>Plain text.</summary>
            public const int Txt = 0xF2F4F8;
            /// <summary>Grey fallback tint of a monster without its own colour.</summary>
            public const int M5 = 0xB0B8C4;
        }
    }
}
