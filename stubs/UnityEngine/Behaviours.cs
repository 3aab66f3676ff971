// Stand-in for the Unity engine: behaviours, their messages, coroutines and time, written from the documented behaviour.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>A component that can be enabled; a MonoBehaviour gets OnEnable/OnDisable as the flag changes.</summary>
    public class Behaviour : Component
    {
        bool _enabled = true;
        public bool enabled { get => _enabled; set { if (_enabled == value) return; _enabled = value; Behaviours.Refresh(this); } }
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken, on, started;
        /// <summary>Runs the routine's first step now; later steps as its yields allow.</summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            // No check that the GameObject is active: Unity logs an error and starts nothing on an
            // inactive GameObject, while this stub runs the routine's first step anyway.
            if (routine == null) throw new NullReferenceException("routine is null");
            var co = new Coroutine { owner = this }; co.stack.Push(routine);
            Behaviours.routines.Add(co); Behaviours.Step(co); return co;
        }
    }

    public class YieldInstruction { }
    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour owner; internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal bool done; internal int wait, frame; internal float until; internal Coroutine target;
    }
    public sealed class WaitForEndOfFrame : YieldInstruction { }
    /// <summary>
    /// Unity's WaitForSecondsRealtime is a CustomYieldInstruction with keepWaiting; here it is a
    /// plain YieldInstruction that only the scheduler's Step recognises.
    /// </summary>
    public class WaitForSecondsRealtime : YieldInstruction { public float waitTime { get; set; } public WaitForSecondsRealtime(float time) { waitTime = time; } }
    /// <summary>Done at once (the stand-in loads synchronously); a coroutine yielding it resumes next frame.</summary>
    public class AsyncOperation : YieldInstruction { }

    /// <summary>The scheduler the host drives each frame: messages by reflection (private ones too), coroutines, deferred destroy.</summary>
    internal static class Behaviours
    {
        internal static readonly List<MonoBehaviour> all = new List<MonoBehaviour>();
        internal static readonly List<Object> pendingDestroy = new List<Object>();
        internal static readonly List<Coroutine> routines = new List<Coroutine>();
        internal static int hold; // >0 while a hierarchy is being copied: no messages yet
        const int Frame = 0, EndOfFrame = 1, Realtime = 2, Routine = 3;
        static readonly Dictionary<(Type, string), MethodInfo> cache = new Dictionary<(Type, string), MethodInfo>();

        static MethodInfo Find(Type t, string name)
        {
            if (cache.TryGetValue((t, name), out var m)) return m;
            for (var b = t; m == null && b != null && b != typeof(MonoBehaviour); b = b.BaseType)
                m = b.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            return cache[(t, name)] = m;
        }
        /// <summary>Calls a message if the behaviour declares it; exceptions are logged and the run goes on.</summary>
        internal static object Call(MonoBehaviour b, string name)
        {
            var m = Find(b.GetType(), name); if (m == null) return null;
            try { return m.Invoke(b, null); }
            catch (TargetInvocationException e) { Application.ReportException(e.InnerException ?? e); }
            return null;
        }
        internal static void RefreshTree(Transform t)
        {
            if (hold > 0) return;
            foreach (var c in t.go.components.ToArray()) if (c is Behaviour b) Refresh(b);
            foreach (var ch in t.children.ToArray()) RefreshTree(ch);
        }
        /// <summary>Awake once the GameObject is active in the scene; OnEnable/OnDisable as active-and-enabled changes.</summary>
        internal static void Refresh(Behaviour b)
        {
            if (hold > 0 || !(b is MonoBehaviour m) || m.destroyed || !m.go.Live) return;
            if (m.go.activeInHierarchy && !m.awoken) { m.awoken = true; Call(m, "Awake"); if (m.destroyed) return; }
            bool want = m.awoken && m.enabled && m.go.activeInHierarchy;
            if (want && !m.on) { m.on = true; Call(m, "OnEnable"); }
            else if (!want && m.on) { m.on = false; Call(m, "OnDisable"); if (!m.go.activeInHierarchy) StopAll(m); }
        }
        internal static void StopAll(MonoBehaviour m) { foreach (var c in routines) if (c.owner == m) c.done = true; }

        internal static void RunStart()
        {
            for (bool any = true; any;)
            {
                any = false;
                foreach (var m in all.ToArray())
                {
                    if (!m.on || m.started || m.destroyed) continue;
                    m.started = any = true;
                    if (Call(m, "Start") is IEnumerator e) m.StartCoroutine(e);
                }
            }
        }
        static void Run(string name) { foreach (var m in all.ToArray()) if (m.on && m.started && !m.destroyed && Find(m.GetType(), name) != null) Call(m, name); }
        internal static void RunUpdate()
        {
            Run("Update");
            foreach (var co in routines.ToArray())
            {
                if (co.done) continue;
                bool go = co.wait == Frame ? Time.frameCount > co.frame : co.wait == Realtime ? Time.realtimeSinceStartup >= co.until : co.wait == Routine && co.target.done;
                if (go) Step(co);
            }
            routines.RemoveAll(c => c.done);
        }
        internal static void RunLateUpdate() => Run("LateUpdate");
        internal static void RunOnGUI() => Run("OnGUI");
        internal static void RunEndOfFrame() { foreach (var co in routines.ToArray()) if (!co.done && co.wait == EndOfFrame) Step(co); }

        /// <summary>Advances a coroutine to its next yield: nested IEnumerators run inside it, an exception ends it and is logged.</summary>
        internal static void Step(Coroutine co)
        {
            while (!co.done)
            {
                if (co.owner.destroyed) { co.done = true; return; }
                var top = co.stack.Peek(); bool moved;
                try { moved = top.MoveNext(); }
                catch (Exception e) { co.done = true; Application.ReportException(e); return; }
                if (co.done) return;
                if (!moved) { co.stack.Pop(); if (co.stack.Count == 0) co.done = true; continue; }
                switch (top.Current)
                {
                    case WaitForEndOfFrame _: co.wait = EndOfFrame; return;
                    case WaitForSecondsRealtime s: co.wait = Realtime; co.until = Time.realtimeSinceStartup + s.waitTime; return;
                    case Coroutine c: if (c.done) continue; co.wait = Routine; co.target = c; return;
                    case IEnumerator e: co.stack.Push(e); continue;
                    default: co.wait = Frame; co.frame = Time.frameCount; return;
                }
            }
        }

        internal static void FlushDestroy()
        {
            while (pendingDestroy.Count > 0) { var list = pendingDestroy.ToArray(); pendingDestroy.Clear(); foreach (var o in list) if (!o.destroyed) Kill(o); }
        }
        /// <summary>Destroys now: a GameObject with its components and children (OnDisable, OnDestroy), a component, or an asset.</summary>
        internal static void Kill(Object o)
        {
            if (o is GameObject g) { KillTree(g); g.transform.Detach(); }
            else if (o is Transform) Debug.LogError("Can't destroy Transform component.");
            else if (o is Component c) { KillComponent(c); c.go.components.Remove(c); }
            else o.destroyed = true;
        }
        static void KillTree(GameObject g)
        {
            foreach (var c in g.components.ToArray()) if (!(c is Transform)) KillComponent(c);
            foreach (var ch in g.transform.children.ToArray()) KillTree(ch.go);
            g.destroyed = g.transform.destroyed = true; GameObject.all.Remove(g);
        }
        static void KillComponent(Component c)
        {
            if (c.destroyed) return;
            if (c is MonoBehaviour m)
            {
                if (m.on) { m.on = false; Call(m, "OnDisable"); }
                StopAll(m); if (m.awoken) Call(m, "OnDestroy"); all.Remove(m);
            }
            c.destroyed = true;
        }

        /// <summary>Runs the [RuntimeInitializeOnLoadMethod] static methods of a phase, in every loaded assembly that uses the engine.</summary>
        internal static void RunInitializeMethods(RuntimeInitializeLoadType phase)
        {
            var engine = typeof(Object).Assembly.GetName().Name;
            bool Uses(Assembly a) => a.GetReferencedAssemblies().Any(r => r.Name == engine);
            var loaded = AppDomain.CurrentDomain.GetAssemblies().ToList();
            foreach (var a in loaded.Where(a => Uses(a) || a == Assembly.GetEntryAssembly()).ToArray()) foreach (var r in a.GetReferencedAssemblies())
                    if (!loaded.Any(l => l.GetName().Name == r.Name) && !r.Name.StartsWith("System") && !r.Name.StartsWith("Microsoft"))
                        try { loaded.Add(Assembly.Load(r)); } catch (Exception) { }
            foreach (var a in loaded.Where(Uses).Distinct())
            {
                Type[] types; try { types = a.GetTypes(); } catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
                foreach (var t in types)
                    foreach (var m in t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>() is RuntimeInitializeOnLoadMethodAttribute at && at.loadType == phase && m.GetParameters().Length == 0)
                            try { m.Invoke(null, null); } catch (TargetInvocationException e) { Application.ReportException(e.InnerException ?? e); }
            }
        }
    }

    /// <summary>
    /// Only the two scene phases exist here; Unity's enum also has AfterAssembliesLoaded,
    /// BeforeSplashScreen and SubsystemRegistration.
    /// </summary>
    public enum RuntimeInitializeLoadType { AfterSceneLoad = 0, BeforeSceneLoad = 1 }
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class RuntimeInitializeOnLoadMethodAttribute : Attribute
    {
        public RuntimeInitializeLoadType loadType { get; }
        public RuntimeInitializeOnLoadMethodAttribute() : this(RuntimeInitializeLoadType.AfterSceneLoad) { }
        public RuntimeInitializeOnLoadMethodAttribute(RuntimeInitializeLoadType t) { loadType = t; }
    }
    [AttributeUsage(AttributeTargets.Class)] public sealed class ExecuteAlways : Attribute { }
    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }
    /// <summary>
    /// The tooltip text is discarded, unlike Unity, where the attribute keeps it in its tooltip
    /// field.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)] public sealed class TooltipAttribute : Attribute { public TooltipAttribute(string tooltip) { } }
    [AttributeUsage(AttributeTargets.Method)] public sealed class ContextMenu : Attribute { public ContextMenu(string name) { } }

    /// <summary>Frame clock: fixed steps given by the host; realtime follows the same virtual clock so runs repeat.</summary>
    public static class Time
    {
        public static float deltaTime { get; private set; } = 1 / 60f;
        public static float unscaledDeltaTime { get; private set; } = 1 / 60f;
        public static float time { get; private set; }
        public static float realtimeSinceStartup { get; private set; }
        public static int frameCount { get; private set; }
        public static float timeScale { get; set; } = 1;
        /// <summary>
        /// Unity's realtimeSinceStartup counts wall-clock seconds, but here it only adds each host
        /// step's dt. A WaitForSecondsRealtime(0.5f) at dt 1/60 therefore ends after about 30
        /// frames, however long they really take.
        /// </summary>
        internal static void Advance(float dt) { frameCount++; unscaledDeltaTime = dt; deltaTime = dt * timeScale; time += deltaTime; realtimeSinceStartup += dt; }
    }
}
