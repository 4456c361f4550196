// Stand-in for the Unity engine: the frame loop the host drives (Engine.Step), Time, Screen, Debug and the message calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class Engine
    {
        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        private static readonly List<(Object obj, float due)> doomed = new List<(Object, float)>();
        private static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();
        private static float fixedLeft;

        // How many exceptions and errors were logged through Debug since the start; a host can check it after a run.
        public static int ErrorCount { get; internal set; }

        internal sealed class Invocation { public string method; public float due, repeat; }
        internal sealed class Until { public bool realtime; public float time; }

        // Runs one frame of the given length: Start, FixedUpdate, Update, coroutines, Invokes, LateUpdate, end of frame, destroys.
        public static void Step(float seconds)
        {
            Time.Advance(seconds);
            behaviours.RemoveAll(b => b.m_destroyed);
            var list = behaviours.ToArray();
            foreach (var b in list)
                if (b.m_live && !b.m_started && !b.m_destroyed)
                {
                    b.m_started = true;
                    Call(b, "Start");
                }
            fixedLeft += seconds * Time.timeScale;
            Time.inFixed = true;
            // Unity limits how many fixed steps one frame can run through Time.maximumDeltaTime.
            // This loop has no such cap and runs every step the time allows: one Step of 1 second
            // at the default 0.02 gives 50 FixedUpdate calls in a row.
            while (fixedLeft >= Time.fixedDeltaTime && Time.fixedDeltaTime > 0)
            {
                fixedLeft -= Time.fixedDeltaTime;
                Each(list, "FixedUpdate");
            }
            Time.inFixed = false;
            Each(list, "Update");
            foreach (var b in list) RunCoroutines(b, false);
            foreach (var b in list) RunInvokes(b);
            Each(list, "LateUpdate");
            foreach (var b in list) RunCoroutines(b, true);
            var due = doomed.Where(d => d.due <= Time.time).ToList();
            doomed.RemoveAll(d => d.due <= Time.time);
            foreach (var d in due) if (!d.obj.m_destroyed) d.obj.DestroyNow();
            Input.EndFrame();
        }

        private static void Each(MonoBehaviour[] list, string message)
        {
            foreach (var b in list)
                if (b.m_live && b.m_started && !b.m_destroyed) Call(b, message);
        }

        private static void RunCoroutines(MonoBehaviour b, bool endOfFrame)
        {
            if (b.m_destroyed || b.m_coroutines.Count == 0) return;
            foreach (var c in b.m_coroutines.ToArray())
            {
                if (c.done || b.m_destroyed || !b.gameObject.activeInHierarchy) continue;
                var w = c.waitFor;
                bool ready;
                if (w is WaitForEndOfFrame) ready = endOfFrame;
                else if (endOfFrame || c.frame >= Time.frameCount) ready = false;
                else if (w is Until u) ready = (u.realtime ? Time.realtimeSinceStartup : Time.time) >= u.time;
                else if (w is Coroutine other) ready = other.done;
                else if (w is CustomYieldInstruction y) ready = !y.keepWaiting;
                else ready = true;
                if (ready)
                {
                    c.frame = Time.frameCount;
                    c.Advance();
                }
            }
        }

        private static void RunInvokes(MonoBehaviour b)
        {
            if (b.m_destroyed || b.m_invokes.Count == 0 || !b.gameObject.activeInHierarchy) return;
            foreach (var i in b.m_invokes.ToArray())
            {
                if (i.due > Time.time || !b.m_invokes.Contains(i)) continue;
                if (i.repeat < 0) b.m_invokes.Remove(i);
                else i.due += Math.Max(i.repeat, 0.0001f);
                Call(b, i.method);
                if (b.m_destroyed) return;
            }
        }

        internal static void ScheduleDestroy(Object obj, float t) => doomed.Add((obj, Time.time + Math.Max(0, t)));

        // Awake, OnEnable and OnDisable for every behaviour under this object, after its activation may have changed.
        internal static void RefreshTree(GameObject go)
        {
            if (go.m_destroyed) return;
            foreach (var b in go.components.OfType<MonoBehaviour>().ToArray()) b.Refresh();
            foreach (var child in go.transform.children.ToArray()) RefreshTree(child.gameObject);
        }

        // Calls a parameterless instance method by name, private or public, anywhere in the class chain.
        internal static object Call(object target, string name)
        {
            var type = target.GetType();
            MethodInfo m;
            lock (methods)
            {
                if (!methods.TryGetValue((type, name), out m))
                {
                    for (var t = type; t != null && m == null; t = t.BaseType)
                        m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                    methods[(type, name)] = m;
                }
            }
            if (m == null) return null;
            try { return m.Invoke(target, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
            return null;
        }
    }

    public static class Time
    {
        private static double now, unscaled;
        internal static bool inFixed;
        private static float delta, unscaledDelta;
        public static float timeScale { get; set; } = 1f;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float deltaTime => inFixed ? fixedDeltaTime : delta;
        public static float unscaledDeltaTime => unscaledDelta;
        /// <summary>
        /// Unity returns Time.fixedTime when this is read inside FixedUpdate. This stub always
        /// gives the frame's time, so every fixed step in one Step sees the same value.
        /// </summary>
        public static float time => (float)now;
        public static float unscaledTime => (float)unscaled;
        /// <summary>
        /// In Unity this is wall-clock time. Here it is the sum of the lengths passed to Step, so
        /// it moves only when the host runs a frame and ignores how long the frame really took.
        /// </summary>
        public static float realtimeSinceStartup => (float)unscaled;
        public static int frameCount { get; private set; }
        internal static void Advance(float seconds)
        {
            unscaledDelta = seconds;
            delta = seconds * timeScale;
            now += delta;
            unscaled += seconds;
            frameCount++;
        }
    }

    public static class Screen
    {
        /// <summary>
        /// These are fixed at 1920 by 1080. Unity reports the current window or screen size
        /// instead.
        /// </summary>
        public static int width => 1920;
        public static int height => 1080;
    }

    public static class Debug
    {
        public static void Log(object message) => Console.Out.WriteLine("[Info   :   Unity Log] " + message);
        /// <summary>
        /// The context object is ignored. Unity uses it to link the console entry to that object,
        /// though the logged text is the same.
        /// </summary>
        public static void Log(object message, Object context) => Log(message);
        public static void LogWarning(object message) => Console.Out.WriteLine("[Warning:   Unity Log] " + message);
        public static void LogWarning(object message, Object context) => LogWarning(message);
        public static void LogError(object message)
        {
            Engine.ErrorCount++;
            Console.Out.WriteLine("[Error  :   Unity Log] " + message);
        }
        public static void LogError(object message, Object context) => LogError(message);
        public static void LogException(Exception exception) => LogError(exception);
        public static void LogException(Exception exception, Object context) => LogError(exception);
    }

    public class UnityException : Exception
    {
        public UnityException() { }
        public UnityException(string message) : base(message) { }
    }
    public class MissingReferenceException : Exception
    {
        public MissingReferenceException(string message) : base(message) { }
    }
}
