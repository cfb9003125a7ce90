// Stand-in for Unity's Physics and SimulationMode (settings and the layer-collision matrix are kept; Simulate solves nothing).
using System;

namespace UnityEngine
{
    public enum SimulationMode { FixedUpdate = 0, Script = 2 }

    public static class Physics
    {
        /// <summary>Bit b of row a set means layers a and b ignore each other.</summary>
        private static readonly uint[] s_Ignore = new uint[32];

        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);
        public static SimulationMode simulationMode { get; set; } = SimulationMode.FixedUpdate;
        public static bool autoSyncTransforms { get; set; }
        public static int defaultSolverIterations { get; set; } = 6;
        public static int defaultSolverVelocityIterations { get; set; } = 1;
        public static float sleepThreshold { get; set; } = 0.005f;
        public static float bounceThreshold { get; set; } = 2f;
        public static float defaultContactOffset { get; set; } = 0.01f;
        public static bool reuseCollisionCallbacks { get; set; } = true;
        public static bool queriesHitTriggers { get; set; } = true;
        public static bool queriesHitBackfaces { get; set; }

        public static void IgnoreLayerCollision(int layer1, int layer2, bool ignore = true)
        {
            if (layer1 < 0 || layer1 > 31 || layer2 < 0 || layer2 > 31) throw new ArgumentException("Layer numbers must be between 0 and 31.");
            if (ignore) { s_Ignore[layer1] |= 1u << layer2; s_Ignore[layer2] |= 1u << layer1; }
            else { s_Ignore[layer1] &= ~(1u << layer2); s_Ignore[layer2] &= ~(1u << layer1); }
        }

        /// <summary>No solver runs here: bodies keep the poses and velocities they were given.</summary>
        public static void Simulate(float step) { }

        public static void SyncTransforms() { }
    }
}
