// Stand-in for the engine's object model (UnityEngine.Object, GameObject, Component, Transform, MonoBehaviour): the real engine can't be had here.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine.SceneManagement;

namespace UnityEngine {
/// <summary>
/// Only three flags exist here, with values 1, 2 and 4. Unity's HideFlags has more members and
/// other values: NotEditable is 8, and DontSave and HideAndDontSave combine several bits. Numeric
/// casts and stored flag values therefore do not carry over between the two.
/// </summary>
[Flags]
public enum HideFlags { None = 0, HideInHierarchy = 1, NotEditable = 2, DontSave = 4, HideAndDontSave = HideInHierarchy | NotEditable | DontSave }

public class Object {
    static int s_NextId;
    static readonly List<Object> s_Live = new List<Object>();
    static int s_Dead;
    readonly int m_InstanceID;
    internal bool m_Destroyed;
    internal bool m_DestroyPending;
    string m_Name = "";

    public Object() {
        m_InstanceID = -(++s_NextId);
        s_Live.Add(this);
    }

    public string name { get => GetName(); set => SetName(value); }
    internal virtual string GetName() => m_Name;
    internal virtual void SetName(string value) => m_Name = value ?? "";
    public HideFlags hideFlags { get; set; }
    public int GetInstanceID() => m_InstanceID;
    internal bool IsAlive => !m_Destroyed;

    public override string ToString() => name + " (" + GetType().FullName + ")";
    public override bool Equals(object other) => other is Object o ? this == o : other == null && !IsAlive;
    public override int GetHashCode() => m_InstanceID;

    static bool IsNull(Object o) => o is null || o.m_Destroyed;
    public static bool operator ==(Object x, Object y) {
        if (x is null) return y is null || y.m_Destroyed;
        if (y is null) return x.m_Destroyed;
        return ReferenceEquals(x, y);
    }
    public static bool operator !=(Object x, Object y) => !(x == y);

    public static void Destroy(Object obj, float t = 0f) {
        if (IsNull(obj)) return;
        if (obj is Transform) {
            Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead.");
            return;
        }
        EngineLoop.ScheduleDestroy(obj, t);
    }

    public static void DontDestroyOnLoad(Object target) {
        GameObject go = target as GameObject ?? (target as Component)?.gameObject;
        if (go == null) return;
        go.transform.root.gameObject.m_Scene = Scene.DontDestroyOnLoadScene;
        foreach (Transform t in go.transform.root.GetComponentsInChildren<Transform>(true)) t.gameObject.m_Scene = Scene.DontDestroyOnLoadScene;
    }

    public static T Instantiate<T>(T original) where T : Object => (T)Cloner.Clone(original, null, false, null, null);
    public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Cloner.Clone(original, parent, worldPositionStays, null, null);
    public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Cloner.Clone(original, null, true, position, rotation);

    internal static void Forget(Object o) {
        if (++s_Dead > 256 && s_Dead > s_Live.Count / 4) {
            s_Live.RemoveAll(x => x.m_Destroyed);
            s_Dead = 0;
        }
    }

    internal static void ForgetAll() { s_Live.Clear(); s_Dead = 0; }

    // Live objects in creation order (a copy: callers may create or destroy while walking it).
    internal static List<Object> LiveObjects() {
        var list = new List<Object>(s_Live.Count);
        foreach (Object o in s_Live) if (!o.m_Destroyed) list.Add(o);
        return list;
    }

    // Without assets: only objects in the scenes, on active game objects.
    internal static List<Object> FindAll(Type type, bool includeAssets) {
        var result = new List<Object>();
        foreach (Object o in s_Live) {
            if (o.m_Destroyed || !type.IsInstanceOfType(o)) continue;
            if (!includeAssets) {
                if ((o.hideFlags & HideFlags.DontSave) == HideFlags.DontSave) continue;
                GameObject go = o as GameObject ?? (o as Component)?.m_GameObject;
                if (go != null && !go.activeInHierarchy) continue;
            }
            result.Add(o);
        }
        return result;
    }

