// Stand-in for the engine's player loop and Time: EngineLoop is a stand-in-only driver that examples and tests step frame by frame.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine {
public static class Time {
    internal static double s_Time, s_FixedTime, s_UnscaledTime, s_Realtime;
    internal static float s_DeltaTime;
    internal static bool s_InFixed;

    public static float time => (float)(s_InFixed ? s_FixedTime : s_Time);
    public static double timeAsDouble => s_InFixed ? s_FixedTime : s_Time;
    public static float deltaTime => s_InFixed ? fixedDeltaTime : s_DeltaTime;
    public static float unscaledTime => (float)s_UnscaledTime;
    /// <summary>
    /// Fixed at 0.02 and has no setter in this stub, unlike Unity, where fixedDeltaTime can be
    /// assigned to change the physics step.
    /// </summary>
    public static float fixedDeltaTime => 0.02f;
    // The clock here always runs unscaled.
    public static float timeScale => 1f;
    public static int frameCount { get; internal set; }
    /// <summary>
    /// Advances only by the deltaTime passed to each Frame call, unlike Unity, where
    /// realtimeSinceStartup follows the wall clock.
    /// </summary>
    public static float realtimeSinceStartup => (float)s_Realtime;

    internal static void ResetAll() {
        s_Time = s_FixedTime = s_UnscaledTime = s_Realtime = 0;
        s_DeltaTime = 0f;
        s_InFixed = false;
        frameCount = 0;
    }
}

// Stand-in only: drives the player loop (Start, FixedUpdate + physics hook, Update, coroutines, LateUpdate, deferred Destroy).
public static class EngineLoop {
    const int WaitNextFrame = 0, WaitSeconds = 1, WaitEndOfFrame = 2, WaitCoroutine = 3;

    static readonly List<Component> s_Components = new List<Component>();
    static bool s_Dirty;
    static readonly List<Coroutine> s_Coroutines = new List<Coroutine>();
    static readonly List<Object> s_PendingDestroy = new List<Object>();
    static readonly List<KeyValuePair<double, Object>> s_TimedDestroy = new List<KeyValuePair<double, Object>>();
    static readonly Dictionary<(Type, string, int), MethodInfo> s_Methods = new Dictionary<(Type, string, int), MethodInfo>();
    static readonly Dictionary<Type, int> s_Order = new Dictionary<Type, int>();

    // Raised once per fixed step after every FixedUpdate: the physics stand-in simulates and sends trigger messages here.
    public static event Action FixedStepHook;
    // Raised at the end of Reset, after every object is destroyed: other stand-ins clear their statics here.
    public static event Action ResetHook;

    public static void Frame(float deltaTime = 0.02f) {
        Time.frameCount++;
        Time.s_UnscaledTime += deltaTime;
        Time.s_Realtime += deltaTime;
        Time.s_DeltaTime = Math.Min(deltaTime, 1f / 3f);
        Time.s_Time += Time.s_DeltaTime;

        RunStarts();
        double step = Time.fixedDeltaTime;
        while (step > 0 && Time.s_FixedTime + step <= Time.s_Time + 1e-7) {
            Time.s_FixedTime += step;
            Time.s_InFixed = true;
            try {
                RunStarts();
                RunMessage("FixedUpdate");
                try { FixedStepHook?.Invoke(); } catch (Exception e) { Debug.LogException(e); }
            } finally {
                Time.s_InFixed = false;
            }
        }
        RunStarts();
        RunMessage("Update");
        ResumeCoroutines(WaitNextFrame);
        RunStarts();
        RunMessage("LateUpdate");
        ResumeCoroutines(WaitEndOfFrame);
        ProcessDestroys();
    }

    public static void Run(float seconds, float deltaTime = 0.02f) {
        if (deltaTime <= 0f) throw new ArgumentOutOfRangeException(nameof(deltaTime));
        int frames = Math.Max(1, (int)Math.Round(seconds / deltaTime));
        for (int i = 0; i < frames; i++) Frame(deltaTime);
    }

    public static void Reset() {
        foreach (Object o in Object.LiveObjects())
            if (o is GameObject go && !go.m_Destroyed && go.transform.parent == null) DestroyNow(go);
        foreach (Object o in Object.LiveObjects()) if (!o.m_Destroyed) DestroyNow(o);
        Object.ForgetAll();
        s_Components.Clear();
        s_Coroutines.Clear();
        s_PendingDestroy.Clear();
        s_TimedDestroy.Clear();
        Time.ResetAll();
        try { ResetHook?.Invoke(); } catch (Exception e) { Debug.LogException(e); }
    }

    internal static MethodInfo FindMethod(Type type, string name, int argc) {
        var key = (type, name, argc);
        if (s_Methods.TryGetValue(key, out var m)) return m;
        const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        for (Type t = type; t != null && t != typeof(Object) && t != typeof(object) && m == null; t = t.BaseType)
            foreach (MethodInfo mi in t.GetMethods(flags))
                if (mi.Name == name && !mi.IsGenericMethodDefinition && mi.GetParameters().Length == argc) { m = mi; break; }
        s_Methods[key] = m;
        return m;
    }

