using System.Collections.Generic;
using FenleZo.Core;

namespace FenleZo.Sim
{
    /// <summary>The current weather: its kind, strength 0..1 and seconds left.</summary>
    public class WeatherState
    {
        public WeatherKind Kind;
        public float Intensity;
        public float Remaining;
    }

    /// <summary>
    /// How a weather kind changes monsters: aggro radius and move speed multipliers, and the extra
    /// spawn chance (SimDefs.WEATHER_MODS, one per WeatherKind).
    /// </summary>
    public readonly struct WeatherMod
    {
        public readonly float AggroMul;
        public readonly float SpeedMul;
        public readonly float SpawnBonus;
        public WeatherMod(float aggroMul, float speedMul, float spawnBonus) { AggroMul = aggroMul; SpeedMul = speedMul; SpawnBonus = spawnBonus; }
    }

    /// <summary>A running world event and the day float it ends on.</summary>
    public class WorldEvent
    {
        public WorldEventKind Kind;
        public float EndDay;
    }

    /// <summary>A tornado. Tornadoes are switched off in the native sim (Sim.TORNADO_DISABLED).</summary>
    public class Tornado { }
}
