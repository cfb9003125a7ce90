// Stand-in for Unity's particle-system enums (kept as set; no particles are simulated or drawn).
namespace UnityEngine
{
    public enum ParticleSystemSimulationSpace { World = 1 }

    public enum ParticleSystemRenderMode { Billboard = 0, Stretch = 1, Mesh = 4 }

    public enum ParticleSystemCullingMode { PauseAndCatchup = 1 }

    public enum ParticleSystemSortMode { None = 0 }

    public enum ParticleSystemNoiseQuality { Medium = 1, High = 2 }

    public enum ParticleSystemShapeType { Cone = 4, Box = 5 }

    public enum ParticleSystemRenderSpace { View = 0 }

    public enum ParticleSystemStopBehavior { StopEmittingAndClear = 0 }

    public enum ParticleSystemCurveMode { Constant = 0, Curve = 1, TwoConstants = 3 }
}
