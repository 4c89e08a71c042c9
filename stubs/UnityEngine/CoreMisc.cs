// Stand-in for the engine's utility types (Debug, Application, Resources, LayerMask, Cursor, Input, attributes, AnimationCurve, events, scenes, Input System): the real engine can't be had here.
using System;
using System.Collections.Generic;
using UnityEngine.SceneManagement;

namespace UnityEngine {
public enum LogType { Error, Assert, Warning, Log, Exception }

public static class Debug {
    static void Write(LogType type, string message, Object context) {
        string text = context != null ? message + " (" + context.name + ")" : message;
        if (type == LogType.Log) Console.WriteLine(text);
        else Console.Error.WriteLine(type + ": " + text);
        Application.Raise(message, type == LogType.Exception ? Environment.StackTrace : "", type);
    }
    public static void Log(object message) => Write(LogType.Log, message?.ToString() ?? "Null", null);
    public static void Log(object message, Object context) => Write(LogType.Log, message?.ToString() ?? "Null", context);
    public static void LogFormat(string format, params object[] args) => Write(LogType.Log, string.Format(format, args), null);
    public static void LogWarning(object message) => Write(LogType.Warning, message?.ToString() ?? "Null", null);
    public static void LogWarning(object message, Object context) => Write(LogType.Warning, message?.ToString() ?? "Null", context);
    public static void LogWarningFormat(string format, params object[] args) => Write(LogType.Warning, string.Format(format, args), null);
    public static void LogError(object message) => Write(LogType.Error, message?.ToString() ?? "Null", null);
    public static void LogError(object message, Object context) => Write(LogType.Error, message?.ToString() ?? "Null", context);
    public static void LogErrorFormat(string format, params object[] args) => Write(LogType.Error, string.Format(format, args), null);
    public static void LogException(Exception exception) => LogException(exception, null);
    public static void LogException(Exception exception, Object context) => Write(LogType.Exception, exception.ToString(), context);
}

public static class Application {
    public delegate void LogCallback(string condition, string stackTrace, LogType type);
    public static event LogCallback logMessageReceived;
    public static bool isPlaying => true;
    internal static void Raise(string condition, string stackTrace, LogType type) => logMessageReceived?.Invoke(condition, stackTrace, type);
    internal static void ResetAll() {
        Cursor.lockState = CursorLockMode.None;
        Cursor.visible = true;
        InputSystem.Keyboard.current = new InputSystem.Keyboard();
        InputSystem.Mouse.current = new InputSystem.Mouse();
    }
}

public static class Resources {
    public static T[] FindObjectsOfTypeAll<T>() where T : Object {
        var all = Object.FindAll(typeof(T), true, true);
        var result = new T[all.Count];
        for (int i = 0; i < result.Length; i++) result[i] = (T)all[i];
        return result;
    }
    public static Object[] FindObjectsOfTypeAll(Type type) => Object.FindAll(type, true, true).ToArray();
}

public struct LayerMask {
    static readonly string[] s_Names = {
        "Default", "TransparentFX", "Ignore Raycast", "Player", "Water", "UI", "Props", "HelmetVisor",
        "Room", "InteractableObject", "Foliage", "Colliders", "PhysicsObject", "Triggers", "MapRadar", "NavigationSurface",
        "RoomLight", "Anomaly", "LineOfSight", "Enemies", "PlayerRagdoll", "MapHazards", "ScanNode", "EnemiesNotRendered",
        "MiscLevelGeometry", "Terrain", "PlaceableShipObjects", "PlacementBlocker", "Railing", "DecalStickableSurface", "", ""
    };
    int m_Mask;
    public int value { get => m_Mask; set => m_Mask = value; }
    public static implicit operator int(LayerMask mask) => mask.m_Mask;
    public static implicit operator LayerMask(int intVal) => new LayerMask { m_Mask = intVal };
    public static string LayerToName(int layer) => layer >= 0 && layer < 32 ? s_Names[layer] : "";
    public static int NameToLayer(string layerName) {
        if (string.IsNullOrEmpty(layerName)) return -1;
        return Array.IndexOf(s_Names, layerName);
    }
    public static int GetMask(params string[] layerNames) {
        int mask = 0;
        foreach (string n in layerNames) { int l = NameToLayer(n); if (l >= 0) mask |= 1 << l; }
        return mask;
    }
}

public enum CursorLockMode { None, Locked, Confined }

public static class Cursor {
    public static CursorLockMode lockState { get; set; }
    public static bool visible { get; set; } = true;
}

public enum KeyCode {
    None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
    Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
    A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
    Delete = 127, UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
    F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
    RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
    Mouse0 = 323, Mouse1, Mouse2
}

// The legacy input manager is switched off, as when only the Input System package is active.
public static class Input {
    static InvalidOperationException Off() => new InvalidOperationException("You are trying to read Input using the UnityEngine.Input class, but you have switched active Input handling to Input System package in Player Settings.");
    public static bool GetKeyDown(KeyCode key) => throw Off();
}

public class UnityException : Exception {
    public UnityException() : base("A Unity Runtime error occurred!") { }
    public UnityException(string message) : base(message) { }
    public UnityException(string message, Exception innerException) : base(message, innerException) { }
}

[AttributeUsage(AttributeTargets.Class)]
public sealed class DefaultExecutionOrder : Attribute {
    public DefaultExecutionOrder(int order) { this.order = order; }
    public int order { get; }
}
[AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }
[AttributeUsage(AttributeTargets.Field)] public sealed class SerializeReference : Attribute { }
[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
public sealed class RequireComponent : Attribute {
    internal readonly Type m_Type0, m_Type1, m_Type2;
    public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; }
    public RequireComponent(Type requiredComponent, Type requiredComponent2) { m_Type0 = requiredComponent; m_Type1 = requiredComponent2; }
    public RequireComponent(Type requiredComponent, Type requiredComponent2, Type requiredComponent3) { m_Type0 = requiredComponent; m_Type1 = requiredComponent2; m_Type2 = requiredComponent3; }
}

public struct AnimatorStateInfo {
    internal int m_Hash, m_FullPath;
    internal float m_Time, m_Length;
    public int shortNameHash => m_Hash;
    public int fullPathHash => m_FullPath;
    public int nameHash => m_FullPath;
    public float normalizedTime => m_Time;
    public float length => m_Length;
    public float speed => 1f;
    public bool loop => false;
    public bool IsName(string name) => Animator.StringToHash(name) == m_Hash || Animator.StringToHash(name) == m_FullPath;
}

// Keeps parameters and the state last played; it animates nothing.
public class Animator : Behaviour {
    readonly Dictionary<int, float> m_Floats = new Dictionary<int, float>();
    readonly Dictionary<int, int> m_Ints = new Dictionary<int, int>();
    readonly Dictionary<int, bool> m_Bools = new Dictionary<int, bool>();
    readonly Dictionary<int, int> m_States = new Dictionary<int, int>();
    public float speed { get; set; } = 1f;
    public bool applyRootMotion { get; set; }
    public bool keepAnimatorStateOnDisable { get; set; }
    public int layerCount => 1;