    public static T FindObjectOfType<T>() where T : Object {
        var all = FindAll(typeof(T), false);
        return all.Count > 0 ? (T)all[0] : null;
    }
    public static T[] FindObjectsOfType<T>() where T : Object {
        var all = FindAll(typeof(T), false);
        var result = new T[all.Count];
        for (int i = 0; i < result.Length; i++) result[i] = (T)all[i];
        return result;
    }
}

public class Component : Object {
    internal GameObject m_GameObject;
    internal bool m_Awoken, m_Started;

    public GameObject gameObject => m_GameObject;
    public Transform transform => m_GameObject?.transform;
    internal override string GetName() => m_GameObject != null ? m_GameObject.name : base.GetName();
    internal override void SetName(string value) { if (m_GameObject != null) m_GameObject.name = value; else base.SetName(value); }

    public bool CompareTag(string tag) => m_GameObject.CompareTag(tag);
    public Component GetComponent(Type type) => m_GameObject.GetComponent(type);
    public T GetComponent<T>() => m_GameObject.GetComponent<T>();
    public T[] GetComponents<T>() => m_GameObject.GetComponents<T>();
    public T GetComponentInChildren<T>(bool includeInactive = false) => m_GameObject.GetComponentInChildren<T>(includeInactive);
    public T[] GetComponentsInChildren<T>(bool includeInactive = false) => m_GameObject.GetComponentsInChildren<T>(includeInactive);
    public T GetComponentInParent<T>(bool includeInactive = false) => m_GameObject.GetComponentInParent<T>(includeInactive);
}

public class Behaviour : Component {
    internal bool m_Enabled = true;
    public bool enabled {
        get => m_Enabled;
        set {
            if (m_Enabled == value) return;
            bool was = isActiveAndEnabled && m_Awoken;
            m_Enabled = value;
            bool now = isActiveAndEnabled && m_Awoken;
            if (!was && now) EngineLoop.Send(this, "OnEnable");
            else if (was && !now) EngineLoop.Send(this, "OnDisable");
        }
    }
    public bool isActiveAndEnabled => m_Enabled && m_GameObject != null && m_GameObject.activeInHierarchy;
}

public class MonoBehaviour : Behaviour {
    public Coroutine StartCoroutine(IEnumerator routine) {
        if (routine == null) throw new NullReferenceException("routine is null");
        if (m_GameObject == null || !m_GameObject.activeInHierarchy) {
            Debug.LogError("Coroutine couldn't be started because the the game object '" + name + "' is inactive!");
            return null;
        }
        return EngineLoop.StartCoroutine(this, routine);
    }

    public void StopCoroutine(Coroutine routine) { if (routine != null) EngineLoop.StopCoroutines(this, c => c == routine); }
}

public class ScriptableObject : Object {
    public static ScriptableObject CreateInstance(Type type) {
        var so = (ScriptableObject)Activator.CreateInstance(type, true);
        EngineLoop.Send(so, "Awake");
        EngineLoop.Send(so, "OnEnable");
        return so;
    }
    public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
}

public sealed class GameObject : Object {
    internal readonly List<Component> m_Components = new List<Component>();
    internal Transform m_Transform;
    internal bool m_ActiveSelf = true;
    internal Scene m_Scene = Scene.Active;
    int m_Layer;
    string m_Tag = "Untagged";

    public GameObject(string name) {
        this.name = name;
        m_Transform = (Transform)Activator.CreateInstance(typeof(Transform), true);
        m_Transform.m_GameObject = this;
        m_Transform.m_Awoken = true;
        m_Components.Add(m_Transform);
    }
    public GameObject(string name, params Type[] components) : this(name) {
        foreach (Type t in components) AddComponent(t);
    }

