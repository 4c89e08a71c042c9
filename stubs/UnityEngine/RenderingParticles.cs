// Stand-in for UnityEngine.ParticleSystem: keeps its module settings and counts live particles on the engine clock; nothing is simulated or drawn.
using System;

namespace UnityEngine {
public enum ParticleSystemSimulationSpace { Local = 0, World = 1, Custom = 2 }
public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5, Mesh = 6, ConeVolume = 8, Circle = 10, SingleSidedEdge = 12, MeshRenderer = 13, SkinnedMeshRenderer = 14, BoxShell = 15, BoxEdge = 16, Donut = 17, Rectangle = 18, Sprite = 19, SpriteRenderer = 20 }
public enum ParticleSystemStopBehavior { StopEmittingAndClear = 0, StopEmitting = 1 }

public sealed class ParticleSystemRenderer : Renderer { }

// Modules are structs that write through to their system, as in Unity; adding one adds its renderer.
[RequireComponent(typeof(ParticleSystemRenderer))]
public sealed class ParticleSystem : Component {
    public struct MainModule {
        readonly ParticleSystem m_ParticleSystem;
        internal MainModule(ParticleSystem particleSystem) { m_ParticleSystem = particleSystem; }
        public float duration { get => m_ParticleSystem.m_Duration; set => m_ParticleSystem.m_Duration = Math.Max(0.05f, value); }
        public bool loop { get => m_ParticleSystem.m_Loop; set => m_ParticleSystem.m_Loop = value; }
        public bool playOnAwake { get => m_ParticleSystem.m_PlayOnAwake; set => m_ParticleSystem.m_PlayOnAwake = value; }
        public float startDelayMultiplier { get => m_ParticleSystem.m_StartDelay; set => m_ParticleSystem.m_StartDelay = Math.Max(0f, value); }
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
        public float rateOverTimeMultiplier { get => m_ParticleSystem.m_Rate; set => m_ParticleSystem.m_Rate = Math.Max(0f, value); }
    }

    float m_Duration = 5f, m_StartDelay, m_Radius = 1f, m_Rate = 10f;
    bool m_Loop = true, m_PlayOnAwake = true, m_ShapeEnabled = true, m_EmissionEnabled = true;
    ParticleSystemSimulationSpace m_SimulationSpace;
    ParticleSystemShapeType m_ShapeType = ParticleSystemShapeType.Cone;
    Vector3 m_ShapePosition, m_ShapeRotation, m_ShapeScale = Vector3.one;

    // Runtime: emission runs from m_EmitFrom for the duration (or while looping) until stopped; bursts
    // come from Emit. Arrays are replaced, not written in place.
    bool m_Playing;
    float m_EmitFrom, m_StoppedAt = float.NegativeInfinity;
    float[] m_BurstTimes = Array.Empty<float>();
    int[] m_BurstCounts = Array.Empty<int>();

    public MainModule main => new MainModule(this);
    public ShapeModule shape => new ShapeModule(this);
    public EmissionModule emission => new EmissionModule(this);

    static float Now => Time.time;
    float EmitUntil => Math.Min(m_StoppedAt, m_Loop ? float.PositiveInfinity : m_EmitFrom + m_Duration);

    public bool isEmitting => m_Playing && Now < EmitUntil;

    void Awake() { if (m_PlayOnAwake) PlaySelf(); }

    ParticleSystem[] Targets(bool withChildren) => withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this };

    public void Play() => Play(true);
    public void Play(bool withChildren) { foreach (ParticleSystem system in Targets(withChildren)) system.PlaySelf(); }

    void PlaySelf() {
        if (!gameObject.activeInHierarchy || isEmitting) return;
        m_Playing = true;
        m_EmitFrom = Now + m_StartDelay;
        m_StoppedAt = float.PositiveInfinity;
    }

    public void Stop() => Stop(true, ParticleSystemStopBehavior.StopEmitting);
    public void Stop(bool withChildren) => Stop(withChildren, ParticleSystemStopBehavior.StopEmitting);
    public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior) {
        foreach (ParticleSystem system in Targets(withChildren)) {
            system.m_Playing = false;
            system.m_StoppedAt = Math.Min(system.EmitUntil, Now);
            if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) system.ClearSelf();
        }
    }

    public void Clear() => Clear(true);
    public void Clear(bool withChildren) { foreach (ParticleSystem system in Targets(withChildren)) system.ClearSelf(); }

    void ClearSelf() {
        m_BurstTimes = Array.Empty<float>();
        m_BurstCounts = Array.Empty<int>();
    }

    public void Emit(int count) {
        if (count <= 0) return;
        var times = new float[m_BurstTimes.Length + 1];
        var counts = new int[m_BurstCounts.Length + 1];
        Array.Copy(m_BurstTimes, times, m_BurstTimes.Length);
        Array.Copy(m_BurstCounts, counts, m_BurstCounts.Length);
        times[times.Length - 1] = Now;
        counts[counts.Length - 1] = count;
        m_BurstTimes = times;
        m_BurstCounts = counts;
    }
}
}