    public static int StringToHash(string name) {
        uint crc = 0xFFFFFFFFu;
        foreach (byte b in System.Text.Encoding.UTF8.GetBytes(name ?? "")) {
            crc ^= b;
            for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320u : crc >> 1;
        }
        return (int)~crc;
    }
    public void SetFloat(string name, float value) => m_Floats[StringToHash(name)] = value;
    public void SetFloat(int id, float value) => m_Floats[id] = value;
    public float GetFloat(string name) => GetFloat(StringToHash(name));
    public float GetFloat(int id) => m_Floats.TryGetValue(id, out float v) ? v : 0f;
    public void SetInteger(string name, int value) => m_Ints[StringToHash(name)] = value;
    public void SetInteger(int id, int value) => m_Ints[id] = value;
    public int GetInteger(string name) => GetInteger(StringToHash(name));
    public int GetInteger(int id) => m_Ints.TryGetValue(id, out int v) ? v : 0;
    public void SetBool(string name, bool value) => m_Bools[StringToHash(name)] = value;
    public void SetBool(int id, bool value) => m_Bools[id] = value;
    public bool GetBool(string name) => GetBool(StringToHash(name));
    public bool GetBool(int id) => m_Bools.TryGetValue(id, out bool v) && v;
    public void SetTrigger(string name) => m_Bools[StringToHash(name)] = true;
    public void SetTrigger(int id) => m_Bools[id] = true;
    public void ResetTrigger(string name) => m_Bools[StringToHash(name)] = false;
    public void ResetTrigger(int id) => m_Bools[id] = false;
    public void Play(string stateName, int layer = -1, float normalizedTime = float.NegativeInfinity) => Play(StringToHash(stateName), layer, normalizedTime);
    public void Play(int stateNameHash, int layer = -1, float normalizedTime = float.NegativeInfinity) => m_States[Math.Max(0, layer)] = stateNameHash;
    public void CrossFade(string stateName, float normalizedTransitionDuration, int layer = -1) => Play(stateName, layer);
    public void CrossFadeInFixedTime(string stateName, float fixedTransitionDuration, int layer = -1) => Play(stateName, layer);
    public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) {
        m_States.TryGetValue(layerIndex, out int hash);
        return new AnimatorStateInfo { m_Hash = hash, m_FullPath = hash };
    }
    public void Rebind() { m_Floats.Clear(); m_Ints.Clear(); m_Bools.Clear(); m_States.Clear(); }
    public void Update(float deltaTime) { }
}

