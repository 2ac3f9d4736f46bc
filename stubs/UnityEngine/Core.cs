// Stand-in for the Unity engine (UnityEngine.dll and its modules): see README.md.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags
    {
        None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8,
        DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61
    }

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
        public static T Instantiate<T>(T original, Transform parent) where T : Object => Instantiate(original, parent, false);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
            => (T)Cloner.Clone(original, parent, worldPositionStays, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
            => (T)Cloner.Clone(original, null, true, (position, rotation));
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
            => (T)Cloner.Clone(original, parent, true, (position, rotation));

        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t)
        {
            if (IsNull(obj)) return;
            EngineLoop.ScheduleDestroy(obj, t);
        }
        public static void DestroyImmediate(Object obj) => DestroyImmediate(obj, false);
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets)
        {
            if (!IsNull(obj)) EngineLoop.DestroyNow(obj);
        }
        public static void DontDestroyOnLoad(Object target) { }

        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType(typeof(T)).Cast<T>().ToArray();
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object => FindObjectsOfType(typeof(T), includeInactive).Cast<T>().ToArray();
        public static Object[] FindObjectsOfType(Type type) => FindObjectsOfType(type, false);
        public static Object[] FindObjectsOfType(Type type, bool includeInactive)
        {
            var found = new List<Object>();
            foreach (var go in GameObject.s_scene.ToArray())
            {
                if (go.m_destroyed || (!includeInactive && !go.activeInHierarchy)) continue;
                if (type.IsInstanceOfType(go)) found.Add(go);
                foreach (var c in go.m_comps) if (!c.m_destroyed && type.IsInstanceOfType(c)) found.Add(c);
            }
            if (!typeof(GameObject).IsAssignableFrom(type) && !typeof(Component).IsAssignableFrom(type))
                found.AddRange(Loaded().Where(o => type.IsInstanceOfType(o) && !(o is GameObject) && !(o is Component)));
            return found.ToArray();
        }
        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();
    }

    public class Component : Object
    {
        [ThreadStatic] internal static GameObject s_constructing;
        internal GameObject m_go;

        public Component() { m_go = s_constructing; }

        public GameObject gameObject => m_go;
        public Transform transform => m_go?.transform;
        public string tag { get => m_go.tag; set => m_go.tag = value; }
        public bool CompareTag(string tag) => m_go.CompareTag(tag);

        public T GetComponent<T>() => m_go.GetComponent<T>();
        public Component GetComponent(Type type) => m_go.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => m_go.TryGetComponent(out component);
        public T[] GetComponents<T>() => m_go.GetComponents<T>();
        public void GetComponents<T>(List<T> results) => m_go.GetComponents(results);
        public Component[] GetComponents(Type type) => m_go.GetComponents(type);
        public T GetComponentInChildren<T>() => m_go.GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => m_go.GetComponentInChildren<T>(includeInactive);
        public Component GetComponentInChildren(Type t) => m_go.GetComponentInChildren(t, false);
        public Component GetComponentInChildren(Type t, bool includeInactive) => m_go.GetComponentInChildren(t, includeInactive);
        public T[] GetComponentsInChildren<T>() => m_go.GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => m_go.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result) => m_go.GetComponentsInChildren(includeInactive, result);
        public Component[] GetComponentsInChildren(Type t, bool includeInactive = false) => m_go.GetComponentsInChildren(t, includeInactive);
        public T GetComponentInParent<T>() => m_go.GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => m_go.GetComponentInParent<T>(includeInactive);
        public Component GetComponentInParent(Type t) => m_go.GetComponentInParent(t, false);
        public T[] GetComponentsInParent<T>() => m_go.GetComponentsInParent<T>(false);
        public T[] GetComponentsInParent<T>(bool includeInactive) => m_go.GetComponentsInParent<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        internal bool m_enabled = true;
        public bool enabled
        {
            get => m_enabled;
            set { if (m_enabled == value) return; m_enabled = value; if (this is MonoBehaviour mb) EngineLoop.Refresh(mb); }
        }
        public bool isActiveAndEnabled => this && m_enabled && m_go != null && m_go.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool m_awoken, m_live, m_started;

        public Coroutine StartCoroutine(IEnumerator routine) => EngineLoop.StartCoroutine(this, routine);
        public void StopCoroutine(Coroutine routine) => EngineLoop.StopCoroutines(this, c => c == routine);
        public void StopCoroutine(IEnumerator routine) => EngineLoop.StopCoroutines(this, c => c.m_routine == routine);
        public void StopAllCoroutines() => EngineLoop.StopCoroutines(this, c => true);

        public void Invoke(string methodName, float time) => EngineLoop.AddInvoke(this, methodName, time, -1f);
        public void InvokeRepeating(string methodName, float time, float repeatRate) => EngineLoop.AddInvoke(this, methodName, time, repeatRate);
        public void CancelInvoke() => EngineLoop.CancelInvokes(this, null);
        public void CancelInvoke(string methodName) => EngineLoop.CancelInvokes(this, methodName);
        public bool IsInvoking() => EngineLoop.IsInvoking(this, null);
        public bool IsInvoking(string methodName) => EngineLoop.IsInvoking(this, methodName);

        public static void print(object message) => Debug.Log(message);
    }

    public class ScriptableObject : Object
    {
        internal bool m_awoken, m_live;

        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type type)
        {
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            EngineLoop.Wake(so);
            return so;
        }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> s_scene = new List<GameObject>();
        internal readonly List<Component> m_comps = new List<Component>();
        internal bool m_active = true;
        Transform m_transform;

        public GameObject() : this("New Game Object") { }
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
            if (old.m_parent != null) old.m_parent.m_children[old.m_parent.m_children.IndexOf(old)] = t;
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
        public GameObject gameObject => this;
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        public bool CompareTag(string tag) => this.tag == tag;
        public bool activeSelf => m_active;
        public bool activeInHierarchy
        {
            get
            {
                if (m_destroyed) return false;
                for (var t = m_transform; t != null; t = t.m_parent) if (!t.m_go.m_active) return false;
                return true;
            }
        }
        public void SetActive(bool value)
        {
            if (m_active == value || m_destroyed) return;
            m_active = value;
            EngineLoop.Refresh(this);
        }

        static bool Match<T>(Component c) => !c.m_destroyed && c is T;

        public T GetComponent<T>() { foreach (var c in m_comps) if (Match<T>(c)) return (T)(object)c; return default; }
        public Component GetComponent(Type type) { foreach (var c in m_comps) if (!c.m_destroyed && type.IsInstanceOfType(c)) return c; return null; }
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null; }
        public T[] GetComponents<T>() => m_comps.Where(Match<T>).Cast<T>().ToArray();
        public void GetComponents<T>(List<T> results) { results.Clear(); results.AddRange(GetComponents<T>()); }
        public Component[] GetComponents(Type type) => m_comps.Where(c => !c.m_destroyed && type.IsInstanceOfType(c)).ToArray();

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
        IEnumerable<GameObject> Ancestry(bool includeInactive)
        {
            for (var t = m_transform; t != null; t = t.m_parent)
                if (includeInactive || t.m_go.activeInHierarchy) yield return t.m_go;
        }

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) { foreach (var g in Tree(includeInactive)) { var c = g.GetComponent<T>(); if (c != null) return c; } return default; }
        public Component GetComponentInChildren(Type type, bool includeInactive = false) => Tree(includeInactive).Select(g => g.GetComponent(type)).FirstOrDefault(c => c != null);
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => Tree(includeInactive).SelectMany(g => g.GetComponents<T>()).ToArray();
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) { results.Clear(); results.AddRange(GetComponentsInChildren<T>(includeInactive)); }
        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false) => Tree(includeInactive).SelectMany(g => g.GetComponents(type)).ToArray();
        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) { foreach (var g in Ancestry(includeInactive)) { var c = g.GetComponent<T>(); if (c != null) return c; } return default; }
        public Component GetComponentInParent(Type type, bool includeInactive = false) => Ancestry(includeInactive).Select(g => g.GetComponent(type)).FirstOrDefault(c => c != null);
        public T[] GetComponentsInParent<T>(bool includeInactive = false) => Ancestry(includeInactive).SelectMany(g => g.GetComponents<T>()).ToArray();

        public static GameObject Find(string name)
        {
            foreach (var go in s_scene)
                if (!go.m_destroyed && go.activeInHierarchy && (go.m_name == name || (name.Contains('/') && Path(go).EndsWith(name)))) return go;
            return null;
        }
        static string Path(GameObject go) => go.m_transform.m_parent == null ? "/" + go.m_name : Path(go.m_transform.m_parent.m_go) + "/" + go.m_name;
    }

    public class Transform : Component, IEnumerable
    {
        internal Transform m_parent;
        internal readonly List<Transform> m_children = new List<Transform>();
        internal Vector3 m_localPosition;
        internal Quaternion m_localRotation = Quaternion.identity;
        internal Vector3 m_localScale = Vector3.one;

        public Vector3 localPosition { get => m_localPosition; set => m_localPosition = value; }
        public Quaternion localRotation { get => m_localRotation; set => m_localRotation = value.normalized; }
        public Vector3 localScale { get => m_localScale; set => m_localScale = value; }
        public Vector3 localEulerAngles { get => m_localRotation.eulerAngles; set => m_localRotation = Quaternion.Euler(value); }

        public Vector3 position
        {
            get => m_parent == null ? m_localPosition : m_parent.TransformPoint(m_localPosition);
            set => m_localPosition = m_parent == null ? value : m_parent.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => m_parent == null ? m_localRotation : m_parent.rotation * m_localRotation;
            set => m_localRotation = (m_parent == null ? value : Quaternion.Inverse(m_parent.rotation) * value).normalized;
        }
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 lossyScale => m_parent == null ? m_localScale : Vector3.Scale(m_parent.lossyScale, m_localScale);
        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 right { get => rotation * Vector3.right; set => rotation = Quaternion.FromToRotation(Vector3.right, value); }
        public Vector3 up { get => rotation * Vector3.up; set => rotation = Quaternion.FromToRotation(Vector3.up, value); }
        public Matrix4x4 localToWorldMatrix => m_parent == null ? Matrix4x4.TRS(m_localPosition, m_localRotation, m_localScale) : m_parent.localToWorldMatrix * Matrix4x4.TRS(m_localPosition, m_localRotation, m_localScale);

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation) { this.position = position; this.rotation = rotation; }
        public void Translate(Vector3 translation) => Translate(translation, Space.Self);
        public void Translate(Vector3 translation, Space relativeTo) => position += relativeTo == Space.World ? translation : TransformDirection(translation);
        public void Translate(float x, float y, float z) => Translate(new Vector3(x, y, z));
        public void Rotate(Vector3 eulers, Space relativeTo = Space.Self)
        {
            var q = Quaternion.Euler(eulers);
            if (relativeTo == Space.Self) localRotation = m_localRotation * q;
            else rotation = q * rotation;
        }
        public void Rotate(float xAngle, float yAngle, float zAngle) => Rotate(new Vector3(xAngle, yAngle, zAngle));
        public void LookAt(Transform target) => LookAt(target.position, Vector3.up);
        public void LookAt(Vector3 worldPosition) => LookAt(worldPosition, Vector3.up);
        public void LookAt(Vector3 worldPosition, Vector3 worldUp) { var d = worldPosition - position; if (d != Vector3.zero) rotation = Quaternion.LookRotation(d, worldUp); }

        public Vector3 TransformPoint(Vector3 position)
        {
            var p = m_localRotation * Vector3.Scale(m_localScale, position) + m_localPosition;
            return m_parent == null ? p : m_parent.TransformPoint(p);
        }
        public Vector3 InverseTransformPoint(Vector3 position)
        {
            var p = m_parent == null ? position : m_parent.InverseTransformPoint(position);
            p = Quaternion.Inverse(m_localRotation) * (p - m_localPosition);
            return new Vector3(Div(p.x, m_localScale.x), Div(p.y, m_localScale.y), Div(p.z, m_localScale.z));
        }
        static float Div(float a, float b) => b == 0f ? 0f : a / b;
        public Vector3 TransformDirection(Vector3 direction) => rotation * direction;
        public Vector3 InverseTransformDirection(Vector3 direction) => Quaternion.Inverse(rotation) * direction;
        public Vector3 TransformVector(Vector3 vector) => TransformPoint(vector) - TransformPoint(Vector3.zero);
        public Vector3 InverseTransformVector(Vector3 vector) => InverseTransformPoint(vector) - InverseTransformPoint(Vector3.zero);

        public Transform parent { get => m_parent; set => SetParent(value, true); }
        public void SetParent(Transform parent) => SetParent(parent, true);
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if (parent == m_parent || m_destroyed) return;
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
        public Transform root { get { var t = this; while (t.m_parent != null) t = t.m_parent; return t; } }
        public int childCount => m_children.Count;
        public Transform GetChild(int index) => m_children[index];
        public bool IsChildOf(Transform parent) { for (var t = this; t != null; t = t.m_parent) if (t == parent) return true; return false; }
        public int GetSiblingIndex() => m_parent == null ? 0 : m_parent.m_children.IndexOf(this);
        public void SetSiblingIndex(int index)
        {
            if (m_parent == null) return;
            m_parent.m_children.Remove(this);
            m_parent.m_children.Insert(Math.Clamp(index, 0, m_parent.m_children.Count), this);
        }
        public void SetAsFirstSibling() => SetSiblingIndex(0);
        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);
        public void DetachChildren() { foreach (var c in m_children.ToArray()) c.SetParent(null); }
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
        public IEnumerator GetEnumerator() { for (int i = 0; i < m_children.Count; i++) yield return m_children[i]; }
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);
        public Vector2 anchoredPosition { get => localPosition; set => localPosition = new Vector3(value.x, value.y, localPosition.z); }
        public Rect rect => new Rect(-pivot.x * sizeDelta.x, -pivot.y * sizeDelta.y, sizeDelta.x, sizeDelta.y);
        public void GetLocalCorners(Vector3[] fourCornersArray)
        {
            var r = rect;
            fourCornersArray[0] = new Vector3(r.xMin, r.yMin); fourCornersArray[1] = new Vector3(r.xMin, r.yMax);
            fourCornersArray[2] = new Vector3(r.xMax, r.yMax); fourCornersArray[3] = new Vector3(r.xMax, r.yMin);
        }
        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            GetLocalCorners(fourCornersArray);
            for (int i = 0; i < 4; i++) fourCornersArray[i] = TransformPoint(fourCornersArray[i]);
        }
    }

    public enum Space { World, Self }

    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float m_Seconds;
        public WaitForSeconds(float seconds) { m_Seconds = seconds; }
    }

    public sealed class WaitForEndOfFrame : YieldInstruction { }
    public sealed class WaitForFixedUpdate : YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour m_owner;
        internal IEnumerator m_routine;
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
        public static float fixedTime => (float)s_fixed;
        public static double fixedTimeAsDouble => s_fixed;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float unscaledTime => (float)s_unscaled;
        public static double unscaledTimeAsDouble => s_unscaled;
        public static float unscaledDeltaTime { get; internal set; }
        public static float realtimeSinceStartup => (float)s_unscaled;
        public static double realtimeSinceStartupAsDouble => s_unscaled;
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; internal set; }
        public static bool inFixedTimeStep => s_inFixed;
    }

    public enum LogType { Error, Assert, Warning, Log, Exception }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public static event LogCallback logMessageReceived;
        public static bool isPlaying => true;
        internal static void Emit(string msg, string stack, LogType type) => logMessageReceived?.Invoke(msg, stack, type);
    }

    public static class Debug
    {
        static void Write(LogType type, object message, string stack = "")
        {
            string text = message?.ToString() ?? "Null";
            string prefix = type switch { LogType.Warning => "[Warning] ", LogType.Log => "", _ => "[Error] " };
            System.Console.WriteLine(prefix + text);
            Application.Emit(text, stack, type);
        }
        public static void Log(object message) => Write(LogType.Log, message);
        public static void Log(object message, Object context) => Write(LogType.Log, message);
        public static void LogFormat(string format, params object[] args) => Write(LogType.Log, string.Format(format, args));
        public static void LogWarning(object message) => Write(LogType.Warning, message);
        public static void LogWarning(object message, Object context) => Write(LogType.Warning, message);
        public static void LogWarningFormat(string format, params object[] args) => Write(LogType.Warning, string.Format(format, args));
        public static void LogError(object message) => Write(LogType.Error, message);
        public static void LogError(object message, Object context) => Write(LogType.Error, message);
        public static void LogErrorFormat(string format, params object[] args) => Write(LogType.Error, string.Format(format, args));
        public static void LogException(Exception exception) => Write(LogType.Exception, exception.GetType().FullName + ": " + exception.Message, exception.StackTrace ?? "");
        public static void LogException(Exception exception, Object context) => LogException(exception);
        public static void Assert(bool condition) { if (!condition) Write(LogType.Assert, "Assertion failed"); }
        public static void Assert(bool condition, object message) { if (!condition) Write(LogType.Assert, message); }
        public static void DrawLine(Vector3 start, Vector3 end, Color color = default, float duration = 0f) { }
        public static void DrawRay(Vector3 start, Vector3 dir, Color color = default, float duration = 0f) { }
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Loaded().OfType<T>().ToArray();
        public static Object[] FindObjectsOfTypeAll(Type type) => Object.Loaded().Where(type.IsInstanceOfType).ToArray();
    }

    public static class PlayerPrefs
    {
        static readonly Dictionary<string, object> s_values = new Dictionary<string, object>();
        public static bool HasKey(string key) => s_values.ContainsKey(key);
        public static float GetFloat(string key, float defaultValue = 0f) => s_values.TryGetValue(key, out var v) && v is float f ? f : defaultValue;
        public static void SetFloat(string key, float value) => s_values[key] = value;
        public static int GetInt(string key, int defaultValue = 0) => s_values.TryGetValue(key, out var v) && v is int i ? i : defaultValue;
        public static void SetInt(string key, int value) => s_values[key] = value;
        public static string GetString(string key, string defaultValue = "") => s_values.TryGetValue(key, out var v) && v is string s ? s : defaultValue;
        public static void SetString(string key, string value) => s_values[key] = value;
        public static void DeleteKey(string key) => s_values.Remove(key);
        public static void DeleteAll() => s_values.Clear();
        public static void Save() { }
    }
}
