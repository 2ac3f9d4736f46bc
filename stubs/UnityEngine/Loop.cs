// Stand-in for the Unity engine (UnityEngine.dll and its modules): see README.md.
// The player loop: lifecycle messages, coroutines, invokes, deferred destroys, and Instantiate's copy.
#pragma warning disable SYSLIB0050 // [Serializable] and [NonSerialized] are what the engine reads
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public static class EngineLoop
    {
        const double Eps = 1e-5;
        const BindingFlags Any = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        static readonly List<MonoBehaviour> s_behaviours = new List<MonoBehaviour>();
        static readonly List<Coroutine> s_coroutines = new List<Coroutine>();
        static readonly List<InvokeEntry> s_invokes = new List<InvokeEntry>();
        static readonly List<(Object obj, double due)> s_destroys = new List<(Object, double)>();
        static readonly Dictionary<(Type, string), MethodInfo> s_methods = new Dictionary<(Type, string), MethodInfo>();

        sealed class InvokeEntry
        {
            public MonoBehaviour owner;
            public MethodInfo method;
            public double due;
            public float rate;
            public bool done;
        }

        /// <summary>Advances one frame: Start, FixedUpdate, Invoke, Update, coroutines, LateUpdate, OnGUI, then destroys.</summary>
        public static void Step(float deltaTime = 0.02f)
        {
            Time.frameCount++;
            Time.unscaledDeltaTime = deltaTime;
            Time.s_unscaled += deltaTime;
            float scaled = deltaTime * Time.timeScale;
            Time.deltaTime = scaled;
            Time.s_time += scaled;

            RunStarts();
            if (Time.fixedDeltaTime > 0f)
            {
                // Up to 10000 fixed steps may run in one frame to catch up; Unity instead bounds
                // the catch-up with Time.maximumDeltaTime.
                for (int n = 0; n < 10000 && Time.s_fixed + Time.fixedDeltaTime <= Time.s_time + Eps; n++)
                {
                    Time.s_fixed += Time.fixedDeltaTime;
                    Time.s_inFixed = true;
                    try { Broadcast("FixedUpdate"); }
                    finally { Time.s_inFixed = false; }
                }
            }
            RunInvokes();
            Broadcast("Update");
            RunCoroutines();
            Broadcast("LateUpdate");
            // OnGUI runs once per event, a layout pass and then a repaint.
            foreach (var kind in new[] { EventType.Layout, EventType.Repaint })
            {
                // Unity also calls OnGUI once for each input event; here only these two passes run
                // each frame.
                Event.current = new Event { type = kind };
                Broadcast("OnGUI");
            }
            RunDestroys();
            Input.EndFrame();
        }

        /// <summary>Unloads the scene as a scene change does: destroys, newest first, every root object not
        /// kept with DontDestroyOnLoad (OnDisable/OnDestroy run). Time runs on.</summary>
        public static void UnloadScene()
        {
            for (int pass = 0; pass < 10; pass++)
            {
                var gone = GameObject.s_scene.Where(g => !g.m_destroyed && !g.m_keep && g.transform.m_parent is null).Reverse().ToArray();
                if (gone.Length == 0) break;
                foreach (var go in gone) DestroyNow(go);
            }
            s_behaviours.RemoveAll(b => b.m_destroyed);
        }

        // ---- messages ----

        internal static MethodInfo FindMethod(Type type, string name)
        {
            lock (s_methods)
            {
                if (s_methods.TryGetValue((type, name), out var mi)) return mi;
                for (var t = type; mi == null && t != null && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject) && t != typeof(object); t = t.BaseType)
                    mi = t.GetMethod(name, Any, null, Type.EmptyTypes, null);
                return s_methods[(type, name)] = mi;
            }
        }

        static void Call(Object target, MethodInfo mi)
        {
            try
            {
                var r = mi.Invoke(target, null);
                // Here any message that returns an IEnumerator starts a coroutine; Unity does this
                // only for Start and certain event messages, not for Update.
                if (r is IEnumerator e && target is MonoBehaviour mb && !mb.m_destroyed) StartCoroutine(mb, e);
            }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e, target); }
            catch (Exception e) { Debug.LogException(e, target); }
        }

        static void Send(Object target, string message)
        {
            var mi = FindMethod(target.GetType(), message);
            if (mi != null) Call(target, mi);
        }

        static void Broadcast(string message)
        {
            foreach (var mb in s_behaviours.ToArray())
            {
                if (!mb.m_live || !mb.m_started || mb.m_destroyed) continue;
                var mi = FindMethod(mb.GetType(), message);
                if (mi != null) Call(mb, mi);
            }
        }

        static void RunStarts()
        {
            for (int pass = 0; pass < 100; pass++)
            {
                var due = s_behaviours.Where(b => b.m_live && !b.m_started && !b.m_destroyed).ToArray();
                if (due.Length == 0) return;
                foreach (var mb in due)
                {
                    if (!mb.m_live || mb.m_started || mb.m_destroyed) continue;
                    mb.m_started = true;
                    Send(mb, "Start");
                }
            }
        }

        internal static void Track(MonoBehaviour mb) => s_behaviours.Add(mb);

        // Brings a behaviour in line with its object's state: Awake once active, OnEnable/OnDisable on change.
        internal static void Refresh(MonoBehaviour mb)
        {
            if (mb.m_destroyed || mb.m_go == null) return;
            bool active = mb.m_go.activeInHierarchy;
            if (active && !mb.m_awoken)
            {
                mb.m_awoken = true;
                Send(mb, "Awake");
                if (mb.m_destroyed) return;
                active = mb.m_go.activeInHierarchy;
            }
            bool want = active && mb.m_enabled;
            if (want && !mb.m_live) { mb.m_live = true; Send(mb, "OnEnable"); }
            else if (!want && mb.m_live) { mb.m_live = false; Send(mb, "OnDisable"); }
            if (!active) StopCoroutines(mb);
        }

        internal static void Refresh(GameObject root)
        {
            if (root == null || root.m_destroyed) return;
            var all = root.Tree(true).SelectMany(g => g.m_comps.OfType<MonoBehaviour>()).ToArray();
            foreach (var mb in all) Refresh(mb);
        }

        internal static void Wake(ScriptableObject so)
        {
            so.m_awoken = true;
            Send(so, "Awake");
            if (so.m_destroyed) return;
            so.m_live = true;
            Send(so, "OnEnable");
        }

        // ---- coroutines ----

        internal static Coroutine StartCoroutine(MonoBehaviour mb, IEnumerator routine)
        {
            if (routine == null) { Debug.LogError("Coroutine routine is null"); return null; }
            if (mb.m_destroyed || mb.m_go == null || !mb.m_go.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + mb.name + "' is inactive!");
                return null;
            }
            var co = new Coroutine { m_owner = mb };
            co.m_stack.Push(routine);
            s_coroutines.Add(co);
            Advance(co);
            return co;
        }

        static void Advance(Coroutine co)
        {
            while (!co.m_done)
            {
                if (co.m_owner.m_destroyed || co.m_stack.Count == 0) { Finish(co); return; }
                var top = co.m_stack.Peek();
                bool moved;
                try { moved = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e, co.m_owner); Finish(co); return; }
                if (!moved) { co.m_stack.Pop(); continue; }
                co.m_waitFrame = Time.frameCount;
                co.m_waitUntil = 0;
                switch (top.Current)
                {
                    case WaitForSeconds w: co.m_waitUntil = Time.timeAsDouble + w.m_Seconds; return;
                    case Coroutine c when c.m_done: continue;
                    case Coroutine c: co.m_waitFor = c; return;
                    case IEnumerator nested: co.m_stack.Push(nested); continue;
                    // Any other value, null included, resumes after Update on the next frame;
                    // Unity gives some yield instructions, such as WaitForEndOfFrame or
                    // WaitForFixedUpdate, other resume points.
                    default: return;
                }
            }
        }

        static void Finish(Coroutine co)
        {
            if (co.m_done) return;
            co.m_done = true;
            co.m_stack.Clear();
            foreach (var waiting in s_coroutines.Where(c => c.m_waitFor == co && !c.m_done).ToArray())
            {
                waiting.m_waitFor = null;
                Advance(waiting);
            }
        }

        static void RunCoroutines()
        {
            foreach (var co in s_coroutines.ToArray())
            {
                if (co.m_done) continue;
                if (co.m_owner.m_destroyed || !co.m_owner.m_go.activeInHierarchy) { Finish(co); continue; }
                if (co.m_waitFor != null)
                {
                    if (!co.m_waitFor.m_done) continue;
                    co.m_waitFor = null;
                }
                else if (Time.frameCount <= co.m_waitFrame || Time.timeAsDouble + Eps < co.m_waitUntil) continue;
                Advance(co);
            }
            s_coroutines.RemoveAll(c => c.m_done);
        }

        static void StopCoroutines(MonoBehaviour mb)
        {
            foreach (var co in s_coroutines.ToArray())
                if (co.m_owner == (object)mb && !co.m_done) Finish(co);
        }

        // ---- invokes ----

        internal static void AddInvoke(MonoBehaviour mb, string methodName, float time, float repeatRate)
        {
            var mi = FindMethod(mb.GetType(), methodName);
            if (mi == null) { Debug.LogError("Trying to Invoke method: " + mb.GetType().Name + "." + methodName + " couldn't be called."); return; }
            s_invokes.Add(new InvokeEntry { owner = mb, method = mi, due = Time.timeAsDouble + Math.Max(0f, time), rate = repeatRate });
        }

        static void RunInvokes()
        {
            foreach (var e in s_invokes.ToArray())
            {
                for (int n = 0; n < 10000 && !e.done && Time.timeAsDouble + Eps >= e.due; n++)
                {
                    if (e.owner.m_destroyed) { e.done = true; break; }
                    if (e.rate > 0f) e.due += e.rate; else e.done = true;
                    Call(e.owner, e.method);
                }
            }
            s_invokes.RemoveAll(e => e.done || e.owner.m_destroyed);
        }

        // ---- destroy ----

        internal static void ScheduleDestroy(Object obj, float t) => s_destroys.Add((obj, Time.timeAsDouble + Math.Max(0f, t)));

        static void RunDestroys()
        {
            for (int pass = 0; pass < 10; pass++)
            {
                var due = s_destroys.Where(d => d.due <= Time.timeAsDouble + Eps).ToList();
                if (due.Count == 0) break;
                s_destroys.RemoveAll(d => d.due <= Time.timeAsDouble + Eps);
                foreach (var d in due) if (!d.obj.m_destroyed) DestroyNow(d.obj);
            }
            s_behaviours.RemoveAll(b => b.m_destroyed);
        }

        internal static void DestroyNow(Object obj)
        {
            if (obj.m_destroyed) return;
            switch (obj)
            {
                case GameObject go:
                {
                    var tree = go.Tree(true).ToList();
                    var scripts = tree.SelectMany(g => g.m_comps.OfType<MonoBehaviour>()).ToList();
                    foreach (var s in scripts) if (s.m_live && !s.m_destroyed) { s.m_live = false; Send(s, "OnDisable"); }
                    foreach (var s in scripts) if (s.m_awoken && !s.m_destroyed) { s.m_awoken = false; Send(s, "OnDestroy"); }
                    go.transform.m_parent?.m_children.Remove(go.transform);
                    go.transform.m_parent = null;
                    foreach (var g in tree)
                    {
                        foreach (var c in g.m_comps) c.m_destroyed = true;
                        g.m_destroyed = true;
                    }
                    var gone = new HashSet<GameObject>(tree, ReferenceEqualityComparer.Instance);
                    GameObject.s_scene.RemoveAll(gone.Contains);
                    break;
                }
                case Transform t when t.m_go != null && !t.m_go.m_destroyed:
                    Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead.");
                    break;
                case Component c:
                    if (c is MonoBehaviour mb)
                    {
                        if (mb.m_live) { mb.m_live = false; Send(mb, "OnDisable"); }
                        if (mb.m_awoken) { mb.m_awoken = false; Send(mb, "OnDestroy"); }
                    }
                    c.m_destroyed = true;
                    c.m_go?.m_comps.Remove(c);
                    break;
                case ScriptableObject so:
                    if (so.m_live) { so.m_live = false; Send(so, "OnDisable"); }
                    if (so.m_awoken) { so.m_awoken = false; Send(so, "OnDestroy"); }
                    so.m_destroyed = true;
                    break;
                default:
                    obj.m_destroyed = true;
                    break;
            }
        }
    }

    // Instantiate: the engine's copy of an object or a whole hierarchy.
    // Scripts (types outside the engine) get their serialized fields copied the engine's way: public or
    // [SerializeField], not readonly, of a serializable type. Engine components are copied whole.
    // References to objects inside the copied hierarchy point to the copies; others stay shared.
    internal static class Cloner
    {
        const BindingFlags Fields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        static readonly Assembly Engine = typeof(Object).Assembly;
        static readonly Dictionary<Type, FieldInfo[]> s_fields = new Dictionary<Type, FieldInfo[]>();
        static readonly Dictionary<Type, bool> s_plainStruct = new Dictionary<Type, bool>();

        sealed class Ctx
        {
            public readonly Dictionary<Object, Object> map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            public readonly Dictionary<object, object> seen = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
        }

        static bool IsEngine(Type t) => t.Assembly == Engine;
        static bool IsCore(Type t) => t == typeof(Object) || t == typeof(Component) || t == typeof(Behaviour) || t == typeof(MonoBehaviour)
            || t == typeof(ScriptableObject) || t == typeof(GameObject) || t == typeof(Transform) || t == typeof(object);

        internal static Object Clone(Object original, Transform parent, bool worldPositionStays, (Vector3 pos, Quaternion rot)? at)
        {
            if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
            var ctx = new Ctx();
            if (original is GameObject || original is Component)
            {
                var src = original as GameObject ?? ((Component)original).m_go;
                var root = CopyTree(src, ctx);
                root.m_name = src.m_name + "(Clone)";
                var t = root.transform;
                if (parent != null) { t.m_parent = parent; parent.m_children.Add(t); }
                if (at != null) { t.position = at.Value.pos; t.rotation = at.Value.rot; }
                else if (parent == null || worldPositionStays)
                {
                    t.position = src.transform.position;
                    t.rotation = src.transform.rotation;
                    if (parent != null)
                    {
                        Vector3 s = src.transform.lossyScale, ps = parent.lossyScale;
                        t.m_localScale = new Vector3(ps.x != 0 ? s.x / ps.x : 0, ps.y != 0 ? s.y / ps.y : 0, ps.z != 0 ? s.z / ps.z : 0);
                    }
                }
                foreach (var pair in ctx.map.ToArray())
                    if (pair.Key is Component c) CopyFields(c, pair.Value, ctx);
                EngineLoop.Refresh(root);
                return ctx.map[original];
            }

            var type = original.GetType();
            Object copy;
            if (IsEngine(type))
            {
                copy = (Object)RuntimeHelpers.GetUninitializedObject(type);
                copy.Register();
            }
            else copy = (Object)Activator.CreateInstance(type, true);
            ctx.map[original] = copy;
            CopyFields(original, copy, ctx);
            copy.name = original.name + "(Clone)";
            copy.hideFlags = original.hideFlags;
            if (copy is ScriptableObject so) EngineLoop.Wake(so);
            return copy;
        }

        static GameObject CopyTree(GameObject src, Ctx ctx)
        {
            var go = new GameObject(src.m_name, src.transform is RectTransform ? new[] { typeof(RectTransform) } : null);
            go.m_active = src.m_active;
            go.layer = src.layer;
            go.hideFlags = src.hideFlags;
            ctx.map[src] = go;
            Transform st = src.transform, gt = go.transform;
            ctx.map[st] = gt;
            gt.m_localPosition = st.m_localPosition;
            gt.m_localRotation = st.m_localRotation;
            gt.m_localScale = st.m_localScale;
            var made = new HashSet<Component>(ReferenceEqualityComparer.Instance);
            foreach (var c in src.m_comps.ToArray())
            {
                if (c is Transform || c.m_destroyed) continue;
                // A component another one's constructor already added (as RequireComponent does) is reused.
                var copy = go.m_comps.FirstOrDefault(x => x.GetType() == c.GetType() && !(x is Transform) && !made.Contains(x)) ?? go.AddQuiet(c.GetType());
                made.Add(copy);
                if (c is Behaviour b) ((Behaviour)copy).m_enabled = b.m_enabled;
                copy.hideFlags = c.hideFlags;
                ctx.map[c] = copy;
            }
            foreach (var child in st.m_children.ToArray())
            {
                var cg = CopyTree(child.m_go, ctx);
                cg.transform.m_parent = gt;
                gt.m_children.Add(cg.transform);
            }
            return go;
        }

        // The fields an Instantiate copies for this type, its engine bases and script bases.
        static FieldInfo[] FieldsOf(Type type)
        {
            lock (s_fields)
            {
                if (s_fields.TryGetValue(type, out var fs)) return fs;
                var list = new List<FieldInfo>();
                for (var t = type; t != null && !IsCore(t); t = t.BaseType)
                    foreach (var f in t.GetFields(Fields))
                        if (!f.IsLiteral && (IsEngine(t) || Serialized(f))) list.Add(f);
                return s_fields[type] = list.ToArray();
            }
        }

        static bool Serialized(FieldInfo f) => !f.IsInitOnly && (f.Attributes & FieldAttributes.NotSerialized) == 0 && (f.IsPublic || f.IsDefined(typeof(SerializeField), true));

        static void CopyFields(object src, object dst, Ctx ctx, int depth = 0)
        {
            foreach (var f in FieldsOf(src.GetType()))
                if (TryCopy(f.GetValue(src), f.FieldType, IsEngine(f.DeclaringType), ctx, depth, out var v)) f.SetValue(dst, v);
        }

        static bool TryCopy(object v, Type declared, bool engine, Ctx ctx, int depth, out object result)
        {
            result = v;
            if (v == null) return engine || Serializable(declared);
            var t = v.GetType();
            if (v is Object o) { if (ctx.map.TryGetValue(o, out var c)) result = c; return true; }
            if (t.IsPrimitive || t.IsEnum || v is string || v is decimal) return true;
            if (v is Delegate || v is MemberInfo || v is Assembly) return engine;
            if (!engine && !Serializable(declared)) return false;
            if (depth > 10) return false;
            if (ctx.seen.TryGetValue(v, out var done) && !t.IsValueType) { result = done; return true; }
            if (t.IsArray && t.GetArrayRank() == 1)
            {
                var a = (Array)v;
                var e = t.GetElementType();
                var copy = Array.CreateInstance(e, a.Length);
                if (!t.IsValueType) ctx.seen[v] = copy;
                for (int i = 0; i < a.Length; i++) if (TryCopy(a.GetValue(i), e, engine, ctx, depth + 1, out var x)) copy.SetValue(x, i);
                result = copy;
                return true;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                var e = t.GetGenericArguments()[0];
                var copy = (IList)Activator.CreateInstance(t);
                ctx.seen[v] = copy;
                foreach (var item in (IList)v) copy.Add(TryCopy(item, e, engine, ctx, depth + 1, out var x) ? x : null);
                result = copy;
                return true;
            }
            if (t.IsValueType)
            {
                if (PlainStruct(t)) return true;
                var box = RuntimeHelpers.GetUninitializedObject(t);
                foreach (var f in AllFields(t)) if (TryCopy(f.GetValue(v), f.FieldType, engine || IsEngine(t), ctx, depth + 1, out var x)) f.SetValue(box, x);
                result = box;
                return true;
            }
            if (IsSystem(t))
            {
                // Engine-held sets and maps: a new container with the same entries.
                try { result = Activator.CreateInstance(t, v); } catch { result = v; }
                return true;
            }
            if (IsEngine(t) || engine)
            {
                var copy = RuntimeHelpers.GetUninitializedObject(t);
                ctx.seen[v] = copy;
                foreach (var f in AllFields(t)) if (TryCopy(f.GetValue(v), f.FieldType, true, ctx, depth + 1, out var x)) f.SetValue(copy, x);
                result = copy;
                return true;
            }
            // A script's [Serializable] class: a fresh instance with its serialized fields copied.
            object inst;
            try { inst = Activator.CreateInstance(t, true); } catch { inst = RuntimeHelpers.GetUninitializedObject(t); }
            CopyFields(v, inst, ctx, depth + 1);
            result = inst;
            return true;
        }

        static IEnumerable<FieldInfo> AllFields(Type t)
        {
            for (; t != null && t != typeof(object) && t != typeof(ValueType); t = t.BaseType)
                foreach (var f in t.GetFields(Fields)) if (!f.IsLiteral) yield return f;
        }

        static bool IsSystem(Type t) => t.Assembly == typeof(object).Assembly || (t.Namespace ?? "").StartsWith("System");

        // What the engine's serializer writes for a script field.
        static bool Serializable(Type t)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t)) return true;
            if (t.IsArray) return t.GetArrayRank() == 1 && Serializable(t.GetElementType());
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return Serializable(t.GetGenericArguments()[0]);
            if (IsEngine(t)) return !t.IsInterface;
            if (IsSystem(t) || t.IsInterface || t.IsAbstract || typeof(Delegate).IsAssignableFrom(t)) return false;
            return (t.Attributes & TypeAttributes.Serializable) != 0;
        }

        static bool PlainStruct(Type t)
        {
            lock (s_plainStruct)
            {
                if (s_plainStruct.TryGetValue(t, out var p)) return p;
                s_plainStruct[t] = true; // guards recursion
                p = AllFields(t).All(f => f.FieldType.IsPrimitive || f.FieldType.IsEnum || (f.FieldType.IsValueType && PlainStruct(f.FieldType)));
                return s_plainStruct[t] = p;
            }
        }
    }
}
