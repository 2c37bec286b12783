// Stand-in for Unity: MonoBehaviour messages (called by name, private ones included, as Unity does) and coroutines
// with the yield instructions the game uses. The PlayerLoop drives them frame by frame.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Runs behaviour lifecycle messages, found by name through reflection and cached per type, as
    /// an object's activation changes. It also runs coroutines as stacks of iterators: a coroutine
    /// steps once when it starts, then resumes when what it waits for is over (next frame, a
    /// scaled-time delay, an inner coroutine or an async operation). Stopping or destroying a
    /// behaviour ends its coroutines.
    /// </summary>
    public class MonoBehaviour : Behaviour
    {
        private static readonly Dictionary<(Type, string), MethodInfo> MessageCache = new Dictionary<(Type, string), MethodInfo>();

        internal bool Awoken;
        internal bool Started;
        internal bool EnabledNotified;
        internal List<Coroutine> Coroutines = new List<Coroutine>();

        /// <summary>Delivers Awake, OnEnable and OnDisable as the object's activation and the enabled flag require.</summary>
        internal void Refresh()
        {
            if (IsDestroyed || gameObject == null)
            {
                return;
            }
            bool active = gameObject.activeInHierarchy;
            if (active && !Awoken)
            {
                Awoken = true;
                SendMessage("Awake");
                if (IsDestroyed)
                {
                    return;
                }
            }
            bool live = active && enabled && Awoken;
            if (live && !EnabledNotified)
            {
                EnabledNotified = true;
                SendMessage("OnEnable");
            }
            else if (!live && EnabledNotified)
            {
                EnabledNotified = false;
                SendMessage("OnDisable");
            }
            if (!gameObject.activeInHierarchy)
            {
                StopAllCoroutines();
            }
        }

        /// <summary>Refreshes every behaviour of an object and its children (after SetActive, SetParent...).</summary>
        internal static void RefreshTree(GameObject go)
        {
            if (go.IsDestroyed)
            {
                return;
            }
            foreach (Component c in go.ComponentList.ToArray())
            {
                (c as MonoBehaviour)?.Refresh();
            }
            foreach (Transform child in go.transform.Children.ToArray())
            {
                RefreshTree(child.gameObject);
            }
        }

        /// <summary>Calls a message method by name if this behaviour's type declares one (any access level).</summary>
        internal void SendMessage(string method, params object[] args)
        {
            // This calls only this behaviour's own method, and a missing method is skipped
            // silently. Unity's public Component.SendMessage instead reaches every MonoBehaviour
            // on the object and, by default, logs an error when nothing receives it.
            MethodInfo m = FindMessage(GetType(), method);
            try
            {
                m?.Invoke(this, m.GetParameters().Length == 0 ? null : args);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException);
            }
        }

        private static MethodInfo FindMessage(Type type, string method)
        {
            if (MessageCache.TryGetValue((type, method), out MethodInfo cached))
            {
                return cached;
            }
            MethodInfo found = null;
            for (Type t = type; found == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                foreach (MethodInfo m in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (m.Name == method && m.GetParameters().Length <= 1 && !m.IsGenericMethodDefinition)
                    {
                        found = m;
                        break;
                    }
                }
            }
            MessageCache[(type, method)] = found;
            return found;
        }

        internal void RunStart()
        {
            Started = true;
            SendMessage("Start");
        }

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (!gameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the game object '" + name + "' is inactive!");
                return null;
            }
            var coroutine = new Coroutine(this, routine);
            Coroutines.Add(coroutine);
            PlayerLoop.Coroutines.Add(coroutine);
            coroutine.Step();
            return coroutine;
        }

        public void StopCoroutine(Coroutine routine)
        {
            if (routine != null && routine.Owner == this)
            {
                routine.Stop();
            }
        }

        public void StopAllCoroutines()
        {
            foreach (Coroutine c in Coroutines.ToArray())
            {
                c.Stop();
            }
        }

        internal override Component CloneFor(GameObject owner)
        {
            var copy = (MonoBehaviour)base.CloneFor(owner);
            copy.Awoken = copy.Started = copy.EnabledNotified = false;
            copy.Coroutines = new List<Coroutine>();
            return copy;
        }

        internal override void DestroyNow()
        {
            if (EnabledNotified)
            {
                EnabledNotified = false;
                SendMessage("OnDisable");
            }
            StopAllCoroutines();
            if (Awoken)
            {
                SendMessage("OnDestroy");
            }
            base.DestroyNow();
        }
    }

    public class YieldInstruction
    {
    }

    /// <summary>A running coroutine: a stack of iterators (nested IEnumerators run inline) and what it waits for.</summary>
    public sealed class Coroutine : YieldInstruction
    {
        private readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        private object waitingOn;
        private float resumeTime;
        private int resumeFrame;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            Owner = owner;
            stack.Push(routine);
        }

        internal MonoBehaviour Owner { get; }
        internal bool Finished { get; private set; }

        internal void Stop()
        {
            Finished = true;
            Owner.Coroutines.Remove(this);
        }

        private bool Ready()
        {
            switch (waitingOn)
            {
                case WaitForSeconds _:
                    return Time.time >= resumeTime;
                case Coroutine inner:
                    return inner.Finished;
                case AsyncOperation op:
                    return op.isDone;
                default:
                    return Time.frameCount >= resumeFrame;
            }
        }

        /// <summary>Runs the coroutine until its next wait, if what it waits for is over.</summary>
        internal void Step()
        {
            while (!Finished)
            {
                if (!Ready())
                {
                    return;
                }
                waitingOn = null;
                IEnumerator top = stack.Peek();
                bool moved;
                try
                {
                    moved = top.MoveNext();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    Stop();
                    return;
                }
                if (!moved)
                {
                    stack.Pop();
                    if (stack.Count == 0)
                    {
                        Stop();
                    }
                    continue;
                }
                object yielded = top.Current;
                if (yielded is IEnumerator nested)
                {
                    stack.Push(nested);
                    continue;
                }
                waitingOn = yielded;
                resumeFrame = Time.frameCount + 1;
                if (yielded is WaitForSeconds wait)
                {
                    resumeTime = Time.time + wait.Seconds;
                }
                return;
            }
        }
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float Seconds;

        public WaitForSeconds(float seconds) { Seconds = seconds; }
    }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }

    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        private readonly float waitUntil;

        public WaitForSecondsRealtime(float time) { waitUntil = Time.realtimeSinceStartup + time; }

        public override bool keepWaiting => Time.realtimeSinceStartup < waitUntil;
    }

    public class AsyncOperation : YieldInstruction
    {
        /// <summary>Set by the player loop when the operation completes.</summary>
        public bool isDone { get; internal set; }
    }
}
