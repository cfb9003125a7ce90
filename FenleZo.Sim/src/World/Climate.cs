using System;
using FenleZo.Core;

namespace FenleZo.Sim
{
    /// <summary>
    /// Calendar seasons and temperature. A year is four seasons of DAYS_PER_SEASON days starting
    /// with spring on day 0. Pure functions of the day, biome, weather and height.
    /// </summary>
    public static class Climate
    {
        const float DAYS_PER_SEASON = 7f;
        const float YEAR_DAYS = DAYS_PER_SEASON * 4f;
        /// <summary>Snow falls at or below this temperature (the same line Sim's climate phase uses).</summary>
        const float SNOW_LINE_C = 1.5f;
        const float SEA_LEVEL = 3f;

        // Indexed by BiomeType value: Grassland, Forest, Desert, Tundra, Volcanic, Swamp, Ruins, Water.
        static readonly BiomeClimate[] CLIMATES =
        {
            new BiomeClimate { MinC = 6f,   MaxC = 26f, SeasonAmp = 9f, AllowSnow = true },
            new BiomeClimate { MinC = 4f,   MaxC = 23f, SeasonAmp = 9f, AllowSnow = true },
            new BiomeClimate { MinC = 16f,  MaxC = 44f, SeasonAmp = 5f, AllowSnow = false },
            new BiomeClimate { MinC = -22f, MaxC = 6f,  SeasonAmp = 8f, AllowSnow = true },
            new BiomeClimate { MinC = 28f,  MaxC = 52f, SeasonAmp = 0f, AllowSnow = false },
            new BiomeClimate { MinC = 12f,  MaxC = 30f, SeasonAmp = 6f, AllowSnow = false },
            new BiomeClimate { MinC = 5f,   MaxC = 24f, SeasonAmp = 8f, AllowSnow = true },
            new BiomeClimate { MinC = 8f,   MaxC = 22f, SeasonAmp = 6f, AllowSnow = true },
        };

        /// <summary>
        /// Climate table of a biome; values outside the table read as Grassland. Whether seasons
        /// apply comes from the biome's definition (BiomeDefs), so the two never disagree.
        /// </summary>
        public static BiomeClimate Of(BiomeType biome)
        {
            int i = (int)biome;
            BiomeClimate c = i >= 0 && i < CLIMATES.Length ? CLIMATES[i] : CLIMATES[0];
            c.Seasonless = BiomeDefs.Get(biome).IgnoresSeasons;
            return c;
        }

        static double YearDay(float dayFloat)
        {
            double d = dayFloat % YEAR_DAYS;
            return d < 0 ? d + YEAR_DAYS : d;
        }

        public static Season SeasonAt(float dayFloat)
        {
            int s = (int)Math.Floor(YearDay(dayFloat) / DAYS_PER_SEASON);
            return (Season)Math.Min(3, Math.Max(0, s));
        }

        /// <summary>How far through the current season, 0 at its first moment to just under 1.</summary>
        public static float SeasonProgress(float dayFloat)
        {
            double d = YearDay(dayFloat);
            return (float)((d - Math.Floor(d / DAYS_PER_SEASON) * DAYS_PER_SEASON) / DAYS_PER_SEASON);
        }

        /// <summary>
        /// Yearly warmth curve: +1 in mid-summer, -1 in mid-winter, 0 in mid-spring and mid-autumn.
        /// </summary>
        public static float SeasonWarmth(float dayFloat)
        {
            // Mid-summer is 1.5 seasons into the year.
            double phase = (YearDay(dayFloat) - DAYS_PER_SEASON * 1.5) / YEAR_DAYS;
            return (float)Math.Cos(phase * Math.PI * 2);
        }

        /// <summary>
        /// Air temperature in °C: the biome's mean, a day/night swing from the ambient light
        /// (0..1), the seasonal swing, the weather, and a lapse with height above the sea (in
        /// terrain layers).
        /// </summary>
        public static float Temperature(BiomeType biome, float dayFloat, float ambient, WeatherKind kind, float intensity, float height)
        {
            BiomeClimate c = Of(biome);
            float mid = (c.MinC + c.MaxC) * 0.5f;
            float half = (c.MaxC - c.MinC) * 0.5f;
            float a = Math.Max(0f, Math.Min(1f, ambient));
            float t = mid + (a - 0.5f) * half;
            if (!c.Seasonless) t += SeasonWarmth(dayFloat) * c.SeasonAmp;
            float k = Math.Max(0f, Math.Min(1f, intensity));
            switch (kind)
            {
                case WeatherKind.Rain: t -= 3f * k; break;
                case WeatherKind.Storm: t -= 5f * k; break;
                case WeatherKind.Snow: t -= 7f * k; break;
                case WeatherKind.Fog: t -= 1.5f * k; break;
                default: t += 1f * a; break;
            }
            // Higher ground is colder: 1 °C per 4 layers above a low plain.
            float above = height - (SEA_LEVEL + 8f);
            if (above > 0) t -= above * 0.25f;
            return t;
        }

        /// <summary>Precipitation falls as snow here: the biome allows snow and it is cold enough.</summary>
        public static bool SnowsHere(BiomeType biome, float temperatureC)
        {
            return Of(biome).AllowSnow && temperatureC <= SNOW_LINE_C;
        }
    }

    /// <summary>
    /// Values outside the enum fall back to the spring label.
    /// </summary>
    public static class SeasonKo
    {
        public static string ToKorean(Season s)
        {
            switch (s)
            {
                case Season.Spring: return "봄";
                case Season.Summer: return "여름";
                case Season.Autumn: return "가을";
                case Season.Winter: return "겨울";
                default: return "봄";
            }
        }
    }
}
