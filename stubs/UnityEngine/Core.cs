// Stand-in for the Unity engine (UnityEngine.dll and its modules): see README.md.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags { HideAndDontSave = 61 }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    public class Object
    {
        static int s_nextId;
        static readonly List<WeakReference<Object>> s_loaded = new List<WeakReference<Object>>();
        static int s_prune = 1024;
        int m_id;
        internal string m_name = "";
        internal bool m_destroyed;

        public Object() { Register(); }

        // Also run for copies made without a constructor (see Cloner).
        internal void Register()
        {
            m_id = ++s_nextId;
            m_destroyed = false;
            s_loaded.Add(new WeakReference<Object>(this));
            if (s_loaded.Count > s_prune)
            {
                s_loaded.RemoveAll(w => !w.TryGetTarget(out var o) || o.m_destroyed);
                s_prune = Math.Max(1024, s_loaded.Count * 2);
            }
        }

        // Every object alive now, in creation order (assets, prefabs and inactive objects included).
        internal static IEnumerable<Object> Loaded()
        {
            foreach (var w in s_loaded.ToArray())
                if (w.TryGetTarget(out var o) && !o.m_destroyed) yield return o;
        }

        public string name
        {
            get => this is Component c && c.m_go != null ? c.m_go.m_name : m_name;
            set { if (this is Component c && c.m_go != null) c.m_go.m_name = value ?? ""; else m_name = value ?? ""; }
        }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => m_id;
        public override int GetHashCode() => m_id;
        public override bool Equals(object other) => other is Object o ? this == o : other == null && m_destroyed;
        public override string ToString() => m_destroyed ? "null" : name + " (" + GetType().FullName + ")";

        static bool IsNull(Object o) => (object)o == null || o.m_destroyed;
        public static bool operator ==(Object x, Object y)
        {
            bool xn = IsNull(x), yn = IsNull(y);
            return xn || yn ? xn && yn : ReferenceEquals(x, y);
        }
        public static bool operator !=(Object x, Object y) => !(x == y);
        public static implicit operator bool(Object exists) => !IsNull(exists);

        public static T Instantiate<T>(T original) where T : Object => (T)Cloner.Clone(original, null, false, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Cloner.Clone(original, parent, false, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
            => (T)Cloner.Clone(original, null, true, (position, rotation));

        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t)
        {
            if (IsNull(obj)) return;
            EngineLoop.ScheduleDestroy(obj, t);
        }
        public static void DestroyImmediate(Object obj)
        {
            if (!IsNull(obj)) EngineLoop.DestroyNow(obj);
        }
        // Keeps the object's root across scene loads (EngineLoop.UnloadScene).
        public static void DontDestroyOnLoad(Object target)
        {
            // Here the root of any object is kept; Unity keeps only root objects and their
            // components, and for a child it just logs a warning.
            var go = target as GameObject ?? (target as Component)?.m_go;
            if (go is not null) go.transform.root.m_go.m_keep = true;
        }

        // Objects in the scene on active objects; for other types (not in a scene) every loaded one.
        public static T[] FindObjectsOfType<T>() where T : Object
        {
            var found = new List<T>();
            foreach (var go in GameObject.s_scene.ToArray())
            {
                if (go.m_destroyed || !go.activeInHierarchy) continue;
                if (go is T g) found.Add(g);
                foreach (var c in go.m_comps) if (!c.m_destroyed && c is T t) found.Add(t);
            }
            if (!typeof(GameObject).IsAssignableFrom(typeof(T)) && !typeof(Component).IsAssignableFrom(typeof(T)))
                found.AddRange(Loaded().OfType<T>().Where(o => !(o is GameObject) && !(o is Component)));
            return found.ToArray();
        }
    }

    public class Component : Object
    {
        [ThreadStatic] internal static GameObject s_constructing;
        internal GameObject m_go;

        public Component() { m_go = s_constructing; }

        public GameObject gameObject => m_go;
        public Transform transform => m_go?.transform;

        public T GetComponent<T>() => m_go.GetComponent<T>();
        public T[] GetComponents<T>() => m_go.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => m_go.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => m_go.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => m_go.GetComponentInParent<T>();
    }

    public class Behaviour : Component
    {
        internal bool m_enabled = true;
        public bool enabled
        {
            get => m_enabled;
            set { if (m_enabled == value) return; m_enabled = value; if (this is MonoBehaviour mb) EngineLoop.Refresh(mb); }
        }
        public bool isActiveAndEnabled => m_enabled && m_go != null && m_go.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool m_awoken, m_live, m_started;

        public Coroutine StartCoroutine(IEnumerator routine) => EngineLoop.StartCoroutine(this, routine);
        public void Invoke(string methodName, float time) => EngineLoop.AddInvoke(this, methodName, time, -1f);
        public void InvokeRepeating(string methodName, float time, float repeatRate) => EngineLoop.AddInvoke(this, methodName, time, repeatRate);
    }

    public class ScriptableObject : Object
    {
        internal bool m_awoken, m_live;

        public static T CreateInstance<T>() where T : ScriptableObject
        {
            var so = (T)Activator.CreateInstance(typeof(T), true);
            EngineLoop.Wake(so);
            return so;
        }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> s_scene = new List<GameObject>();
        internal readonly List<Component> m_comps = new List<Component>();
        internal bool m_active = true;
        internal bool m_keep;
        Transform m_transform;

        public GameObject(string name) : this(name, null) { }
        public GameObject(string name, params Type[] components)
        {
            m_name = name ?? "";
            bool rect = components != null && components.Contains(typeof(RectTransform));
            m_transform = (Transform)Create(rect ? typeof(RectTransform) : typeof(Transform));
            m_comps.Add(m_transform);
            s_scene.Add(this);
            if (components != null)
                foreach (var t in components) if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }

        Component Create(Type type)
        {
            var prev = Component.s_constructing;
            Component.s_constructing = this;
            try { var c = (Component)Activator.CreateInstance(type, true); c.m_go = this; return c; }
            catch (TargetInvocationException e) { throw e.InnerException ?? e; }
            finally { Component.s_constructing = prev; }
        }

        // A component placed without waking it (the copy of Instantiate wakes the whole tree afterwards).
        internal Component AddQuiet(Type type)
        {
            if (typeof(Transform).IsAssignableFrom(type))
            {
                if (type != m_transform.GetType()) ReplaceTransform(type);
                return m_transform;
            }
            var c = Create(type);
            m_comps.Add(c);
            if (c is MonoBehaviour mb) EngineLoop.Track(mb);
            return c;
        }

        void ReplaceTransform(Type type)
        {
            var old = m_transform;
            var t = (Transform)Create(type);
            t.m_localPosition = old.m_localPosition; t.m_localRotation = old.m_localRotation; t.m_localScale = old.m_localScale;
            t.m_parent = old.m_parent;
            if (old.m_parent is not null) old.m_parent.m_children[old.m_parent.m_children.IndexOf(old)] = t;
            t.m_children.AddRange(old.m_children);
            foreach (var ch in t.m_children) ch.m_parent = t;
            old.m_children.Clear();
            old.m_destroyed = true;
            m_comps[0] = m_transform = t;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type componentType)
        {
            if (m_destroyed) return null;
            var c = AddQuiet(componentType);
            if (c is MonoBehaviour mb) EngineLoop.Refresh(mb);
            return c;
        }

        public Transform transform => m_transform;
        /// <summary>
        /// Any int is stored here; Unity rejects a layer outside 0 to 31 with an error. The physics
        /// queries build a mask bit with 1 &lt;&lt; layer.
        /// </summary>
        public int layer { get; set; }
        public bool activeSelf => m_active;
        public bool activeInHierarchy
        {
            get
            {
                if (m_destroyed) return false;
                for (var t = m_transform; t is not null; t = t.m_parent) if (!t.m_go.m_active) return false;
                return true;
            }
        }
        public void SetActive(bool value)
        {
            if (m_active == value || m_destroyed) return;
            m_active = value;
            // A source switched off with its object stops, and stays stopped when it is switched on.
            if (!value) foreach (var a in GetComponentsInChildren<AudioSource>(true)) a.m_playing = false;
            EngineLoop.Refresh(this);
        }

        static bool Match<T>(Component c) => !c.m_destroyed && c is T;

        public T GetComponent<T>() { foreach (var c in m_comps) if (Match<T>(c)) return (T)(object)c; return default; }
        public T[] GetComponents<T>() => m_comps.Where(Match<T>).Cast<T>().ToArray();

        // The tree below this object (itself first, depth first), skipping inactive ones unless asked.
        internal IEnumerable<GameObject> Tree(bool includeInactive)
            => includeInactive || activeInHierarchy ? Walk(includeInactive) : Enumerable.Empty<GameObject>();
        IEnumerable<GameObject> Walk(bool includeInactive)
        {
            yield return this;
            for (int i = 0; i < m_transform.m_children.Count; i++)
            {
                var ch = m_transform.m_children[i].m_go;
                if (includeInactive || ch.m_active) foreach (var g in ch.Walk(includeInactive)) yield return g;
            }
        }

        public T GetComponentInChildren<T>(bool includeInactive = false) { foreach (var g in Tree(includeInactive)) { var c = g.GetComponent<T>(); if (c != null) return c; } return default; }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => Tree(includeInactive).SelectMany(g => g.GetComponents<T>()).ToArray();
        public T GetComponentInParent<T>()
        {
            for (var t = m_transform; t is not null; t = t.m_parent)
            {
                if (!t.m_go.activeInHierarchy) continue;
                var c = t.m_go.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }
    }

    public class Transform : Component
    {
        internal Transform m_parent;
        internal readonly List<Transform> m_children = new List<Transform>();
        internal Vector3 m_localPosition;
        internal Quaternion m_localRotation = Quaternion.identity;
        internal Vector3 m_localScale = Vector3.one;

        public Vector3 localPosition { get => m_localPosition; set => m_localPosition = value; }
        public Quaternion localRotation { get => m_localRotation; set => m_localRotation = value; }
        public Vector3 localScale { get => m_localScale; set => m_localScale = value; }

        public Vector3 position
        {
            get => m_parent is null ? m_localPosition : m_parent.TransformPoint(m_localPosition);
            set => m_localPosition = m_parent is null ? value : m_parent.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => m_parent is null ? m_localRotation : m_parent.rotation * m_localRotation;
            set => m_localRotation = m_parent is null ? value : Quaternion.Inverse(m_parent.rotation) * value;
        }
        public Vector3 eulerAngles => rotation.eulerAngles;
        public Vector3 lossyScale => m_parent is null ? m_localScale : Vector3.Scale(m_parent.lossyScale, m_localScale);
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation) { this.position = position; this.rotation = rotation; }
        public Vector3 TransformPoint(Vector3 position)
        {
            var p = m_localRotation * Vector3.Scale(m_localScale, position) + m_localPosition;
            return m_parent is null ? p : m_parent.TransformPoint(p);
        }
        public Vector3 InverseTransformPoint(Vector3 position)
        {
            var p = m_parent is null ? position : m_parent.InverseTransformPoint(position);
            p = Quaternion.Inverse(m_localRotation) * (p - m_localPosition);
            return new Vector3(Div(p.x, m_localScale.x), Div(p.y, m_localScale.y), Div(p.z, m_localScale.z));
        }
        static float Div(float a, float b) => b == 0f ? 0f : a / b;
        public Vector3 TransformDirection(Vector3 direction) => rotation * direction;
        public Vector3 InverseTransformDirection(Vector3 direction) => Quaternion.Inverse(rotation) * direction;

        public Transform parent { get => m_parent; set => SetParent(value, true); }
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if ((object)parent == m_parent || m_destroyed) return;
            if (parent != null && parent.IsChildOf(this)) { Debug.LogError("SetParent: a transform cannot be its own ancestor"); return; }
            Vector3 pos = position, scale = lossyScale;
            Quaternion rot = rotation;
            m_parent?.m_children.Remove(this);
            m_parent = parent;
            parent?.m_children.Add(this);
            if (worldPositionStays)
            {
                position = pos; rotation = rot;
                var ps = parent == null ? Vector3.one : parent.lossyScale;
                m_localScale = new Vector3(Div(scale.x, ps.x), Div(scale.y, ps.y), Div(scale.z, ps.z));
            }
            EngineLoop.Refresh(m_go);
        }
        public Transform root { get { var t = this; while (t.m_parent is not null) t = t.m_parent; return t; } }
        public int childCount => m_children.Count;
        public Transform GetChild(int index) => m_children[index];
        public bool IsChildOf(Transform parent) { for (var t = this; t is not null; t = t.m_parent) if (ReferenceEquals(t, parent)) return true; return false; }
        public Transform Find(string n)
        {
            var t = this;
            foreach (var part in n.Split('/'))
            {
                t = t.m_children.FirstOrDefault(c => c.m_go.m_name == part);
                if (t == null) return null;
            }
            return t;
        }
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);
        // Corners around the middle (the pivot), from the bottom left, clockwise.
        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            float x = sizeDelta.x * 0.5f, y = sizeDelta.y * 0.5f;
            fourCornersArray[0] = TransformPoint(new Vector3(-x, -y)); fourCornersArray[1] = TransformPoint(new Vector3(-x, y));
            fourCornersArray[2] = TransformPoint(new Vector3(x, y)); fourCornersArray[3] = TransformPoint(new Vector3(x, -y));
        }
    }

    public sealed class WaitForSeconds
    {
        internal readonly float m_Seconds;
        public WaitForSeconds(float seconds) { m_Seconds = seconds; }
    }

    public sealed class Coroutine
    {
        internal MonoBehaviour m_owner;
                internal readonly Stack<IEnumerator> m_stack = new Stack<IEnumerator>();
        internal bool m_done;
        internal int m_waitFrame;
        internal double m_waitUntil;
        internal Coroutine m_waitFor;
        internal Coroutine() { }
    }

    public static class Time
    {
        internal static double s_time, s_unscaled, s_fixed;
        internal static bool s_inFixed;
        static float s_delta;

        public static float time => (float)(s_inFixed ? s_fixed : s_time);
        public static double timeAsDouble => s_inFixed ? s_fixed : s_time;
        public static float deltaTime { get => s_inFixed ? fixedDeltaTime : s_delta; internal set => s_delta = value; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float unscaledTime => (float)s_unscaled;
        public static float unscaledDeltaTime { get; internal set; }
        /// <summary>
        /// This is the same value as unscaledTime, so it moves only when the loop steps it. In
        /// Unity it is wall-clock time and keeps growing within a frame.
        /// </summary>
        public static float realtimeSinceStartup => (float)s_unscaled;
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; internal set; }
    }

    public static class Debug
    {
        /// <summary>
        /// Both methods here only write to standard output, and the context object is ignored;
        /// Unity sends these to its console and log, where the context marks the object.
        /// </summary>
        public static void LogError(object message) => System.Console.WriteLine("[Error] " + message);
        public static void LogException(Exception exception) => LogException(exception, null);
        public static void LogException(Exception exception, Object context) => System.Console.WriteLine("[Exception] " + exception);
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Loaded().OfType<T>().ToArray();
    }

    // Nothing here saves preferences: every key is absent.
    public static class PlayerPrefs
    {
        public static bool HasKey(string key) => false;
        public static float GetFloat(string key, float defaultValue = 0f) => defaultValue;
    }
}
