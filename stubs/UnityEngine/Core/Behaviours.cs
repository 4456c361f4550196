// Stand-in for the Unity engine: Behaviour, MonoBehaviour (messages, coroutines, Invoke), yield instructions, ScriptableObject.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Behaviour : Component
    {
        private bool m_enabled = true;
        public bool enabled
        {
            get => m_enabled;
            set
            {
                if (m_enabled == value) return;
                m_enabled = value;
                if (this is MonoBehaviour b && !m_destroyed) b.Refresh();
            }
        }
        public bool isActiveAndEnabled => m_enabled && m_gameObject != null && m_gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        [NotCopied] internal bool m_awoken, m_started, m_live;
        [NotCopied] internal readonly List<Coroutine> m_coroutines = new List<Coroutine>();
        [NotCopied] internal readonly List<Engine.Invocation> m_invokes = new List<Engine.Invocation>();

        // Brings the messages up to date with the object's state: Awake on first activation, then OnEnable/OnDisable.
        internal void Refresh()
        {
            if (m_destroyed || m_gameObject == null) return;
            if (m_gameObject.activeInHierarchy)
            {
                if (!m_awoken)
                {
                    m_awoken = true;
                    Engine.Call(this, "Awake");
                    if (m_destroyed || !m_gameObject.activeInHierarchy) return;
                }
                if (enabled && !m_live)
                {
                    m_live = true;
                    Engine.Call(this, "OnEnable");
                }
                else if (!enabled && m_live)
                {
                    m_live = false;
                    Engine.Call(this, "OnDisable");
                }
            }
            else
            {
                if (m_live)
                {
                    m_live = false;
                    Engine.Call(this, "OnDisable");
                }
                StopAllCoroutines();
            }
        }

        internal void Teardown()
        {
            if (m_live)
            {
                m_live = false;
                Engine.Call(this, "OnDisable");
            }
            if (m_awoken) Engine.Call(this, "OnDestroy");
            StopAllCoroutines();
            m_invokes.Clear();
        }

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (m_destroyed || !m_gameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + name + "' is inactive!");
                return null;
            }
            var c = new Coroutine(this, routine);
            m_coroutines.Add(c);
            c.Advance();
            return c;
        }
        public Coroutine StartCoroutine(string methodName) => StartCoroutine((IEnumerator)Engine.Call(this, methodName));
        public void StopCoroutine(Coroutine routine) { if (routine != null) { routine.done = true; m_coroutines.Remove(routine); } }
        public void StopCoroutine(IEnumerator routine)
        {
            foreach (var c in m_coroutines.ToArray())
                if (c.stack.Count > 0 && c.stack.ToArray()[^1] == routine) StopCoroutine(c);
        }
        public void StopAllCoroutines()
        {
            foreach (var c in m_coroutines) c.done = true;
            m_coroutines.Clear();
        }

        /// <summary>
        /// Only the one-shot Invoke exists in this stub. Unity's MonoBehaviour also has
        /// InvokeRepeating, CancelInvoke and IsInvoking, so code calling those will not build
        /// against it.
        /// </summary>
        public void Invoke(string methodName, float time) => m_invokes.Add(new Engine.Invocation { method = methodName, due = Time.time + time, repeat = -1 });

    }

    public class YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour owner;
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal object waitFor;
        internal int frame = Time.frameCount;
        internal bool done;
        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { this.owner = owner; stack.Push(routine); }

        // Runs the coroutine on to its next wait; nested enumerators start at once, like the engine does.
        internal void Advance()
        {
            waitFor = null;
            while (!done && stack.Count > 0)
            {
                bool more;
                try { more = stack.Peek().MoveNext(); }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    Finish();
                    return;
                }
                if (done) return;
                if (!more) { stack.Pop(); continue; }
                var y = stack.Peek().Current;
                if (y is IEnumerator nested && y is not CustomYieldInstruction) { stack.Push(nested); continue; }
                waitFor = y switch
                {
                    WaitForSeconds w => new Engine.Until { time = Time.time + w.seconds },
                    WaitForSecondsRealtime w => new Engine.Until { realtime = true, time = Time.realtimeSinceStartup + w.waitTime },
                    _ => y
                };
                return;
            }
            Finish();
        }

        private void Finish()
        {
            done = true;
            owner.m_coroutines.Remove(this);
        }
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }
    public sealed class WaitForEndOfFrame : YieldInstruction { }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }
    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        public float waitTime { get; set; }
        private float until = -1;
        public WaitForSecondsRealtime(float time) { waitTime = time; }
        public override bool keepWaiting
        {
            get
            {
                if (until < 0) until = Time.realtimeSinceStartup + waitTime;
                if (Time.realtimeSinceStartup < until) return true;
                until = -1;
                return false;
            }
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type type)
        {
            var so = (ScriptableObject)Copier.New(type);
            Engine.Call(so, "Awake");
            Engine.Call(so, "OnEnable");
            return so;
        }
    }
}
