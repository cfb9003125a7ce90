// Stand-in for Unity's ParticleSystem and its modules (settings kept; Emit'd particles are counted until their lifetime passes in Time.time; nothing is simulated or drawn).
using System.Collections.Generic;

namespace UnityEngine
{
    [RequireComponent(typeof(ParticleSystemRenderer))]
    public class ParticleSystem : Component
    {
        // ---------- values shared by the module structs ----------

        public struct MinMaxCurve
        {
            private ParticleSystemCurveMode m_Mode;
            private float m_Min, m_Max, m_Mult;
            private AnimationCurve m_CurveMax;

            public MinMaxCurve(float constant) : this() { m_Mode = ParticleSystemCurveMode.Constant; m_Min = m_Max = constant; m_Mult = 1f; }
            public MinMaxCurve(float min, float max) : this() { m_Mode = ParticleSystemCurveMode.TwoConstants; m_Min = min; m_Max = max; m_Mult = 1f; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) : this() { m_Mode = ParticleSystemCurveMode.Curve; m_Mult = multiplier; m_CurveMax = curve; }

            public float constantMax { get { return m_Max; } set { m_Max = value; } }

            /// <summary>The value at normalised time t, lerp between the two bounds by lerpFactor.</summary>
            public float Evaluate(float time, float lerpFactor = 1f)
            {
                switch (m_Mode)
                {
                    case ParticleSystemCurveMode.TwoConstants: return Mathf.Lerp(m_Min, m_Max, lerpFactor);
                    case ParticleSystemCurveMode.Curve: return (m_CurveMax != null ? m_CurveMax.Evaluate(time) : 0f) * m_Mult;
                    default: return m_Max; // Constant
                }
            }

            public static implicit operator MinMaxCurve(float constant) { return new MinMaxCurve(constant); }
        }

        public struct MinMaxGradient
        {
            // Nothing reads a start colour back here, so none is kept.
            public MinMaxGradient(Color color) : this() { }
            public MinMaxGradient(Color min, Color max) : this() { }

            public static implicit operator MinMaxGradient(Color color) { return new MinMaxGradient(color); }
        }

        public struct EmitParams
        {
            internal bool hasPosition, hasVelocity, hasSize, hasLifetime, hasColor;
            private Vector3 m_Position, m_Velocity;
            private float m_Size, m_Lifetime;
            private Color32 m_Color;

            public Vector3 position { get { return m_Position; } set { m_Position = value; hasPosition = true; } }
            public Vector3 velocity { get { return m_Velocity; } set { m_Velocity = value; hasVelocity = true; } }
            public float startSize { get { return m_Size; } set { m_Size = value; hasSize = true; } }
            public float startLifetime { get { return m_Lifetime; } set { m_Lifetime = value; hasLifetime = true; } }
            public Color32 startColor { get { return m_Color; } set { m_Color = value; hasColor = true; } }
            public Vector3 rotation3D { get; set; }
            public Vector3 angularVelocity3D { get; set; }
        }

        internal sealed class MainData
        {
            public float duration = 5f;
            public bool loop = true;
            public bool playOnAwake = true;
            public MinMaxCurve startDelay = 0f;
            public MinMaxCurve startLifetime = 5f;
            public MinMaxCurve startSpeed = 5f;
            public MinMaxCurve startSize = 1f;
            public MinMaxCurve startRotation = 0f;
            public bool startRotation3D;
            public MinMaxGradient startColor = Color.white;
            public MinMaxCurve gravityModifier = 0f;
            public ParticleSystemSimulationSpace simulationSpace;
            public float simulationSpeed = 1f;
            public int maxParticles = 1000;
            public ParticleSystemCullingMode cullingMode;
        }

        internal sealed class ModuleData
        {
            public bool enabled;
            public float rateOverTime = 10f;
            public ParticleSystemShapeType shapeType = ParticleSystemShapeType.Cone;
            public Vector3 scale = Vector3.one;
            public MinMaxCurve x = 0f, y = 0f, z = 0f, size = 1f, strength = 1f;
            public ParticleSystemSimulationSpace space;
            public ParticleSystemNoiseQuality quality = ParticleSystemNoiseQuality.High;
            public float frequency = 0.5f;
            public MinMaxCurve scrollSpeed = 0f;
            public bool damping = true;
        }