    public Transform transform => m_Transform;
    public int layer {
        get => m_Layer;
        set {
            if (value < 0 || value > 31) { Debug.LogError("A game object can only be in one layer. The layer needs to be in the range [0...31]"); return; }
            m_Layer = value;
        }
    }
    /// <summary>
    /// Any string is accepted here, and null or empty becomes Untagged. Unity accepts only tags
    /// defined in the project's tag list and throws for any other.
    /// </summary>
    public string tag { get => m_Tag; set => m_Tag = string.IsNullOrEmpty(value) ? "Untagged" : value; }
    public Scene scene => m_Scene;
    public bool activeSelf => m_ActiveSelf;
    public bool activeInHierarchy {
        get {
            for (Transform t = m_Transform; t != null; t = t.m_Parent) if (!t.m_GameObject.m_ActiveSelf) return false;
            return !m_Destroyed;
        }
    }

    public bool CompareTag(string tag) => m_Tag == tag;

    public void SetActive(bool value) {
        if (m_ActiveSelf == value) return;
        bool was = activeInHierarchy;
        m_ActiveSelf = value;
        bool now = activeInHierarchy;
        if (was != now) EngineLoop.HierarchyActiveChanged(this, now);
    }

    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
    public Component AddComponent(Type componentType) {
        if (componentType == null || !typeof(Component).IsAssignableFrom(componentType) || componentType.IsAbstract) {
            Debug.LogError("AddComponent asking for invalid type");
            return null;
        }
        if (componentType.IsInstanceOfType(m_Transform)) return m_Transform;
        if (typeof(Transform).IsAssignableFrom(componentType)) return ReplaceTransform(componentType);
        var c = EngineLoop.CreateComponent(componentType);
        c.m_GameObject = this;
        m_Components.Add(c);
        if (activeInHierarchy) EngineLoop.Awaken(c);
        return c;
    }

    // Adding a RectTransform puts it in the Transform's place, keeping its parent, children and pose.
    Transform ReplaceTransform(Type transformType) {
        Transform old = m_Transform, t = (Transform)EngineLoop.CreateComponent(transformType);
        t.m_GameObject = this;
        t.m_Awoken = true;
        t.m_Parent = old.m_Parent;
        if (old.m_Parent != null) old.m_Parent.m_Children[old.m_Parent.m_Children.IndexOf(old)] = t;
        foreach (Transform child in old.m_Children) { child.m_Parent = t; t.m_Children.Add(child); }
        t.localPosition = old.localPosition;
        t.localRotation = old.localRotation;
        t.localScale = old.localScale;
        m_Components[m_Components.IndexOf(old)] = t;
        old.m_Destroyed = true;
        return m_Transform = t;
    }

    public Component GetComponent(Type type) {
        foreach (Component c in m_Components) if (!c.m_Destroyed && type.IsInstanceOfType(c)) return c;
        return null;
    }
    public T GetComponent<T>() {
        foreach (Component c in m_Components) if (!c.m_Destroyed && c is T t) return t;
        return default;
    }
    public T[] GetComponents<T>() {
        var list = new List<T>();
        foreach (Component c in m_Components) if (!c.m_Destroyed && c is T t) list.Add(t);
        return list.ToArray();
    }

    void Walk(bool includeInactive, Func<GameObject, bool> visit) {
        var stack = new Stack<Transform>();
        stack.Push(m_Transform);
        while (stack.Count > 0) {
            Transform t = stack.Pop();
            GameObject go = t.m_GameObject;
            if (!includeInactive && !go.activeInHierarchy) continue;
            if (!visit(go)) return;
            for (int i = t.m_Children.Count - 1; i >= 0; i--) stack.Push(t.m_Children[i]);
        }
    }

    public Component GetComponentInChildren(Type type, bool includeInactive = false) {
        Component found = null;
        Walk(includeInactive, go => (found = go.GetComponent(type)) == null);
        return found;
    }
    public T GetComponentInChildren<T>(bool includeInactive = false) {
        T found = default;
        Walk(includeInactive, go => (found = go.GetComponent<T>()) == null);
        return found;
    }
    public T[] GetComponentsInChildren<T>(bool includeInactive = false) {
        var list = new List<T>();
        Walk(includeInactive, go => { foreach (Component c in go.m_Components) if (!c.m_Destroyed && c is T t) list.Add(t); return true; });
        return list.ToArray();
    }

