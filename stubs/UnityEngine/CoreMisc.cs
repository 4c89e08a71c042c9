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
    public static void LogWarning(object message) => Write(LogType.Warning, message?.ToString() ?? "Null", null);
    public static void LogError(object message) => Write(LogType.Error, message?.ToString() ?? "Null", null);
    public static void LogException(Exception exception) => LogException(exception, null);
    public static void LogException(Exception exception, Object context) => Write(LogType.Exception, exception.ToString(), context);
}

public static class Application {
    public delegate void LogCallback(string condition, string stackTrace, LogType type);
    public static event LogCallback logMessageReceived;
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
    public static implicit operator LayerMask(int intVal) => new LayerMask { m_Mask = intVal };
    public static int NameToLayer(string layerName) {
        if (string.IsNullOrEmpty(layerName)) return -1;
        return Array.IndexOf(s_Names, layerName);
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
}

public struct AnimatorStateInfo {
    internal int m_Hash;
    internal float m_Length;
    public int shortNameHash => m_Hash;
    public float length => m_Length;
    public bool loop => false;
}

// Keeps parameters and the state last played; it animates nothing.
public class Animator : Behaviour {
    readonly Dictionary<int, bool> m_Bools = new Dictionary<int, bool>();
    readonly Dictionary<int, int> m_States = new Dictionary<int, int>();

    public static int StringToHash(string name) {
        uint crc = 0xFFFFFFFFu;
        foreach (byte b in System.Text.Encoding.UTF8.GetBytes(name ?? "")) {
            crc ^= b;
            for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320u : crc >> 1;
        }
        return (int)~crc;
    }
    public void SetBool(string name, bool value) => m_Bools[StringToHash(name)] = value;
    public bool GetBool(string name) => GetBool(StringToHash(name));
    public bool GetBool(int id) => m_Bools.TryGetValue(id, out bool v) && v;
    public void Play(string stateName, int layer = -1, float normalizedTime = float.NegativeInfinity) => Play(StringToHash(stateName), layer, normalizedTime);
    public void Play(int stateNameHash, int layer = -1, float normalizedTime = float.NegativeInfinity) => m_States[Math.Max(0, layer)] = stateNameHash;
    public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) {
        m_States.TryGetValue(layerIndex, out int hash);
        return new AnimatorStateInfo { m_Hash = hash };
    }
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
}

// Evaluated as a cubic Hermite curve between keys, clamped outside them.
[Serializable]
public class AnimationCurve {
    readonly List<Keyframe> m_Keys = new List<Keyframe>();
    public AnimationCurve() { }
    public AnimationCurve(params Keyframe[] keys) { if (keys != null) { m_Keys.AddRange(keys); Sort(); } }
    public int length => m_Keys.Count;
    void Sort() => m_Keys.Sort((a, b) => a.time.CompareTo(b.time));
    public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd) {
        if (timeStart == timeEnd) return new AnimationCurve(new Keyframe(timeStart, valueStart));
        float tangent = (valueEnd - valueStart) / (timeEnd - timeStart);
        return new AnimationCurve(new Keyframe(timeStart, valueStart, 0f, tangent), new Keyframe(timeEnd, valueEnd, tangent, 0f));
    }
}
}

namespace UnityEngine.Events {
public delegate void UnityAction();

}

namespace UnityEngine.SceneManagement {
public struct Scene : IEquatable<Scene> {
    int m_Handle;
    internal static readonly Scene Active = new Scene { m_Handle = 1 };
    internal static readonly Scene DontDestroyOnLoadScene = new Scene { m_Handle = 2 };
    public string name => m_Handle == 1 ? SceneManager.s_ActiveName : m_Handle == 2 ? "DontDestroyOnLoad" : null;
    public bool IsValid() => m_Handle != 0;
    public bool Equals(Scene other) => m_Handle == other.m_Handle;
    public override bool Equals(object other) => other is Scene s && Equals(s);
    public override int GetHashCode() => m_Handle;
    public static bool operator ==(Scene lhs, Scene rhs) => lhs.m_Handle == rhs.m_Handle;
    public static bool operator !=(Scene lhs, Scene rhs) => lhs.m_Handle != rhs.m_Handle;
}

public static class SceneManager {
    internal static string s_ActiveName = "SampleScene";
    internal static void ResetAll() { s_ActiveName = "SampleScene"; }
}
}

namespace UnityEngine.Serialization {
[AttributeUsage(AttributeTargets.Field, AllowMultiple = true)]
public sealed class FormerlySerializedAsAttribute : Attribute {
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
}

public class Keyboard : InputDevice {
    readonly Dictionary<Key, KeyControl> m_Keys = new Dictionary<Key, KeyControl>();
    public static Keyboard current { get; internal set; } = new Keyboard();
    public KeyControl this[Key key] {
        get {
            if (!m_Keys.TryGetValue(key, out var control)) m_Keys[key] = control = new KeyControl(key);
            return control;
        }
    }
    public KeyControl leftShiftKey => this[Key.LeftShift];
    public KeyControl rightShiftKey => this[Key.RightShift];
    public KeyControl f8Key => this[Key.F8];
}

public class Mouse : InputDevice {
    public static Mouse current { get; internal set; } = new Mouse();
    public Vector2Control delta { get; } = new Vector2Control();
    public Vector2Control position { get; } = new Vector2Control();
}
}

namespace UnityEngine.InputSystem.Controls {
public abstract class InputControl<TValue> where TValue : struct {
    internal TValue m_Value;
    public TValue ReadValue() => m_Value;
    public TValue value => m_Value;
}

public class ButtonControl : InputControl<float> {
    int m_PressFrame = -1;
    public bool isPressed => m_Value >= 0.5f;
    public bool wasPressedThisFrame => m_PressFrame == Time.frameCount;
}

public class KeyControl : ButtonControl {
    internal KeyControl(Key key) { keyCode = key; }
    public Key keyCode { get; }
}

public class Vector2Control : InputControl<Vector2> {
}
}