        private readonly MainData m_Main = new MainData();
        private readonly ModuleData m_Emission = new ModuleData { enabled = true };
        private readonly ModuleData m_Shape = new ModuleData { enabled = true };
        private readonly ModuleData m_Velocity = new ModuleData();
        private readonly ModuleData m_Noise = new ModuleData();
        private readonly ModuleData m_Collision = new ModuleData();
        private readonly ModuleData m_Lights = new ModuleData();
        private readonly ModuleData m_Trails = new ModuleData();
        private readonly ModuleData m_SizeOverLifetime = new ModuleData();

        public struct MainModule
        {
            private readonly MainData d;
            internal MainModule(MainData d) { this.d = d; }
            public float duration { get { return d.duration; } set { d.duration = value; } }
            public bool loop { get { return d.loop; } set { d.loop = value; } }
            public bool playOnAwake { get { return d.playOnAwake; } set { d.playOnAwake = value; } }
            public MinMaxCurve startDelay { get { return d.startDelay; } set { d.startDelay = value; } }
            public MinMaxCurve startLifetime { get { return d.startLifetime; } set { d.startLifetime = value; } }
            public MinMaxCurve startSpeed { get { return d.startSpeed; } set { d.startSpeed = value; } }
            public MinMaxCurve startSize { get { return d.startSize; } set { d.startSize = value; } }
            public MinMaxCurve startRotation { get { return d.startRotation; } set { d.startRotation = value; } }
            public bool startRotation3D { get { return d.startRotation3D; } set { d.startRotation3D = value; } }
            public MinMaxGradient startColor { get { return d.startColor; } set { d.startColor = value; } }
            public MinMaxCurve gravityModifier { get { return d.gravityModifier; } set { d.gravityModifier = value; } }
            public ParticleSystemSimulationSpace simulationSpace { get { return d.simulationSpace; } set { d.simulationSpace = value; } }
            public float simulationSpeed { get { return d.simulationSpeed; } set { d.simulationSpeed = value; } }
            public int maxParticles { get { return d.maxParticles; } set { d.maxParticles = value; } }
            public ParticleSystemCullingMode cullingMode { get { return d.cullingMode; } set { d.cullingMode = value; } }
        }

        public struct EmissionModule
        {
            private readonly ModuleData d;
            internal EmissionModule(ModuleData d) { this.d = d; }
            public bool enabled { get { return d.enabled; } set { d.enabled = value; } }
            /// <summary>
            /// The setter keeps only the value's constantMax, so a rate given as two constants or
            /// as a curve reads back as a single constant, unlike Unity, which stores the whole
            /// MinMaxCurve.
            /// </summary>
            public MinMaxCurve rateOverTime { get { return d.rateOverTime; } set { d.rateOverTime = value.constantMax; } }
        }

        public struct ShapeModule
        {
            private readonly ModuleData d;
            internal ShapeModule(ModuleData d) { this.d = d; }
            public bool enabled { get { return d.enabled; } set { d.enabled = value; } }
            public ParticleSystemShapeType shapeType { get { return d.shapeType; } set { d.shapeType = value; } }
            public Vector3 scale { get { return d.scale; } set { d.scale = value; } }
        }

        public struct VelocityOverLifetimeModule
        {
            private readonly ModuleData d;
            internal VelocityOverLifetimeModule(ModuleData d) { this.d = d; }
            public bool enabled { get { return d.enabled; } set { d.enabled = value; } }
            public ParticleSystemSimulationSpace space { get { return d.space; } set { d.space = value; } }
            public MinMaxCurve x { get { return d.x; } set { d.x = value; } }
            public MinMaxCurve y { get { return d.y; } set { d.y = value; } }
            public MinMaxCurve z { get { return d.z; } set { d.z = value; } }
        }

