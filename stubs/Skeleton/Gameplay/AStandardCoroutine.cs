// SKELETON (issue 9): compiles the callers; real behaviour pending.
using System;
using System.Collections;
using UnityEngine;

namespace Assets.Scripts.Util
{
    /// <summary>A coroutine object with a host, actions before and after, and a maximal lifetime.</summary>
    public abstract class AStandardCoroutine
    {
        protected bool baseInitialized;
        protected MonoBehaviour baseOfCoroutine;
        protected Action preAction;
        protected Action postAction;

        public void InitBase(MonoBehaviour baseOfCoroutine, Action preAction, Action postAction, float maximalLifeTime)
        {
        }

        protected bool CheckTimeIsOver()
        {
            return false;
        }

        protected abstract IEnumerator Run();

        public virtual void Stop()
        {
        }
    }
}
