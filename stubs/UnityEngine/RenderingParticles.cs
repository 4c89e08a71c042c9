// Stand-in for UnityEngine.ParticleSystem: takes its module settings; nothing is simulated or drawn.
namespace UnityEngine {
public enum ParticleSystemSimulationSpace { World = 1 }
public enum ParticleSystemShapeType { Sphere = 0 }

// Modules are structs, as in Unity; nothing reads their settings back, so they keep none.
public sealed class ParticleSystem : Component {
    public struct MainModule {
        public bool loop { set { } }
        public bool playOnAwake { set { } }
        public float startDelayMultiplier { set { } }
        public ParticleSystemSimulationSpace simulationSpace { set { } }
    }

    public struct ShapeModule {
        public bool enabled { set { } }
        public ParticleSystemShapeType shapeType { set { } }
        public float radius { set { } }
        public Vector3 position { set { } }
        public Vector3 rotation { set { } }
        public Vector3 scale { set { } }
    }

    public struct EmissionModule {
        public bool enabled { set { } }
        public float rateOverTimeMultiplier { set { } }
    }

    public MainModule main => new MainModule();
    public ShapeModule shape => new ShapeModule();
    public EmissionModule emission => new EmissionModule();

    public void Play() { }
    public void Play(bool withChildren) { }
    public void Stop() { }
    public void Clear() { }
    public void Clear(bool withChildren) { }
    public void Emit(int count) { }
}
}
