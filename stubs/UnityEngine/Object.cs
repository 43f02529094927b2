// Stand-in for Unity's object model (Object, GameObject, Component, Behaviour, MonoBehaviour, ScriptableObject): a plain in-memory scene.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
namespace UnityEngine
{
    public enum HideFlags { HideAndDontSave = 61 }

    public partial class Object
    {
        [NonSerialized] internal bool destroyed;
        [NonSerialized] string objectName = "";
        [NonSerialized] public HideFlags hideFlags;
        public virtual string name { get => objectName; set => objectName = value; }
        static bool Alive(Object o) => (object)o != null && !o.destroyed;
        public static implicit operator bool(Object o) => Alive(o);
        public static bool operator ==(Object a, Object b) => (object)a == null ? !Alive(b) : (object)b == null ? !Alive(a) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static void Destroy(Object o) { if (o) EngineLoop.doomed.Add(o); }
        internal virtual void DestroyNow() => destroyed = true;
        public static T FindFirstObjectByType<T>() where T : Object
        {
            foreach (var g in EngineLoop.objects) if (g.activeInHierarchy) foreach (var c in g.components) if (c is T t) return t;
            return null;
        }
        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            // Only GameObject originals work here; Unity also clones from a component and returns
            // the clone's matching component.
            var source = original as GameObject; var map = new Dictionary<object, object>();
            var root = Copy(source, map); root.name = source.name + "(Clone)"; root.active = false;
            root.transform.SetParent(parent, false);
            foreach (var pair in map)
                for (var t = pair.Key.GetType(); pair.Key is Component && !(pair.Key is Transform) && t != typeof(Component); t = t.BaseType)
                    foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (!f.IsNotSerialized && (t.Assembly == typeof(Object).Assembly || f.IsPublic))
                            f.SetValue(pair.Value, Remap(f.GetValue(pair.Key), map));
            root.SetActive(source.active);
            return (T)(Object)root;
        }
        static GameObject Copy(GameObject source, Dictionary<object, object> map)
        {
            var g = new GameObject(source.name) { tag = source.tag, layer = source.layer, active = source.active }; Transform s = source.transform, t = g.transform;
            map[source] = g; map[s] = t; t.localPosition = s.localPosition; t.localRotation = s.localRotation; t.localScale = s.localScale;
            foreach (var c in source.components) if (!(c is Transform)) { var n = (Component)Activator.CreateInstance(c.GetType(), true); map[c] = n; g.Attach(n); }
            foreach (Transform child in source.transform) Copy(child.gameObject, map).transform.SetParent(g.transform, false);
            return g;
        }
        static object Remap(object v, Dictionary<object, object> map)
        {
            if (v is Object && map.TryGetValue(v, out var m)) return m;
            if (v is Array a) { var c = (Array)a.Clone(); if (!a.GetType().GetElementType().IsValueType) for (int i = 0; i < a.Length; i++) c.SetValue(Remap(a.GetValue(i), map), i); return c; }
            if (v is IDictionary d) { var c = (IDictionary)Activator.CreateInstance(v.GetType()); foreach (DictionaryEntry e in d) c[Remap(e.Key, map)] = Remap(e.Value, map); return c; }
            if (v is IList l && v.GetType().IsGenericType) { var c = (IList)Activator.CreateInstance(v.GetType()); foreach (var e in l) c.Add(Remap(e, map)); return c; }
            // Other reference values, such as instances of serializable plain classes, are shared
            // with the original here, while Unity gives the clone its own copy.
            return v;
        }
    }

    public sealed partial class GameObject : Object
    {
        [NonSerialized] internal readonly List<Component> components = new List<Component>();
        [NonSerialized] internal bool active = true;
        public string tag = "Untagged";
        public int layer;
        public Transform transform { get; }
        public GameObject(string name) { this.name = name; transform = new Transform(); Attach(transform); EngineLoop.objects.Add(this); }
        internal void Attach(Component c) { c.go = this; components.Add(c); if (c is MonoBehaviour b) EngineLoop.Register(b); }
        public Component AddComponent(Type type)
        {
            foreach (RequireComponent r in type.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (var t in r.types) if (!GetComponent(t)) AddComponent(t);
            var c = (Component)Activator.CreateInstance(type, true); Attach(c);
            if (activeInHierarchy) c.Wake();
            return c;
        }
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component GetComponent(Type t) => components.FirstOrDefault(t.IsInstanceOfType);
        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public T[] GetComponents<T>() => components.OfType<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) { var l = new List<T>(); Collect(l, includeInactive); return l.ToArray(); }
        void Collect<T>(List<T> l, bool inactive)
        {
            if (!inactive && !activeInHierarchy) return;
            l.AddRange(components.OfType<T>());
            foreach (Transform t in transform) t.gameObject.Collect(l, inactive);
        }
        public bool CompareTag(string tag) => this.tag == tag;
        public bool activeSelf => active;
        public bool activeInHierarchy => active && (!transform.parent || transform.parent.gameObject.activeInHierarchy);
        public void SetActive(bool value)
        {
            if (active == value) return;
            bool was = activeInHierarchy; active = value;
            if (was != activeInHierarchy) Propagate(!was);
        }
        internal void Propagate(bool on)
        {
            foreach (var c in components.ToArray()) if (on) c.Wake(); else c.Sleep();
            foreach (Transform t in transform.children.ToArray()) if (t.gameObject.active) t.gameObject.Propagate(on);
        }
        public static GameObject Find(string name) => EngineLoop.objects.FirstOrDefault(g => g.activeInHierarchy && Path(g.transform).EndsWith("/" + name));
        static string Path(Transform t) => (t.parent ? Path(t.parent) : "") + "/" + t.name;
        internal override void DestroyNow()
        {
            if (destroyed) return;
            foreach (var c in components.ToArray()) c.DestroyNow();
            foreach (Transform t in transform.children.ToArray()) t.gameObject.DestroyNow();
            transform.parent?.children.Remove(transform);
            EngineLoop.objects.Remove(this); destroyed = true;
        }
    }

    public partial class Component : Object
    {
        [NonSerialized] internal GameObject go;
        [NonSerialized] internal bool awoken;
        public GameObject gameObject => go;
        public Transform transform => go.transform;
        public override string name { get => go.name; set => go.name = value; }
        public bool CompareTag(string tag) => go.CompareTag(tag);
        public T GetComponent<T>() => go.GetComponent<T>();
        public T[] GetComponents<T>() => go.GetComponents<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => go.GetComponentsInChildren<T>(includeInactive);
        internal object Call(string method, params object[] args)
        {
            var m = EngineLoop.Method(GetType(), method);
            try { return m?.Invoke(this, args); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); return null; }
        }
        internal void Wake() { if (!awoken) { awoken = true; Call("Awake"); } }
        internal void Sleep() { if (this is MonoBehaviour m) m.StopAllCoroutines(); }
        internal override void DestroyNow()
        {
            if (destroyed) return;
            if (go.activeInHierarchy) Sleep();
            if (awoken) Call("OnDestroy");
            destroyed = true; go.components.Remove(this);
            if (this is MonoBehaviour b) EngineLoop.behaviours.Remove(b);
        }
    }

    public partial class Behaviour : Component
    {
        /// <summary>
        /// A plain field here, so changing it calls no OnEnable or OnDisable as Unity's property
        /// does.
        /// </summary>
        public bool enabled = true;
        public bool isActiveAndEnabled => enabled && go.activeInHierarchy;
    }

    public partial class MonoBehaviour : Behaviour
    {
        [NonSerialized] internal bool started;
        [NonSerialized] internal int order;
        public Coroutine StartCoroutine(IEnumerator routine) => EngineLoop.Start(this, routine);
        public void StopAllCoroutines() { foreach (var c in EngineLoop.routines) if (c.owner == this) c.done = true; }
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// Only constructs the object here; Unity also calls Awake and OnEnable on the new
        /// instance.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
    }
}
