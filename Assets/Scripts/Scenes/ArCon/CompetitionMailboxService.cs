/*
 * Keeps a shared static list of active competitions for the mailbox UI. RefreshRoutine fills it
 * from CompetitionApi.GetActive, and ActiveItems and the two flags read it. The list is replaced
 * only when a fetch succeeds; a signed-out refresh or Clear empties it. Callers run RefreshRoutine
 * as a coroutine and get the outcome through the optional callback.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Assets.Scripts.Auth;
using static Assets.Scripts.Auth.CompetitionApi;

namespace Assets.Scripts.Scenes.ArCon
{
    public static class CompetitionMailboxService
    {
        /// <summary>
        /// Holds only non-null items whose HasPlayableTasks is true.
        /// </summary>
        private static readonly List<ActiveCompetition> activeItems = new List<ActiveCompetition>();

        public static IReadOnlyList<ActiveCompetition> ActiveItems
        {
            get { return activeItems; }
        }

        public static bool HasActiveMailboxItems
        {
            get { return activeItems.Count > 0; }
        }

        /// <summary>
        /// An item counts as unread while started_at has no value, so one unstarted competition
        /// makes this true.
        /// </summary>
        public static bool HasUnreadMailboxItems
        {
            get
            {
                for (int i = 0; i < activeItems.Count; i++)
                {
                    if (!activeItems[i].started_at.HasValue)
                        return true;
                }
                return false;
            }
        }

        public static void Clear()
        {
            activeItems.Clear();
        }

        public static IEnumerator RefreshRoutine(Action<bool> onComplete = null)
        {
            if (!GServerConnectivityService.IsOnline)
            {
                if (onComplete != null)
                    onComplete(false);
                yield break;
            }
            // With neither a signed-in nor an anonymous user, the list is emptied and the callback
            // gets true, because an empty mailbox is the valid result here.
            if (!AuthSession.Instance.IsLoggedIn && !Assets.Scripts.App.AnonymousUserService.IsAnonymousActive())
            {
                activeItems.Clear();
                if (onComplete != null)
                    onComplete(true);
                yield break;
            }

            ApiResult result = null;
            List<ActiveCompetition> items = null;
            // The callback only captures its arguments; they are checked after the yielded request
            // completes.
            yield return CompetitionApi.GetActive(delegate(ApiResult r, List<ActiveCompetition> list)
            {
                result = r;
                items = list;
            });

            // Clearing happens only here, so a failed request or a null list keeps the previous
            // items and reports false.
            if (result != null && result.Success && items != null)
            {
                activeItems.Clear();
                for (int i = 0; i < items.Count; i++)
                {
                    if (items[i] != null && items[i].HasPlayableTasks)
                        activeItems.Add(items[i]);
                }
                if (onComplete != null)
                    onComplete(true);
            }
            else if (onComplete != null)
            {
                onComplete(false);
            }
        }
    }
}