public enum WrapMode { Once = 1, Loop = 2, PingPong = 4, Default = 0, ClampForever = 8, Clamp = 1 }

[Serializable]
public struct Keyframe {
    float m_Time, m_Value, m_InTangent, m_OutTangent;
    public Keyframe(float time, float value) { m_Time = time; m_Value = value; m_InTangent = 0f; m_OutTangent = 0f; }
    public Keyframe(float time, float value, float inTangent, float outTangent) { m_Time = time; m_Value = value; m_InTangent = inTangent; m_OutTangent = outTangent; }
    public float time { get => m_Time; set => m_Time = value; }
    public float value { get => m_Value; set => m_Value = value; }
    public float inTangent { get => m_InTangent; set => m_InTangent = value; }
    public float outTangent { get => m_OutTangent; set => m_OutTangent = value; }
}

// Evaluated as a cubic Hermite curve between keys, clamped outside them.
[Serializable]
public class AnimationCurve {
    readonly List<Keyframe> m_Keys = new List<Keyframe>();
    public AnimationCurve() { }
    public AnimationCurve(params Keyframe[] keys) { if (keys != null) { m_Keys.AddRange(keys); Sort(); } }
    public Keyframe[] keys { get => m_Keys.ToArray(); set { m_Keys.Clear(); if (value != null) m_Keys.AddRange(value); Sort(); } }
    public int length => m_Keys.Count;
    public Keyframe this[int index] => m_Keys[index];
    public WrapMode preWrapMode { get; set; } = WrapMode.ClampForever;
    public WrapMode postWrapMode { get; set; } = WrapMode.ClampForever;
    void Sort() => m_Keys.Sort((a, b) => a.time.CompareTo(b.time));
    public int AddKey(float time, float value) => AddKey(new Keyframe(time, value));
    public int AddKey(Keyframe key) {
        foreach (Keyframe k in m_Keys) if (k.time == key.time) return -1;
        m_Keys.Add(key);
        Sort();
        return m_Keys.IndexOf(key);
    }
    public void RemoveKey(int index) => m_Keys.RemoveAt(index);
    public float Evaluate(float time) {
        if (m_Keys.Count == 0) return 0f;
        if (time <= m_Keys[0].time) return m_Keys[0].value;
        Keyframe last = m_Keys[m_Keys.Count - 1];
        if (time >= last.time) return last.value;
        int i = 1;
        while (m_Keys[i].time < time) i++;
        Keyframe a = m_Keys[i - 1], b = m_Keys[i];
        float dt = b.time - a.time;
        if (dt <= 0f) return b.value;
        float t = (time - a.time) / dt, t2 = t * t, t3 = t2 * t;
        float m0 = a.outTangent * dt, m1 = b.inTangent * dt;
        if (float.IsInfinity(m0) || float.IsInfinity(m1)) return a.value;
        return (2f * t3 - 3f * t2 + 1f) * a.value + (t3 - 2f * t2 + t) * m0 + (-2f * t3 + 3f * t2) * b.value + (t3 - t2) * m1;
    }
    public static AnimationCurve Constant(float timeStart, float timeEnd, float value) => Linear(timeStart, value, timeEnd, value);
    public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd) {
        if (timeStart == timeEnd) return new AnimationCurve(new Keyframe(timeStart, valueStart));
        float tangent = (valueEnd - valueStart) / (timeEnd - timeStart);
        return new AnimationCurve(new Keyframe(timeStart, valueStart, 0f, tangent), new Keyframe(timeEnd, valueEnd, tangent, 0f));
    }
    public static AnimationCurve EaseInOut(float timeStart, float valueStart, float timeEnd, float valueEnd) =>
        timeStart == timeEnd ? new AnimationCurve(new Keyframe(timeStart, valueStart))
            : new AnimationCurve(new Keyframe(timeStart, valueStart, 0f, 0f), new Keyframe(timeEnd, valueEnd, 0f, 0f));
}
}

