// Stand-in for UnityEngine: the object model (Object, GameObject, Component, Behaviour, MonoBehaviour, ScriptableObject, Resources).
using System;
using System.Collections.Generic;
using System.Reflection;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }
    public enum Space { World, Self }

    public class Object : Il2CppObjectBase
    {
        private static int _nextId;
        private static readonly List<WeakReference<Object>> All = new();
        private static readonly List<(Object obj, float due)> Pending = new();
        private static readonly MethodInfo Mwc = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly FieldInfo PtrField = typeof(Il2CppObjectBase).GetField("_pointer", BindingFlags.Instance | BindingFlags.NonPublic);
        private int _id;
        private string _name = "";
        internal bool destroyed;

        public Object() { Register(this); }

        private static void Register(Object o)
        {
            o._id = ++_nextId;
            lock (All)
            {
                if (All.Count > 1024 && All.Count % 1024 == 0) All.RemoveAll(w => !w.TryGetTarget(out var x) || x.destroyed);
                All.Add(new WeakReference<Object>(o));
            }
        }

        public virtual string name { get => _name; set => _name = value ?? ""; }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => _id;
        public override string ToString() => name + " (" + GetType().FullName + ")";

        public static bool operator ==(Object a, Object b)
        {
            bool an = a is null || a.destroyed, bn = b is null || b.destroyed;
            return an || bn ? an && bn : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !(o is null) && !o.destroyed;
        public override bool Equals(object o) => o is Object u ? this == u : o is null && destroyed;
        public override int GetHashCode() => _id;

        public static void Destroy(Object obj) => Destroy(obj, 0f);

        public static void Destroy(Object obj, float t)
        {
            if (!obj) return;
            // With no delay the object is destroyed at once here. Unity defers Destroy until the
            // end of the current frame, so later code in the same frame sees the object gone
            // sooner than in Unity.
            if (t > 0f) Pending.Add((obj, Time.time + t));
            else DestroyNow(obj);
        }

        public static void DestroyImmediate(Object obj) => DestroyNow(obj);
        /// <summary>
        /// allowAssets is ignored and any object is destroyed, while Unity refuses to destroy
        /// assets unless allowAssets is true.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowAssets) => DestroyNow(obj);

        // Runs the destroys whose time has come (called by Engine.Frame).
        internal static void RunPending()
        {
            for (int i = 0; i < Pending.Count; i++)
                if (Pending[i].due <= Time.time) { var o = Pending[i].obj; Pending.RemoveAt(i--); DestroyNow(o); }
        }

        internal static void DestroyNow(Object obj)
        {
            if (!obj) return;
            // Destroying a Transform silently does nothing here, whereas Unity rejects it with an
            // error.
            if (obj is GameObject go) go.Teardown();
            else if (obj is Component c && !(c is Transform)) { c.gameObject?.components.Remove(c); c.destroyed = true; c.OnDestroyed(); }
            else if (!(obj is Transform)) obj.destroyed = true;
        }

        public static void DontDestroyOnLoad(Object target)
        {
            var go = target as GameObject ?? (target as Component)?.gameObject;
            // The root of whatever object is passed gets marked. Unity applies DontDestroyOnLoad
            // only to root objects, or components on them, and warns otherwise.
            if (go) go.transform.root.gameObject.persistent = true;
        }

        public static T Instantiate<T>(T original) where T : Object => Clone(original, true);

        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            var copy = Clone(original, false);
            (copy as GameObject)?.transform.SetParent(parent, false);
            (copy as Component)?.transform.SetParent(parent, false);
            return copy;
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            var copy = Clone(original, true);
            (copy as GameObject)?.transform.SetPositionAndRotation(position, rotation);
            (copy as Component)?.transform.SetPositionAndRotation(position, rotation);
            return copy;
        }

        // A game object (or a component's game object) is copied with its tree, the top keeping the original's
        // world pose (world) or its local pose; any other object is copied alone.
        private static T Clone<T>(T original, bool world) where T : Object
        {
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            var src = original as GameObject ?? (original as Component)?.gameObject;
            if (src == null)
            {
                var copy = (T)Copy(original);
                map[original] = copy;
                Remap(copy, map);
                copy.name = original.name + "(Clone)";
                return copy;
            }
            var go = CloneTree(src, null, map);
            go.name = src.name + "(Clone)";
            if (world) go.transform.SetLocal(src.transform.position, src.transform.rotation, src.transform.lossyScale);
            foreach (var kv in new List<KeyValuePair<object, object>>(map))
                if (kv.Value is Component cc && !(cc is Transform)) Remap(cc, map);
            return (T)map[original];
        }

        // Copies a game object with its components and children; component fields that point into the copied tree are
        // pointed at the copies, plain helper objects of the stand-ins (e.g. modules) are copied too, assets stay shared.
        private static GameObject CloneTree(GameObject src, Transform parent, Dictionary<object, object> map)
        {
            var go = new GameObject(src.name) { layer = src.layer, tag = src.tag, hideFlags = src.hideFlags };
            go.activeSelf0 = src.activeSelf0;
            map[src] = go;
            map[src.transform] = go.transform;
            Transform st = src.transform, t = go.transform;
            t.SetLocal(st.localPosition, st.localRotation, st.localScale);
            if (parent != null) t.Attach(parent);
            foreach (var c in src.components)
                if (!(c is Transform)) { var cc = (Component)Copy(c); cc.gameObject = go; go.components.Add(cc); map[c] = cc; }
            foreach (var child in st.children.ToArray()) CloneTree(child.gameObject, t, map);
            return go;
        }

        private static object Copy(object o)
        {
            // MemberwiseClone copies every field, public or private. Unity's Instantiate copies
            // only serialized fields, so non-serialized state carries over to clones here but not
            // in Unity.
            var c = Mwc.Invoke(o, null);
            if (c is Il2CppObjectBase) PtrField?.SetValue(c, IntPtr.Zero);
            if (c is Object u) { u.destroyed = false; Register(u); }
            return c;
        }

        private static void Remap(object o, Dictionary<object, object> map)
        {
            for (var t = o.GetType(); t != null && t != typeof(Object) && t != typeof(object); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.FieldType.IsValueType) continue;
                    var v = f.GetValue(o);
                    if (v == null || v is string || v is Delegate) continue;
                    if (!map.TryGetValue(v, out var n))
                    {
                        var vt = v.GetType();
                        bool own = vt.Assembly == typeof(Object).Assembly && !(v is Array), list = vt.Namespace == "System.Collections.Generic";
                        if (v is Object || !(own || list || v is Array)) continue;
                        if (list) { try { n = Activator.CreateInstance(vt, v); } catch { continue; } }
                        else n = v is Array a ? a.Clone() : Copy(v);
                        map[v] = n;
                        if (own) Remap(n, map);
                    }
                    f.SetValue(o, n);
                }
        }

        public static Il2CppArrayBase<T> FindObjectsOfType<T>() where T : Object => new Il2CppReferenceArray<T>(Find<T>(typeof(T), false).ToArray());

        // Live objects of a type: the active scene's game objects and components, or (all) every live object.
        internal static List<T> Find<T>(Type type, bool all) where T : Object
        {
            var list = new List<T>();
            if (all)
            {
                lock (All)
                    foreach (var w in All)
                        if (w.TryGetTarget(out var o) && !o.destroyed && type.IsInstanceOfType(o)) list.Add((T)o);
            }
            else
                foreach (var go in GameObject.live.ToArray())
                {
                    if (!go.activeInHierarchy) continue;
                    if (type.IsInstanceOfType(go)) list.Add((T)(Object)go);
                    foreach (var c in go.components) if (type.IsInstanceOfType(c)) list.Add((T)(Object)c);
                }
            return list;
        }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> live = new();
        public static IReadOnlyList<GameObject> Live => live;
        internal readonly List<Component> components = new();
        internal bool activeSelf0 = true, persistent;
        public Transform transform { get; }
        public int layer { get; set; }
        /// <summary>
        /// Any string can be set as a tag here, while Unity throws when the tag is not defined in
        /// the project.
        /// </summary>
        public string tag { get; set; } = "Untagged";

        public GameObject() : this("New Game Object") { }

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            components.Add(transform);
            live.Add(this);
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = Mesh.Primitive(type);
            go.AddComponent<MeshRenderer>();
            switch (type)
            {
                case PrimitiveType.Sphere: go.AddComponent<SphereCollider>(); break;
                case PrimitiveType.Capsule: case PrimitiveType.Cylinder: go.AddComponent<CapsuleCollider>(); break;
                // Plane and Quad get a flat BoxCollider in this stub, whereas Unity gives both of
                // these primitives a MeshCollider.
                case PrimitiveType.Plane: go.AddComponent<BoxCollider>().size = new Vector3(10f, 0f, 10f); break;
                case PrimitiveType.Quad: go.AddComponent<BoxCollider>().size = new Vector3(1f, 1f, 0f); break;
                default: go.AddComponent<BoxCollider>(); break;
            }
            return go;
        }

        public bool activeSelf => activeSelf0;
        public bool activeInHierarchy => activeSelf0 && !destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        /// <summary>
        /// Only the flag changes and no enable or disable callbacks run, unlike Unity's SetActive.
        /// The same holds for Behaviour.enabled.
        /// </summary>
        public void SetActive(bool value) => activeSelf0 = value;

        public T AddComponent<T>() where T : Component, new() => (T)Add(new T());

        public Component AddComponent(Type type) => Add((Component)Activator.CreateInstance(type));

        private Component Add(Component c)
        {
            c.gameObject = this;
            components.Add(c);
            c.OnAttached();
            return c;
        }

        public T GetComponent<T>() where T : Component
        {
            foreach (var c in components) if (c is T t) return t;
            return null;
        }

        public Il2CppArrayBase<T> GetComponents<T>() where T : Component
        {
            var l = new List<T>();
            foreach (var c in components) if (c is T t) l.Add(t);
            return new Il2CppReferenceArray<T>(l.ToArray());
        }

        public T GetComponentInChildren<T>() where T : Component => GetComponentInChildren<T>(false);

        public T GetComponentInChildren<T>(bool includeInactive) where T : Component
        {
            var l = new List<T>();
            Collect(l, includeInactive, true);
            return l.Count > 0 ? l[0] : null;
        }

        public Il2CppArrayBase<T> GetComponentsInChildren<T>() where T : Component => GetComponentsInChildren<T>(false);

        public Il2CppArrayBase<T> GetComponentsInChildren<T>(bool includeInactive) where T : Component
        {
            var l = new List<T>();
            Collect(l, includeInactive, false);
            return new Il2CppReferenceArray<T>(l.ToArray());
        }

        private void Collect<T>(List<T> l, bool inactive, bool first) where T : Component
        {
            if (!inactive && !activeInHierarchy) return;
            foreach (var c in components) if (c is T t) { l.Add(t); if (first) return; }
            foreach (var k in transform.children) { k.gameObject.Collect(l, inactive, first); if (first && l.Count > 0) return; }
        }

        public T GetComponentInParent<T>() where T : Component => GetComponentInParent<T>(false);

        public T GetComponentInParent<T>(bool includeInactive) where T : Component
        {
            for (var t = transform; t != null; t = t.parent)
                if (includeInactive || t.gameObject.activeInHierarchy) { var c = t.gameObject.GetComponent<T>(); if (c != null) return c; }
            return null;
        }

        // Destroys the children, then the components, then this object.
        internal void Teardown()
        {
            foreach (var k in transform.children.ToArray()) k.gameObject.Teardown();
            for (int i = components.Count - 1; i >= 0; i--) { var c = components[i]; c.destroyed = true; c.OnDestroyed(); }
            components.Clear();
            transform.Detach();
            live.Remove(this);
            destroyed = true;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject?.transform;
        public override string name { get => gameObject != null ? gameObject.name : base.name; set { if (gameObject != null) gameObject.name = value; else base.name = value; } }
        public string tag { get => gameObject.tag; set => gameObject.tag = value; }
        public T GetComponent<T>() where T : Component => gameObject.GetComponent<T>();
        public Il2CppArrayBase<T> GetComponents<T>() where T : Component => gameObject.GetComponents<T>();
        public T GetComponentInParent<T>() where T : Component => gameObject.GetComponentInParent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) where T : Component => gameObject.GetComponentInChildren<T>(includeInactive);
        public Il2CppArrayBase<T> GetComponentsInChildren<T>() where T : Component => gameObject.GetComponentsInChildren<T>(false);
        public Il2CppArrayBase<T> GetComponentsInChildren<T>(bool includeInactive) where T : Component => gameObject.GetComponentsInChildren<T>(includeInactive);
        public Il2CppSystem.Type GetIl2CppType() => new Il2CppSystem.Type(GetType());
        internal virtual void OnAttached() { }
        internal virtual void OnDestroyed() { }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled => enabled && gameObject != null && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour { }

    public class ScriptableObject : Object
    {
        public static ScriptableObject CreateInstance(Il2CppSystem.Type type) => (ScriptableObject)Activator.CreateInstance(type.SystemType);
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
    }

    public static class Resources
    {
        public static Il2CppReferenceArray<Object> FindObjectsOfTypeAll(Il2CppSystem.Type type) => new Il2CppReferenceArray<Object>(Object.Find<Object>(type.SystemType, true).ToArray());
    }
}
