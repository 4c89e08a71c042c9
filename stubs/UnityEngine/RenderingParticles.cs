// Stand-in for UnityEngine.ParticleSystem: keeps its module settings; nothing is simulated or drawn.
namespace UnityEngine {
public enum ParticleSystemSimulationSpace { World }
public enum ParticleSystemShapeType { Sphere }

// Modules are structs that write through to their system, as in Unity.
public sealed class ParticleSystem : Component {
    public struct MainModule {
        readonly ParticleSystem m_ParticleSystem;
        internal MainModule(ParticleSystem particleSystem) { m_ParticleSystem = particleSystem; }
        public bool loop { get => m_ParticleSystem.m_Loop; set => m_ParticleSystem.m_Loop = value; }
        public bool playOnAwake { get => m_ParticleSystem.m_PlayOnAwake; set => m_ParticleSystem.m_PlayOnAwake = value; }
        public float startDelayMultiplier { get => m_ParticleSystem.m_StartDelay; set => m_ParticleSystem.m_StartDelay = value; }
        public ParticleSystemSimulationSpace simulationSpace { get => m_ParticleSystem.m_SimulationSpace; set => m_ParticleSystem.m_SimulationSpace = value; }
    }

    public struct ShapeModule {
        readonly ParticleSystem m_ParticleSystem;
        internal ShapeModule(ParticleSystem particleSystem) { m_ParticleSystem = particleSystem; }
        public bool enabled { get => m_ParticleSystem.m_ShapeEnabled; set => m_ParticleSystem.m_ShapeEnabled = value; }
        public ParticleSystemShapeType shapeType { get => m_ParticleSystem.m_ShapeType; set => m_ParticleSystem.m_ShapeType = value; }
        public float radius { get => m_ParticleSystem.m_Radius; set => m_ParticleSystem.m_Radius = value; }
        public Vector3 position { get => m_ParticleSystem.m_ShapePosition; set => m_ParticleSystem.m_ShapePosition = value; }
        public Vector3 rotation { get => m_ParticleSystem.m_ShapeRotation; set => m_ParticleSystem.m_ShapeRotation = value; }
        public Vector3 scale { get => m_ParticleSystem.m_ShapeScale; set => m_ParticleSystem.m_ShapeScale = value; }
    }

    public struct EmissionModule {
        readonly ParticleSystem m_ParticleSystem;
        internal EmissionModule(ParticleSystem particleSystem) { m_ParticleSystem = particleSystem; }
        public bool enabled { get => m_ParticleSystem.m_EmissionEnabled; set => m_ParticleSystem.m_EmissionEnabled = value; }
        public float rateOverTimeMultiplier { get => m_ParticleSystem.m_Rate; set => m_ParticleSystem.m_Rate = value; }
    }

    float m_StartDelay, m_Radius, m_Rate;
    bool m_Loop, m_PlayOnAwake, m_ShapeEnabled, m_EmissionEnabled;
    ParticleSystemSimulationSpace m_SimulationSpace;
    ParticleSystemShapeType m_ShapeType;
    Vector3 m_ShapePosition, m_ShapeRotation, m_ShapeScale;

    public MainModule main => new MainModule(this);
    public ShapeModule shape => new ShapeModule(this);
    public EmissionModule emission => new EmissionModule(this);

    /// <summary>
    /// Play, Stop, Clear and Emit have empty bodies here, so no particle is ever simulated or
    /// spawned. In Unity, Play starts the simulation and Emit(count) spawns that many particles at
    /// once.
    /// </summary>
    public void Play() { }
    public void Play(bool withChildren) { }
    public void Stop() { }
    public void Clear() { }
    public void Clear(bool withChildren) { }
    public void Emit(int count) { }
}
}
