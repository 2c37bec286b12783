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
        /// <summary>
        /// Zero or less means the lifetime has no limit.
        /// </summary>
        private float maximalLifeTime;
        private float startedAt;
        private bool stopRequested;

        /// <summary>
        /// Must run before Start, which starts the coroutine on baseOfCoroutine.
        /// </summary>
        public void InitBase(MonoBehaviour baseOfCoroutine, Action preAction, Action postAction, float maximalLifeTime)
        {
            this.baseOfCoroutine = baseOfCoroutine;
            this.preAction = preAction;
            this.postAction = postAction;
            this.maximalLifeTime = maximalLifeTime;
            baseInitialized = true;
        }

        /// <summary>Runs the coroutine on its host; the lifetime counts from here.</summary>
        public Coroutine Start()
        {
            startedAt = Time.time;
            // Clearing the request lets the same object start again after Stop.
            stopRequested = false;
            return baseOfCoroutine.StartCoroutine(Run());
        }

        /// <summary>True once the lifetime (when positive) has passed or Stop was called.</summary>
        protected bool CheckTimeIsOver()
        {
            // Time.time is scaled game time, so while timeScale is 0 the lifetime does not run
            // down.
            return stopRequested || (maximalLifeTime > 0f && Time.time - startedAt >= maximalLifeTime);
        }

        protected abstract IEnumerator Run();

        /// <summary>Asks the coroutine to end: it finds the time over at its next check and finishes itself, so its post
        /// action still runs.</summary>
        public virtual void Stop()
        {
            stopRequested = true;
        }
    }
}