namespace UnityEngine.Events {
public delegate void UnityAction();
public delegate void UnityAction<T0>(T0 arg0);

[Serializable]
public class UnityEvent {
    readonly List<UnityAction> m_Calls = new List<UnityAction>();
    public void AddListener(UnityAction call) => m_Calls.Add(call);
    public void RemoveListener(UnityAction call) => m_Calls.Remove(call);
    public void RemoveAllListeners() => m_Calls.Clear();
    public void Invoke() { foreach (var c in m_Calls.ToArray()) c(); }
}

[Serializable]
public class UnityEvent<T0> {
    readonly List<UnityAction<T0>> m_Calls = new List<UnityAction<T0>>();
    public void AddListener(UnityAction<T0> call) => m_Calls.Add(call);
    public void RemoveListener(UnityAction<T0> call) => m_Calls.Remove(call);
    public void RemoveAllListeners() => m_Calls.Clear();
    public void Invoke(T0 arg0) { foreach (var c in m_Calls.ToArray()) c(arg0); }
}

}

namespace UnityEngine.SceneManagement {
public struct Scene : IEquatable<Scene> {
    int m_Handle;
    internal static readonly Scene Active = new Scene { m_Handle = 1 };
    internal static readonly Scene DontDestroyOnLoadScene = new Scene { m_Handle = 2 };
    public int handle => m_Handle;
    public string name => m_Handle == 1 ? SceneManager.s_ActiveName : m_Handle == 2 ? "DontDestroyOnLoad" : null;
    public int buildIndex => m_Handle == 1 ? 0 : -1;
    public bool isLoaded => m_Handle != 0;
    public bool IsValid() => m_Handle != 0;
    public int rootCount => GetRootGameObjects().Length;
    public GameObject[] GetRootGameObjects() {
        var list = new List<GameObject>();
        foreach (GameObject go in Object.FindAll(typeof(GameObject), true, true))
            if (go.transform.parent == null && go.m_Scene.m_Handle == m_Handle) list.Add((GameObject)go);
        return list.ToArray();
    }
    public bool Equals(Scene other) => m_Handle == other.m_Handle;
    public override bool Equals(object other) => other is Scene s && Equals(s);
    public override int GetHashCode() => m_Handle;
    public static bool operator ==(Scene lhs, Scene rhs) => lhs.m_Handle == rhs.m_Handle;
    public static bool operator !=(Scene lhs, Scene rhs) => lhs.m_Handle != rhs.m_Handle;
}

public static class SceneManager {
    internal static string s_ActiveName = "SampleScene";
    public static Scene GetActiveScene() => Scene.Active;
    internal static void ResetAll() { s_ActiveName = "SampleScene"; }
}
}

namespace UnityEngine.Serialization {
[AttributeUsage(AttributeTargets.Field, AllowMultiple = true)]
public sealed class FormerlySerializedAsAttribute : Attribute {
    public FormerlySerializedAsAttribute(string oldName) { this.oldName = oldName; }
    public string oldName { get; }
}
}