    public T GetComponentInParent<T>(bool includeInactive = false) {
        for (Transform t = m_Transform; t != null; t = t.m_Parent) {
            if (!includeInactive && !t.m_GameObject.activeInHierarchy) continue;
            T c = t.m_GameObject.GetComponent<T>();
            if (c != null) return c;
        }
        return default;
    }

    /// <summary>
    /// Only an exact name match on an active object counts here, taking the first in creation
    /// order. Unity also accepts a path containing '/', which it walks through the hierarchy; such
    /// a name finds nothing in this stub.
    /// </summary>
    public static GameObject Find(string name) {
        foreach (Object o in LiveObjects()) if (o is GameObject go && go.activeInHierarchy && go.name == name) return go;
        return null;
    }
    public static GameObject[] FindGameObjectsWithTag(string tag) {
        var list = new List<GameObject>();
        foreach (Object o in LiveObjects()) if (o is GameObject go && go.activeInHierarchy && go.m_Tag == tag) list.Add(go);
        return list.ToArray();
    }
}

public class Transform : Component, IEnumerable {
    internal Transform m_Parent;
    internal readonly List<Transform> m_Children = new List<Transform>();
    Vector3 m_LocalPosition = Vector3.zero;
    Quaternion m_LocalRotation = Quaternion.identity;
    Vector3 m_LocalScale = Vector3.one;

    protected Transform() { }

    public Vector3 localPosition {
        get => m_LocalPosition;
        set {
            if (!Valid(value.x) || !Valid(value.y) || !Valid(value.z)) { Debug.LogError("transform.localPosition assign attempt for '" + name + "' is not valid. Input localPosition is " + value + "."); return; }
            m_LocalPosition = value;
        }
    }
    public Quaternion localRotation {
        get => m_LocalRotation;
        set {
            if (!Valid(value.x) || !Valid(value.y) || !Valid(value.z) || !Valid(value.w)) { Debug.LogError("transform.localRotation assign attempt for '" + name + "' is not valid. Input rotation is " + value + "."); return; }
            m_LocalRotation = Quaternion.Normalize(value);
        }
    }
    public Vector3 localScale {
        get => m_LocalScale;
        set {
            if (!Valid(value.x) || !Valid(value.y) || !Valid(value.z)) { Debug.LogError("transform.localScale assign attempt for '" + name + "' is not valid. Input localScale is " + value + "."); return; }
            m_LocalScale = value;
        }
    }
    static bool Valid(float f) => !float.IsNaN(f) && !float.IsInfinity(f);

    public Vector3 position {
        get => m_Parent == null ? m_LocalPosition : m_Parent.TransformPoint(m_LocalPosition);
        set => localPosition = m_Parent == null ? value : m_Parent.InverseTransformPoint(value);
    }
    public Quaternion rotation {
        get => m_Parent == null ? m_LocalRotation : m_Parent.rotation * m_LocalRotation;
        set => localRotation = m_Parent == null ? value : Quaternion.Inverse(m_Parent.rotation) * value;
    }
    public Vector3 eulerAngles => rotation.eulerAngles;
    public Vector3 lossyScale => m_Parent == null ? m_LocalScale : Vector3.Scale(m_Parent.lossyScale, m_LocalScale);

    public Vector3 forward => rotation * Vector3.forward;
    public Vector3 right => rotation * Vector3.right;
    public Vector3 up => rotation * Vector3.up;

    public Matrix4x4 localToWorldMatrix {
        get {
            Matrix4x4 local = Matrix4x4.TRS(m_LocalPosition, m_LocalRotation, m_LocalScale);
            return m_Parent == null ? local : m_Parent.localToWorldMatrix * local;
        }
    }
    public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

    public Transform parent => m_Parent;
    public Transform root { get { Transform t = this; while (t.m_Parent != null) t = t.m_Parent; return t; } }
    public int childCount => m_Children.Count;

