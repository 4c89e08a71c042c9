// Stand-in for the engine's Object.Instantiate: clones a hierarchy or an asset, copying fields by the serializer's rules and pointing references inside the source hierarchy at the clones.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;

namespace UnityEngine {
internal static class Cloner {
    sealed class RefComparer : IEqualityComparer<object> {
        public new bool Equals(object a, object b) => ReferenceEquals(a, b);
        public int GetHashCode(object o) => RuntimeHelpers.GetHashCode(o);
    }

    const BindingFlags InstanceFields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
    static readonly Assembly s_Engine = typeof(Object).Assembly;
    static readonly Dictionary<Type, List<FieldInfo>> s_Fields = new Dictionary<Type, List<FieldInfo>>();

    internal static Object Clone(Object original, Transform parent, bool worldSpace, Vector3? position, Quaternion? rotation) {
        if (original == null) throw new ArgumentException("Nothing to clone.");
        var map = new Dictionary<object, object>(new RefComparer());
        if (original is GameObject || original is Component) {
            GameObject source = original as GameObject ?? ((Component)original).gameObject;
            var pairs = new List<KeyValuePair<Component, Component>>();
            GameObject clone = CloneTree(source, map, pairs);
            foreach (var pair in pairs) CopyFields(pair.Key, pair.Value, map);
            clone.name = source.name + "(Clone)";
            Transform st = source.transform, ct = clone.transform;
            if (parent != null) {
                ct.m_Parent = parent;
                parent.m_Children.Add(ct);
                clone.m_Scene = parent.gameObject.m_Scene;
            }
            if (position.HasValue) {
                ct.rotation = rotation ?? Quaternion.identity;
                ct.position = position.Value;
            } else if (parent == null || worldSpace) {
                ct.rotation = st.rotation;
                ct.position = st.position;
                if (parent != null) {
                    Vector3 ls = st.lossyScale, ps = parent.lossyScale;
                    ct.localScale = new Vector3(Div(ls.x, ps.x), Div(ls.y, ps.y), Div(ls.z, ps.z));
                }
            }
            if (clone.activeInHierarchy) EngineLoop.HierarchyActiveChanged(clone, true);
            return map[original] as Object;
        }
        Object copy = CreateLike(original);
        map[original] = copy;
        CopyFields(original, copy, map);
        copy.name = original.name + "(Clone)";
        copy.hideFlags = original.hideFlags;
        if (copy is ScriptableObject) {
            EngineLoop.Send(copy, "Awake");
            EngineLoop.Send(copy, "OnEnable");
        }
        return copy;
    }

    static float Div(float a, float b) => b == 0f ? 0f : a / b;

    static GameObject CloneTree(GameObject source, Dictionary<object, object> map, List<KeyValuePair<Component, Component>> pairs) {
        var clone = new GameObject(source.name);
        map[source] = clone;
        clone.m_ActiveSelf = source.m_ActiveSelf;
        clone.layer = source.layer;
        clone.tag = source.tag;
        clone.hideFlags = source.hideFlags;
        Transform st = source.transform, ct = clone.transform;
        map[st] = ct;
        ct.localPosition = st.localPosition;
        ct.localRotation = st.localRotation;
        ct.localScale = st.localScale;
        foreach (Component c in source.m_Components) {
            if (c.m_Destroyed || c is Transform) continue;
            Component cc = EngineLoop.CreateComponent(c.GetType());
            cc.m_GameObject = clone;
            cc.hideFlags = c.hideFlags;
            if (c is Behaviour b) ((Behaviour)cc).m_Enabled = b.m_Enabled;
            clone.m_Components.Add(cc);
            map[c] = cc;
            pairs.Add(new KeyValuePair<Component, Component>(c, cc));
        }
        foreach (Transform child in st.m_Children) {
            if (child.m_Destroyed) continue;
            GameObject cchild = CloneTree(child.gameObject, map, pairs);
            cchild.transform.m_Parent = ct;
            ct.m_Children.Add(cchild.transform);
        }
        return clone;
    }

    static Object CreateLike(Object original) {
        Type type = original.GetType();
        if (type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null)
            return (Object)Activator.CreateInstance(type, true);
        var obj = FormatterServices.GetUninitializedObject(type);
        typeof(Object).GetConstructor(Type.EmptyTypes).Invoke(obj, null);
        return (Object)obj;
    }

    static bool IsEngineType(Type t) => t.Assembly == s_Engine;

    // The engine's own types keep all their state; script types keep only what the serializer keeps.
    static List<FieldInfo> FieldsOf(Type type) {
        if (s_Fields.TryGetValue(type, out var list)) return list;
        list = new List<FieldInfo>();
        for (Type t = type; t != null && t != typeof(Object) && t != typeof(Component) && t != typeof(Behaviour)
                 && t != typeof(MonoBehaviour) && t != typeof(Transform) && t != typeof(object); t = t.BaseType) {
            foreach (FieldInfo f in t.GetFields(InstanceFields)) {
                if (f.IsLiteral) continue;
                if (IsEngineType(t)) {
                    if (!typeof(Delegate).IsAssignableFrom(f.FieldType)) list.Add(f);
                } else if (IsSerializedField(f)) {
                    list.Add(f);
                }
            }
        }
        s_Fields[type] = list;
        return list;
    }

    static bool IsSerializedField(FieldInfo f) {
        if (f.IsInitOnly || f.IsNotSerialized) return false;
        // Only public fields count as serialized in this stub, so a private field marked with
        // SerializeField is not copied and keeps whatever the clone's constructor gave it, unlike
        // Unity, which serializes such fields and copies them on Instantiate.
        if (!f.IsPublic) return false;
        return IsSerializableType(f.FieldType, true);
    }