namespace UnityEngine.InputSystem {
using UnityEngine.InputSystem.Controls;

public enum Key {
    None, Space, Enter, Tab, Backquote, Quote, Semicolon, Comma, Period, Slash, Backslash, LeftBracket, RightBracket, Minus, Equals,
    A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
    Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
    LeftShift, RightShift, LeftAlt, RightAlt, LeftCtrl, RightCtrl, LeftMeta, RightMeta, ContextMenu, Escape,
    LeftArrow, RightArrow, UpArrow, DownArrow, Backspace, PageDown, PageUp, Home, End, Insert, Delete, CapsLock, NumLock, PrintScreen, ScrollLock, Pause,
    NumpadEnter, NumpadDivide, NumpadMultiply, NumpadPlus, NumpadMinus, NumpadPeriod, NumpadEquals,
    Numpad0, Numpad1, Numpad2, Numpad3, Numpad4, Numpad5, Numpad6, Numpad7, Numpad8, Numpad9,
    F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12
}

public abstract class InputDevice {
    public bool added => true;
    public string displayName => GetType().Name;
}

// Keys and buttons report the state a test sets (Press/Release), with "this frame" edges tied to Time.frameCount.
public class Keyboard : InputDevice {
    readonly Dictionary<Key, KeyControl> m_Keys = new Dictionary<Key, KeyControl>();
    public static Keyboard current { get; internal set; } = new Keyboard();
    public KeyControl this[Key key] {
        get {
            if (!m_Keys.TryGetValue(key, out var control)) m_Keys[key] = control = new KeyControl(key);
            return control;
        }
    }
    public ButtonControl anyKey => this[Key.None];
    public KeyControl spaceKey => this[Key.Space];
    public KeyControl enterKey => this[Key.Enter];
    public KeyControl escapeKey => this[Key.Escape];
    public KeyControl tabKey => this[Key.Tab];
    public KeyControl leftShiftKey => this[Key.LeftShift];
    public KeyControl rightShiftKey => this[Key.RightShift];
    public KeyControl leftCtrlKey => this[Key.LeftCtrl];
    public KeyControl rightCtrlKey => this[Key.RightCtrl];
    public KeyControl leftAltKey => this[Key.LeftAlt];
    public KeyControl rightAltKey => this[Key.RightAlt];
    public KeyControl f1Key => this[Key.F1];
    public KeyControl f2Key => this[Key.F2];
    public KeyControl f3Key => this[Key.F3];
    public KeyControl f4Key => this[Key.F4];
    public KeyControl f5Key => this[Key.F5];
    public KeyControl f6Key => this[Key.F6];
    public KeyControl f7Key => this[Key.F7];
    public KeyControl f8Key => this[Key.F8];
    public KeyControl f9Key => this[Key.F9];
    public KeyControl f10Key => this[Key.F10];
    public KeyControl f11Key => this[Key.F11];
    public KeyControl f12Key => this[Key.F12];
}

public class Mouse : InputDevice {
    public static Mouse current { get; internal set; } = new Mouse();
    public Vector2Control delta { get; } = new Vector2Control();
    public Vector2Control position { get; } = new Vector2Control();
    public Vector2Control scroll { get; } = new Vector2Control();
    public ButtonControl leftButton { get; } = new ButtonControl();
    public ButtonControl rightButton { get; } = new ButtonControl();
    public ButtonControl middleButton { get; } = new ButtonControl();
}
}

namespace UnityEngine.InputSystem.Controls {
public abstract class InputControl<TValue> where TValue : struct {
    internal TValue m_Value;
    public TValue ReadValue() => m_Value;
    public TValue value => m_Value;
}

public class ButtonControl : InputControl<float> {
    int m_PressFrame = -1, m_ReleaseFrame = -1;
    public bool isPressed => m_Value >= 0.5f;
    public bool wasPressedThisFrame => m_PressFrame == Time.frameCount;
    public bool wasReleasedThisFrame => m_ReleaseFrame == Time.frameCount;
    // Stand-in only: press or release the control; the edge counts for the next frame stepped.
    public void Press() { if (!isPressed) { m_Value = 1f; m_PressFrame = Time.frameCount + 1; } }
    public void Release() { if (isPressed) { m_Value = 0f; m_ReleaseFrame = Time.frameCount + 1; } }
}

public class KeyControl : ButtonControl {
    internal KeyControl(Key key) { keyCode = key; }
    public Key keyCode { get; }
}

public class Vector2Control : InputControl<Vector2> {
    // Stand-in only: the value ReadValue returns.
    public void Set(Vector2 value) => m_Value = value;
}
}
