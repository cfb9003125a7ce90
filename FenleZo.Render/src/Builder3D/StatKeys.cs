namespace FenleZo.Render.Builder3D
{
    /// <summary>Vehicle stat keys of a builder doc (movement speed, acceleration, gravity).</summary>
    public static class StatKeys
    {
        public const string MoveSpeed = "move_speed";
        public const string Accel = "accel";
        public const string Grav = "grav";
    }

    /// <summary>Car-deck stat keys of a builder doc (ride comfort, stability, engine power).</summary>
    public static class CarDeck
    {
        public const string Comfort = "comfort";
        public const string Stability = "stability";
        public const string Power = "power";
    }
}
