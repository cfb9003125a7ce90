using FenleZo.Core;

namespace FenleZo.World
{
    /// <summary>
    /// A ground hazard (e.g. a poison pool): a circle of radius R at (X, Y) that hurts the player
    /// standing in it by Dps per second and slows them by the fraction Slow. T counts down from
    /// MaxT in seconds and the hazard is removed at 0. Color is 0xRRGGBB for the ground decal.
    /// A class, so Sim's countdown on a list entry sticks.
    /// </summary>
    public sealed class Hazard
    {
        public float X, Y;
        public float R;
        public float Dps;
        public float Slow;
        public float T, MaxT;
        public int Color;
    }

    /// <summary>Where to fish: stand on the land tile Stand and cast at the water tile Target.</summary>
    public sealed class FishingSpot
    {
        public Vec2 Stand;
        public Vec2 Target;
    }
}
