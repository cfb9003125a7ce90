namespace FenleZo.World
{
    /// <summary>World-space constants the water views share.</summary>
    public static class Constants
    {
        /// <summary>Y of the drawn sea surface (WaterRoot publishes the same value as _RF_WaterY).</summary>
        public const float WATER_SURFACE = 0.355f;
    }
}