    static bool IsSerializableType(Type t, bool allowCollection) {
        if (t.IsPrimitive || t.IsEnum || t == typeof(string) || t == typeof(decimal)) return true;
        if (typeof(Object).IsAssignableFrom(t)) return true;
        if (typeof(Delegate).IsAssignableFrom(t) || t.IsInterface || t.IsPointer) return false;
        if (t.IsArray) return allowCollection && t.GetArrayRank() == 1 && IsSerializableType(t.GetElementType(), false);
        if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            return allowCollection && IsSerializableType(t.GetGenericArguments()[0], false);
        if (IsEngineType(t)) return true;
        if (t.Namespace != null && t.Namespace.StartsWith("System")) return false;
        return t.IsSerializable && !t.IsAbstract && (t.IsValueType || t.GetConstructor(Type.EmptyTypes) != null);
    }

    static void CopyFields(object source, object target, Dictionary<object, object> map) {
        foreach (FieldInfo f in FieldsOf(source.GetType())) {
            bool engine = IsEngineType(f.DeclaringType);
            f.SetValue(target, CopyValue(f.GetValue(source), f.FieldType, engine, map));
        }
    }

    static object CopyValue(object value, Type declared, bool engine, Dictionary<object, object> map) {
        if (value == null) {
            if (engine || declared.IsValueType) return null;
            if (declared.IsArray) return Array.CreateInstance(declared.GetElementType(), 0);
            if (declared.IsGenericType && declared.GetGenericTypeDefinition() == typeof(List<>)) return Activator.CreateInstance(declared);
            if (!typeof(Object).IsAssignableFrom(declared) && !IsEngineType(declared) && declared.IsClass && declared.GetConstructor(Type.EmptyTypes) != null)
                return Activator.CreateInstance(declared);
            return null;
        }
        if (value is Object uo) return map.TryGetValue(uo, out var mapped) ? mapped : uo;
        Type type = value.GetType();
        if (type.IsPrimitive || type.IsEnum || value is string || value is decimal || value is Type || value is Delegate) return value;
        // The map makes two fields that point to the same plain object point to one shared copy in
        // the clone, unlike Unity, which serializes plain serializable classes by value, so the
        // clone gets a separate copy for each field unless the field uses SerializeReference.
        if (map.TryGetValue(value, out var done)) return done;
        if (value is Array array) {
            Type et = type.GetElementType();
            var lengths = new int[array.Rank];
            for (int i = 0; i < lengths.Length; i++) lengths[i] = array.GetLength(i);
            Array copy = Array.CreateInstance(et, lengths);
            map[value] = copy;
            if (et.IsPrimitive || et.IsEnum || (et.IsValueType && !HasReferences(et))) Array.Copy(array, copy, array.Length);
            else if (array.Rank == 1) for (int i = 0; i < array.Length; i++) copy.SetValue(CopyValue(array.GetValue(i), et, engine, map), i);
            else Array.Copy(array, copy, array.Length);
            return copy;
        }
        if (type.IsValueType) {
            if (!HasReferences(type)) return value;
            object boxed = RuntimeHelpers.GetObjectValue(value);
            CopyFieldsDeep(value, boxed, engine, map);
            return boxed;
        }
        if (value is IList list && type.IsGenericType && type.GetConstructor(Type.EmptyTypes) != null) {
            var copy = (IList)Activator.CreateInstance(type);
            map[value] = copy;
            Type et = type.GetGenericArguments()[0];
            foreach (object item in list) copy.Add(CopyValue(item, et, engine, map));
            return copy;
        }
        if (value is IDictionary dict && type.GetConstructor(Type.EmptyTypes) != null) {
            var copy = (IDictionary)Activator.CreateInstance(type);
            map[value] = copy;
            Type[] args = type.IsGenericType ? type.GetGenericArguments() : new[] { typeof(object), typeof(object) };
            foreach (DictionaryEntry e in dict) copy[CopyValue(e.Key, args[0], engine, map)] = CopyValue(e.Value, args[1], engine, map);
            return copy;
        }
        if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(HashSet<>)) {
            object copy = Activator.CreateInstance(type);
            map[value] = copy;
            MethodInfo add = type.GetMethod("Add");
            Type et = type.GetGenericArguments()[0];
            foreach (object item in (IEnumerable)value) add.Invoke(copy, new[] { CopyValue(item, et, engine, map) });
            return copy;
        }
        if (!engine && !IsSerializableType(type, true)) return null;
        if (type.Namespace != null && type.Namespace.StartsWith("System")) return value;
        object clone = FormatterServices.GetUninitializedObject(type);
        map[value] = clone;
        if (engine || IsEngineType(type)) CopyFieldsDeep(value, clone, true, map);
        else {
            var ctor = type.GetConstructor(Type.EmptyTypes);
            if (ctor != null) ctor.Invoke(clone, null);
            CopyFields(value, clone, map);
        }
        return clone;
    }

    static void CopyFieldsDeep(object source, object target, bool engine, Dictionary<object, object> map) {
        for (Type t = source.GetType(); t != null && t != typeof(object) && t != typeof(ValueType); t = t.BaseType)
            foreach (FieldInfo f in t.GetFields(InstanceFields))
                if (!f.IsLiteral) f.SetValue(target, CopyValue(f.GetValue(source), f.FieldType, true, map));
    }

    static readonly Dictionary<Type, bool> s_HasRefs = new Dictionary<Type, bool>();
    static bool HasReferences(Type t) {
        if (t.IsPrimitive || t.IsEnum) return false;
        if (!t.IsValueType) return true;
        if (s_HasRefs.TryGetValue(t, out bool r)) return r;
        s_HasRefs[t] = false;
        foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            if (HasReferences(f.FieldType)) { r = true; break; }
        s_HasRefs[t] = r;
        return r;
    }
}
}