        public struct NoiseModule
        {
            private readonly ModuleData d;
            internal NoiseModule(ModuleData d) { this.d = d; }
            public bool enabled { get { return d.enabled; } set { d.enabled = value; } }
            public ParticleSystemNoiseQuality quality { get { return d.quality; } set { d.quality = value; } }
            public MinMaxCurve strength { get { return d.strength; } set { d.strength = value; } }
            public float frequency { get { return d.frequency; } set { d.frequency = value; } }
            public MinMaxCurve scrollSpeed { get { return d.scrollSpeed; } set { d.scrollSpeed = value; } }
            public bool damping { get { return d.damping; } set { d.damping = value; } }
        }

        public struct CollisionModule
        {
            private readonly ModuleData d;
            internal CollisionModule(ModuleData d) { this.d = d; }
            public bool enabled { get { return d.enabled; } set { d.enabled = value; } }
        }

        public struct LightsModule
        {
            private readonly ModuleData d;
            internal LightsModule(ModuleData d) { this.d = d; }
            public bool enabled { get { return d.enabled; } set { d.enabled = value; } }
        }

        public struct TrailModule
        {
            private readonly ModuleData d;
            internal TrailModule(ModuleData d) { this.d = d; }
            public bool enabled { get { return d.enabled; } set { d.enabled = value; } }
        }

        public struct SizeOverLifetimeModule
        {
            private readonly ModuleData d;
            internal SizeOverLifetimeModule(ModuleData d) { this.d = d; }
            public bool enabled { get { return d.enabled; } set { d.enabled = value; } }
            public MinMaxCurve size { get { return d.size; } set { d.size = value; } }
        }

        public MainModule main => new MainModule(m_Main);
        public EmissionModule emission => new EmissionModule(m_Emission);
        public ShapeModule shape => new ShapeModule(m_Shape);
        public VelocityOverLifetimeModule velocityOverLifetime => new VelocityOverLifetimeModule(m_Velocity);
        public NoiseModule noise => new NoiseModule(m_Noise);
        public CollisionModule collision => new CollisionModule(m_Collision);
        public LightsModule lights => new LightsModule(m_Lights);
        public TrailModule trails => new TrailModule(m_Trails);
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule(m_SizeOverLifetime);

        // ---------- playback ----------

        /// <summary>Death times (Time.time) of the particles made by Emit.</summary>
        private readonly List<float> m_Deaths = new List<float>();

        /// <summary>Emit'd particles whose lifetime has not yet passed.</summary>
        public int particleCount
        {
            get
            {
                float now = Time.time;
                m_Deaths.RemoveAll(t => t <= now);
                return m_Deaths.Count;
            }
        }

        private IEnumerable<ParticleSystem> Systems(bool withChildren)
        {
            if (!withChildren) { yield return this; yield break; }
            foreach (var ps in gameObject.GetComponentsInChildren<ParticleSystem>(true)) yield return ps;
        }

        /// <summary>Nothing is simulated, so playing changes nothing here (Emit counts particles either way).</summary>
        public void Play() { Play(true); }
        public void Play(bool withChildren) { }

        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            foreach (var ps in Systems(withChildren))
                if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) ps.m_Deaths.Clear();
        }

        public void Clear(bool withChildren)
        {
            foreach (var ps in Systems(withChildren)) ps.m_Deaths.Clear();
        }

        public void Emit(EmitParams emitParams, int count)
        {
            // Only startLifetime is read from emitParams, and position, velocity, size, colour and
            // rotations are ignored. When startLifetime is not set, one lifetime is drawn from
            // main.startLifetime for the whole batch, whereas Unity draws one per particle. For
            // example, with two constants (1, 3) and Random.value 0.5, every particle in the batch
            // gets a lifetime of 2.
            float life = emitParams.hasLifetime ? emitParams.startLifetime : m_Main.startLifetime.Evaluate(0f, Random.value);
            for (int i = 0; i < count; i++) Add(life);
        }

        private void Add(float lifetime)
        {
            if (particleCount >= m_Main.maxParticles) return;
            m_Deaths.Add(Time.time + lifetime);
        }
    }

    public class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; } = ParticleSystemRenderMode.Billboard;
        public ParticleSystemSortMode sortMode { get; set; } = ParticleSystemSortMode.None;
        public ParticleSystemRenderSpace alignment { get; set; } = ParticleSystemRenderSpace.View;
        public Mesh mesh { get; set; }
        public float velocityScale { get; set; }
        public float lengthScale { get; set; } = 2f;
    }
}
