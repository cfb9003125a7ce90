/*
 * Bundles one frame's weather inputs into a single value: time step, view centre and extent,
 * weather flags, intensity, ramp, wind, wetness and seed.
 */
using UnityEngine;
using FenleZo.Sim;

namespace FenleZo.Render.Weather
{
    public struct WeatherFrame
    {
        public float Dt;
        public float CenterX, CenterZ;
        public float ViewHalf;
        public float Reach;                     // ViewHalf*RAIN_REACH_K
        public bool IsRain, IsSnow, IsStorm;
        public float Intensity;
        public float RainRamp;
        public Vector2 WindDir;
        public float WindStrength;
        public float Wetness;
        public int Seed;
    }
}
