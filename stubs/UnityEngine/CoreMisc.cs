// Stand-in for the engine's utility types (Debug, Application, Resources, LayerMask, Cursor, Input, attributes, AnimationCurve, events, scenes, Input System): the real engine can't be had here.
using System;
using System.Collections.Generic;

namespace UnityEngine {
public enum LogType { Error, Warning, Log, Exception }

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
}

public static class Resources {
    public static T[] FindObjectsOfTypeAll<T>() where T : Object {
        var all = Object.FindAll(typeof(T), true);
        var result = new T[all.Count];
        for (int i = 0; i < result.Length; i++) result[i] = (T)all[i];
        return result;
    }
}

public struct LayerMask {
    // The named layers the plug-in and the example ask for, at the numbers the plug-in's own fallbacks give.
    static readonly Dictionary<string, int> s_Layers = new Dictionary<string, int> {
        ["Player"] = 3, ["Props"] = 6, ["Room"] = 8, ["MapRadar"] = 14, ["Enemies"] = 19, ["ScanNode"] = 22
    };
    public int value { get; private set; }
    public static implicit operator LayerMask(int intVal) => new LayerMask { value = intVal };
    public static int NameToLayer(string layerName) => layerName != null && s_Layers.TryGetValue(layerName, out int layer) ? layer : -1;
}

public enum CursorLockMode { None, Locked }

public static class Cursor {
    // Nothing here locks the cursor.
    public static CursorLockMode lockState { get; }
}

public enum KeyCode { F8 }

// The legacy input manager is switched off, as when only the Input System package is active.
public static class Input {
    static InvalidOperationException Off() => new InvalidOperationException("The legacy input manager is off; only the Input System is active.");
    public static bool GetKeyDown(KeyCode key) => throw Off();
}

public class UnityException : Exception {
    public UnityException(string message) : base(message) { }
}

[AttributeUsage(AttributeTargets.Class)]
public sealed class DefaultExecutionOrder : Attribute {
    public DefaultExecutionOrder(int order) { this.order = order; }
    public int order { get; }
}

// The stand-in plays no states, so the current state is always the empty one.
public struct AnimatorStateInfo {
    public int shortNameHash { get; }
}

// Nothing here sets a parameter, so every bool reads false; it animates nothing.
public class Animator : Behaviour {
    public bool GetBool(string name) => false;
    public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) => default;
}

// Keeps no keys: nothing evaluates a curve here.
[Serializable]
public class AnimationCurve {
    public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd) => new AnimationCurve();
}
}

// Kept for the namespace, which src/ names in a using directive.
namespace UnityEngine.Events {
public delegate void UnityAction();

}

namespace UnityEngine.SceneManagement {
public struct Scene {
    int m_Handle;
    internal static readonly Scene Active = new Scene { m_Handle = 1 };
    internal static readonly Scene DontDestroyOnLoadScene = new Scene { m_Handle = 2 };
    public string name => m_Handle == 1 ? "SampleScene" : m_Handle == 2 ? "DontDestroyOnLoad" : null;
    public bool IsValid() => m_Handle != 0;
}
}

// Kept for the namespace, which src/ names in a using directive.
namespace UnityEngine.Serialization {
[AttributeUsage(AttributeTargets.Field, AllowMultiple = true)]
public sealed class FormerlySerializedAsAttribute : Attribute {
}
}

// No input device is attached here: no key is ever pressed and the mouse never moves.
namespace UnityEngine.InputSystem {
using UnityEngine.InputSystem.Controls;

public class Keyboard {
    public static Keyboard current { get; } = new Keyboard();
    public KeyControl leftShiftKey { get; } = new KeyControl();
    public KeyControl rightShiftKey { get; } = new KeyControl();
    public KeyControl f8Key { get; } = new KeyControl();
}

public class Mouse {
    public static Mouse current { get; } = new Mouse();
    public Vector2Control delta { get; } = new Vector2Control();
}
}

namespace UnityEngine.InputSystem.Controls {
public class ButtonControl {
    public bool isPressed => false;
    public bool wasPressedThisFrame => false;
}

public class KeyControl : ButtonControl {
}

public class Vector2Control {
    public Vector2 ReadValue() => Vector2.zero;
}
}