    static object Call(Object target, MethodInfo m, object[] args) {
        try {
            return m.Invoke(target, args);
        } catch (TargetInvocationException e) {
            Debug.LogException(e.InnerException ?? e, target);
            return null;
        }
    }

    internal static object Send(Object target, string message) {
        var m = FindMethod(target.GetType(), message, 0);
        return m == null ? null : Call(target, m, null);
    }

    internal static Component CreateComponent(Type type) => (Component)Activator.CreateInstance(type, true);

    static int OrderOf(Type type) {
        if (!s_Order.TryGetValue(type, out int order)) {
            var attr = (DefaultExecutionOrder)Attribute.GetCustomAttribute(type, typeof(DefaultExecutionOrder), false);
            s_Order[type] = order = attr?.order ?? 0;
        }
        return order;
    }

    internal static void Awaken(Component c) {
        if (c.m_Awoken || c.m_Destroyed) return;
        c.m_Awoken = true;
        s_Components.Add(c);
        s_Dirty = true;
        Send(c, "Awake");
        if (!c.m_Destroyed && c is Behaviour b && b.isActiveAndEnabled) Send(c, "OnEnable");
    }

    static void Collect(GameObject go, List<GameObject> list) {
        list.Add(go);
        foreach (Transform child in go.transform.m_Children.ToArray())
            if (child.m_GameObject.m_ActiveSelf) Collect(child.m_GameObject, list);
    }

    internal static void HierarchyActiveChanged(GameObject root, bool active) {
        var objects = new List<GameObject>();
        Collect(root, objects);
        foreach (GameObject go in objects) {
            foreach (Component c in go.m_Components.ToArray()) {
                if (c.m_Destroyed) continue;
                if (go.m_Destroyed || go.activeInHierarchy != active) break;
                if (active) {
                    if (!c.m_Awoken) Awaken(c);
                    else if (c is Behaviour b && b.m_Enabled) Send(c, "OnEnable");
                } else {
                    if (c.m_Awoken && c is Behaviour b && b.m_Enabled) Send(c, "OnDisable");
                    if (c is MonoBehaviour mb) StopCoroutines(mb, co => true);
                }
            }
        }
    }

    static bool Runnable(Component c) =>
        !c.m_Destroyed && c.m_GameObject != null && (c is Behaviour b ? b.isActiveAndEnabled : c.m_GameObject.activeInHierarchy);

    static Component[] Snapshot() {
        if (s_Dirty) {
            s_Components.RemoveAll(c => c.m_Destroyed);
            var keyed = new List<Component>(s_Components);
            keyed.Sort((a, b) => {
                int oa = OrderOf(a.GetType()), ob = OrderOf(b.GetType());
                return oa != ob ? oa.CompareTo(ob) : b.GetInstanceID().CompareTo(a.GetInstanceID());
            });
            s_Components.Clear();
            s_Components.AddRange(keyed);
            s_Dirty = false;
        }
        return s_Components.ToArray();
    }

    static void RunStarts() {
        foreach (Component c in Snapshot()) {
            if (c.m_Started || !c.m_Awoken || !Runnable(c)) continue;
            c.m_Started = true;
            var m = FindMethod(c.GetType(), "Start", 0);
            if (m == null) continue;
            if (Call(c, m, null) is IEnumerator routine && c is MonoBehaviour mb && Runnable(c)) StartCoroutine(mb, routine);
        }
    }

    static void RunMessage(string message) {
        foreach (Component c in Snapshot()) {
            if (!c.m_Started || !Runnable(c)) continue;
            var m = FindMethod(c.GetType(), message, 0);
            if (m != null) Call(c, m, null);
        }
    }

    internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine) {
        var co = new Coroutine { m_Owner = owner };
        co.m_Stack.Push(routine);
        s_Coroutines.Add(co);
        Step(co);
        return co;
    }

    static void Finish(Coroutine co) {
        co.m_Done = true;
        co.m_Stack.Clear();
        s_Coroutines.Remove(co);
    }

    static void Step(Coroutine co) {
        while (!co.m_Done) {
            if (co.m_Stack.Count == 0) { Finish(co); return; }
            IEnumerator top = co.m_Stack.Peek();
            bool more;
            try {
                more = top.MoveNext();
            } catch (Exception e) {
                Debug.LogException(e, co.m_Owner);
                Finish(co);
                return;
            }
            if (co.m_Done) return;
            if (!more) { co.m_Stack.Pop(); continue; }
            object y = top.Current;
            co.m_YieldFrame = Time.frameCount;
            co.m_WaitFor = null;
            switch (y) {
                case WaitForSeconds w:
                    co.m_Kind = WaitSeconds;
                    co.m_WaitUntil = Time.timeAsDouble + w.m_Seconds;
                    return;
                case WaitForEndOfFrame _:
                    co.m_Kind = WaitEndOfFrame;
                    return;
                case Coroutine other:
                    if (other.m_Done) { co.m_Kind = WaitNextFrame; return; }
                    co.m_Kind = WaitCoroutine;
                    co.m_WaitFor = other;
                    return;
                case IEnumerator nested:
                    co.m_Stack.Push(nested);
                    continue;
                default:
                    co.m_Kind = WaitNextFrame;
                    return;
            }
        }
    }

    static void ResumeCoroutines(int phase) {
        foreach (Coroutine co in s_Coroutines.ToArray()) {
            if (co.m_Done) continue;
            if (co.m_Owner == null || !co.m_Owner.m_GameObject.activeInHierarchy) { Finish(co); continue; }
            bool ready;
            switch (co.m_Kind) {
                case WaitNextFrame: ready = phase == WaitNextFrame && Time.frameCount > co.m_YieldFrame; break;
                case WaitSeconds: ready = phase == WaitNextFrame && Time.frameCount > co.m_YieldFrame && Time.timeAsDouble >= co.m_WaitUntil - 1e-7; break;
                case WaitEndOfFrame: ready = phase == WaitEndOfFrame; break;
                default: ready = co.m_WaitFor == null || co.m_WaitFor.m_Done; break;
            }
            if (ready) Step(co);
        }
    }

    internal static void StopCoroutines(MonoBehaviour owner, Predicate<Coroutine> match) {
        foreach (Coroutine co in s_Coroutines.ToArray())
            if (ReferenceEquals(co.m_Owner, owner) && match(co)) Finish(co);
    }

    internal static void ScheduleDestroy(Object obj, float t) {
        if (t > 0f) s_TimedDestroy.Add(new KeyValuePair<double, Object>(Time.timeAsDouble + t, obj));
        else if (!obj.m_DestroyPending) { obj.m_DestroyPending = true; s_PendingDestroy.Add(obj); }
    }

    static void ProcessDestroys() {
        for (int i = s_TimedDestroy.Count - 1; i >= 0; i--) {
            if (Time.timeAsDouble < s_TimedDestroy[i].Key - 1e-7) continue;
            Object o = s_TimedDestroy[i].Value;
            s_TimedDestroy.RemoveAt(i);
            if (!o.m_Destroyed && !o.m_DestroyPending) { o.m_DestroyPending = true; s_PendingDestroy.Add(o); }
        }
        for (int guard = 0; s_PendingDestroy.Count > 0 && guard < 100; guard++) {
            var batch = s_PendingDestroy.ToArray();
            s_PendingDestroy.Clear();
            foreach (Object o in batch) if (!o.m_Destroyed) DestroyNow(o);
        }
    }

    internal static void DestroyNow(Object obj) {
        if (obj.m_Destroyed) return;
        if (obj is GameObject go) {
            var all = new List<GameObject>();
            CollectAll(go, all);
            if (go.activeInHierarchy) {
                foreach (GameObject g in all) {
                    if (!g.activeInHierarchy) continue;
                    foreach (Component c in g.m_Components.ToArray())
                        if (c.m_Awoken && !c.m_Destroyed && c is Behaviour b && b.m_Enabled) Send(c, "OnDisable");
                }
            }
            foreach (GameObject g in all)
                foreach (Component c in g.m_Components.ToArray())
                    if (c.m_Awoken && !c.m_Destroyed) Send(c, "OnDestroy");
            go.transform.m_Parent?.m_Children.Remove(go.transform);
            go.transform.m_Parent = null;
            foreach (GameObject g in all) {
                foreach (Component c in g.m_Components) MarkDestroyed(c);
                MarkDestroyed(g);
            }
        } else if (obj is Component comp) {
            if (comp.m_Awoken && comp is Behaviour b && b.isActiveAndEnabled) Send(comp, "OnDisable");
            if (comp.m_Awoken) Send(comp, "OnDestroy");
            comp.m_GameObject?.m_Components.Remove(comp);
            MarkDestroyed(comp);
        } else {
            if (obj is ScriptableObject) {
                Send(obj, "OnDisable");
                Send(obj, "OnDestroy");
            }
            MarkDestroyed(obj);
        }
    }

    static void CollectAll(GameObject go, List<GameObject> list) {
        list.Add(go);
        foreach (Transform child in go.transform.m_Children.ToArray()) CollectAll(child.m_GameObject, list);
    }

    static void MarkDestroyed(Object o) {
        o.m_Destroyed = true;
        Object.Forget(o);
        if (o is MonoBehaviour mb) {
            StopCoroutines(mb, c => true);
        }
        if (o is Component) s_Dirty = true;
    }
}
}