    public void SetParent(Transform p) => SetParent(p, true);
    public void SetParent(Transform parent, bool worldPositionStays) {
        if (parent == m_Parent) return;
        if (parent != null && parent.IsChildOf(this)) {
            Debug.LogError("Cannot set the parent of a transform to itself or to one of its children.");
            return;
        }
        Vector3 pos = position;
        Quaternion rot = rotation;
        Vector3 scale = lossyScale;
        bool wasActive = m_GameObject.activeInHierarchy;
        m_Parent?.m_Children.Remove(this);
        m_Parent = parent;
        if (parent != null) {
            parent.m_Children.Add(this);
            m_GameObject.m_Scene = parent.m_GameObject.m_Scene;
        }
        if (worldPositionStays) {
            localRotation = m_Parent == null ? rot : Quaternion.Inverse(m_Parent.rotation) * rot;
            Vector3 ps = m_Parent == null ? Vector3.one : m_Parent.lossyScale;
            localScale = new Vector3(Div(scale.x, ps.x), Div(scale.y, ps.y), Div(scale.z, ps.z));
            position = pos;
        }
        bool nowActive = m_GameObject.activeInHierarchy;
        if (wasActive != nowActive) EngineLoop.HierarchyActiveChanged(m_GameObject, nowActive);
    }
    static float Div(float a, float b) => b == 0f ? 0f : a / b;

    public void SetPositionAndRotation(Vector3 position, Quaternion rotation) { this.rotation = rotation; this.position = position; }

    public Vector3 TransformPoint(Vector3 position) {
        Vector3 p = m_LocalRotation * Vector3.Scale(m_LocalScale, position) + m_LocalPosition;
        return m_Parent == null ? p : m_Parent.TransformPoint(p);
    }
    public Vector3 InverseTransformPoint(Vector3 position) {
        Vector3 p = m_Parent == null ? position : m_Parent.InverseTransformPoint(position);
        p = Quaternion.Inverse(m_LocalRotation) * (p - m_LocalPosition);
        return new Vector3(Div(p.x, m_LocalScale.x), Div(p.y, m_LocalScale.y), Div(p.z, m_LocalScale.z));
    }

    /// <summary>
    /// Only direct children whose name equals n exactly are matched here. Unity also treats a
    /// '/'-separated string as a path down through descendants, which this stub does not follow.
    /// </summary>
    public Transform Find(string n) {
        foreach (Transform c in m_Children) if (!c.m_Destroyed && c.name == n) return c;
        return null;
    }
    public Transform GetChild(int index) {
        if (index < 0 || index >= m_Children.Count) throw new UnityException("No child at index " + index);
        return m_Children[index];
    }
    public bool IsChildOf(Transform parent) {
        if (parent is null) return false;
        for (Transform t = this; t != null; t = t.m_Parent) if (ReferenceEquals(t, parent)) return true;
        return false;
    }
    public IEnumerator GetEnumerator() => m_Children.ToArray().GetEnumerator();
}

// A UI element's transform: the anchors and offsets are kept; no layout is computed.
public sealed class RectTransform : Transform {
    public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
    public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
    public Vector2 offsetMin { get; set; }
    public Vector2 offsetMax { get; set; }
}

[Serializable]
public class YieldInstruction { }

public sealed class Coroutine : YieldInstruction {
    internal MonoBehaviour m_Owner;
    internal readonly Stack<IEnumerator> m_Stack = new Stack<IEnumerator>();
    internal int m_Kind;
    internal double m_WaitUntil;
    internal int m_YieldFrame;
    internal Coroutine m_WaitFor;
    internal bool m_Done;
    internal Coroutine() { }
}

public sealed class WaitForSeconds : YieldInstruction {
    internal readonly float m_Seconds;
    public WaitForSeconds(float seconds) { m_Seconds = seconds; }
}
public sealed class WaitForEndOfFrame : YieldInstruction { }
}
