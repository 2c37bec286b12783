/*
 * Plays the end-of-game animation: each tick recolours one hex of the winning path, blinks the
 * target hexes by toggling their GameObjects, and can show a positive-effect object over the
 * target. Every GetInstance overload ends in the last one, which runs InitBase and then Init. Run
 * loops until the base time check ends it, Stop sets externallyStopped, or the requested number of
 * path passes is done. Stop restores colours, visibility and the effect at once and sets the flag,
 * so a resumed Run only calls postAction. Run restores them itself in every other case.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Assets.Scripts.Conf;
using Assets.Scripts.Prefabs;
using Assets.Scripts.Util;
using UnityEngine;

namespace Assets.Scripts.Scenes.ArCon
{
    public class EndOfGameCOR : AStandardCoroutine
    {
        public const float StandaloneVictoryLifetimeSeconds = 10;
        /// <summary>
        /// Path hexes in the SortedSet's order, minus the blink targets, so a hidden target is
        /// never recoloured. Run recolours them one per tick.
        /// </summary>
        List<HexaScript> pathAsList;
        HexaScript target;
        private List<HexaScript> blinkTargets;
        GameSettings gset;
        GameObject endOfGamePositiveEffect;
        /// <summary>
        /// Number of full passes over the path before Run stops by itself. A value of zero or less
        /// leaves the stop to the time limit or Stop.
        /// </summary>
        int pathBlinkCycles;
        bool showFirework;
        /// <summary>
        /// Set by Stop so that Run and a second Stop call do not restore the visuals a second time.
        /// </summary>
        bool externallyStopped;

        /// <summary>
        /// Uses -1 for pathBlinkCycles (no pass limit), turns the firework on and adds no extra
        /// blink targets.
        /// </summary>
        public static EndOfGameCOR GetInstance(MonoBehaviour baseOfCoroutine,
                Action preAction, Action postAction,
                float maximalLifeTime,
                SortedSet<HexaScript> path, HexaScript target,
                GameSettings gset)
        {
            return GetInstance(baseOfCoroutine, preAction, postAction, maximalLifeTime,
                path, target, gset, -1, true, null);
        }

        public static EndOfGameCOR GetInstance(MonoBehaviour baseOfCoroutine,
                Action preAction, Action postAction,
                float maximalLifeTime,
                SortedSet<HexaScript> path, HexaScript target,
                GameSettings gset,
                IEnumerable<HexaScript> additionalBlinkTargets)
        {
            return GetInstance(baseOfCoroutine, preAction, postAction, maximalLifeTime,
                path, target, gset, -1, true, additionalBlinkTargets);
        }

        public static EndOfGameCOR GetInstance(MonoBehaviour baseOfCoroutine,
                Action preAction, Action postAction,
                float maximalLifeTime,
                SortedSet<HexaScript> path, HexaScript target,
                GameSettings gset,
                int pathBlinkCycles, bool showFirework)
        {
            return GetInstance(baseOfCoroutine, preAction, postAction, maximalLifeTime,
                path, target, gset, pathBlinkCycles, showFirework, null);
        }

        /// <summary>
        /// InitBase runs first because Init reads baseOfCoroutine to find the effect object under
        /// the host.
        /// </summary>
        public static EndOfGameCOR GetInstance(MonoBehaviour baseOfCoroutine,
                Action preAction, Action postAction,
                float maximalLifeTime,
                SortedSet<HexaScript> path, HexaScript target,
                GameSettings gset,
                int pathBlinkCycles, bool showFirework,
                IEnumerable<HexaScript> additionalBlinkTargets)
        {
            EndOfGameCOR ins = new EndOfGameCOR();
            ins.InitBase(baseOfCoroutine, preAction, postAction, maximalLifeTime);
            ins.Init(path, target, gset, pathBlinkCycles, showFirework, additionalBlinkTargets);
            return ins;
        }

        // Read-only view of the hex points that hide while blinking.
        internal IReadOnlyList<HexaScript> BlinkTargets
        {
            get { return blinkTargets; }
        }

        void Init(SortedSet<HexaScript> path, HexaScript target,
                GameSettings gset,
                int pathBlinkCycles, bool showFirework,
                IEnumerable<HexaScript> additionalBlinkTargets)
        {
            this.gset = gset;
            this.target = target;
            this.pathBlinkCycles = pathBlinkCycles;
            this.showFirework = showFirework;
            // Builds the blink targets first so they can be taken out of the path list below. The
            // path comes from a set, so one Remove per target is enough to drop it.
            blinkTargets = BuildBlinkTargets(target, additionalBlinkTargets);
            pathAsList = path.ToList();
            foreach (HexaScript blinkTarget in blinkTargets)
            {
                pathAsList.Remove(blinkTarget);
            }
            // Looks up the effect by name under the coroutine host. It is moved to the target's x
            // and y and keeps its own z, so its depth order stays the same.
            endOfGamePositiveEffect = HierarchyUtil.FindByNameInHierarchy(baseOfCoroutine.gameObject, "EndOfGamePositivEffect");
            if (endOfGamePositiveEffect != null && this.target != null)
            {
                Transform effectTransform = endOfGamePositiveEffect.transform;
                effectTransform.position = new Vector3(this.target.transform.position.x, this.target.transform.position.y, effectTransform.position.z);
            }
        }

        /// <summary>
        /// Puts the primary target first and skips nulls and repeats. For example, primary A with
        /// extras [A, B, null, B] gives [A, B].
        /// </summary>
        static List<HexaScript> BuildBlinkTargets(HexaScript primary, IEnumerable<HexaScript> additionalBlinkTargets)
        {
            List<HexaScript> list = new List<HexaScript>();
            AddUniqueBlinkTarget(list, primary);
            if (additionalBlinkTargets != null)
            {
                foreach (HexaScript hex in additionalBlinkTargets)
                {
                    AddUniqueBlinkTarget(list, hex);
                }
            }
            return list;
        }

        static void AddUniqueBlinkTarget(List<HexaScript> list, HexaScript hex)
        {
            if (hex != null && !list.Contains(hex))
            {
                list.Add(hex);
            }
        }

        /// <summary>
        /// Each loop pass is one tick of EndOfGameBlinkPeriodSeconds. EndOfGameChangingColorList
        /// must not be empty, or the indexing and the modulo below fail.
        /// </summary>
        protected override IEnumerator Run()
        {
            if (!baseInitialized)
            {
                // one can not proceed before base is initialized
                throw new Exception("EndOfGameCOR is not initialized");
            }
            preAction?.Invoke();
            if (showFirework && endOfGamePositiveEffect != null)
            {
                endOfGamePositiveEffect.SetActive(true);
            }
            int colorIdx = 0;
            int pathIdx = 0;
            bool showTarget = true;
            int targetBlinkingTickCount = 3;
            int targetBlinkingTick = 0;
            int completedPathCycles = 0;
            int pathLen = pathAsList != null ? pathAsList.Count : 0;
            while (!CheckTimeIsOver() && !externallyStopped)
            {
                if (pathLen > 0)
                {
                    // With 4 path hexes and 3 colours, ticks 1 to 4 paint colour 0 and ticks 5 to
                    // 8 paint colour 1. The colour index only moves on when the path wraps.
                    pathAsList[pathIdx].SetTemporaryColor(gset.EndOfGameChangingColorList[colorIdx]);
                    pathIdx++;
                    if (pathIdx >= pathLen)
                    {
                        pathIdx = 0;
                        colorIdx = (colorIdx + 1) % gset.EndOfGameChangingColorList.Count;
                        completedPathCycles++;
                        // With pathBlinkCycles = 2 and 4 hexes, the loop breaks on tick 8, before
                        // that tick's blink step and wait.
                        if (pathBlinkCycles > 0 && completedPathCycles >= pathBlinkCycles)
                        {
                            break;
                        }
                    }
                }
                else if (pathBlinkCycles > 0)
                {
                    completedPathCycles++;
                    if (completedPathCycles >= pathBlinkCycles * targetBlinkingTickCount)
                    {
                        break;
                    }
                }

                // showTarget starts true and the tick counter starts at 0, so the first tick hides
                // the targets. After that they toggle every third tick.
                if (showFirework && blinkTargets.Count > 0)
                {
                    if (targetBlinkingTick % targetBlinkingTickCount == 0)
                    {
                        targetBlinkingTick = 0;
                        showTarget = !showTarget;
                        SetBlinkTargetsActive(showTarget);
                    }
                    targetBlinkingTick++;
                }

                yield return new WaitForSeconds(gset.EndOfGameBlinkPeriodSeconds);
            }
            // Stop has already restored the visuals, so only postAction is left to run here.
            if (externallyStopped)
            {
                postAction?.Invoke();
                yield break;
            }
            DoRestoreVisuals();
            postAction?.Invoke();
        }

        /// <summary>
        /// A repeated call only forwards to base.Stop, so the visuals are restored once.
        /// </summary>
        public override void Stop()
        {
            if (externallyStopped)
            {
                base.Stop();
                return;
            }
            externallyStopped = true;
            base.Stop();
            DoRestoreVisuals();
        }

        /// <summary>
        /// Resets path colours, shows the blink targets again and hides the effect. The effect is
        /// hidden only when showFirework is set, which mirrors the check in Run that turns it on.
        /// </summary>
        void DoRestoreVisuals()
        {
            if (pathAsList != null)
            {
                foreach (HexaScript hexa in pathAsList)
                {
                    if (hexa != null)
                    {
                        hexa.ResetColor();
                    }
                }
            }
            SetBlinkTargetsActive(true);
            if (showFirework && endOfGamePositiveEffect != null)
            {
                endOfGamePositiveEffect.SetActive(false);
            }
        }

        void SetBlinkTargetsActive(bool active)
        {
            if (blinkTargets == null)
            {
                return;
            }
            foreach (HexaScript hexa in blinkTargets)
            {
                // Skips hexes that are null or whose GameObject is gone, so restoring the visuals
                // still works after the scene has changed.
                if (hexa != null && hexa.gameObject != null)
                {
                    hexa.gameObject.SetActive(active);
                }
            }
        }
    }
}
