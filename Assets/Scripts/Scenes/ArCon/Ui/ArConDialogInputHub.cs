/*
 * Routes keyboard and mouse-wheel input to the most recently pushed dialog input scope. Scopes
 * join through Push when they activate and leave through Pop. The hub is a component on the
 * EventSystem's GameObject and is created on demand. Each Update looks only at the top scope and
 * first applies its deferred initial focus. It then handles at most one action, in fixed priority:
 * Escape cancels, Tab moves focus, Enter submits, arrow keys go to the scope's handler or scroll,
 * and the wheel scrolls.
 */
namespace Assets.Scripts.Scenes.ArCon.Ui
{
    using System.Collections.Generic;
    using UnityEngine;
    using UnityEngine.EventSystems;

    public sealed class ArConDialogInputHub : MonoBehaviour
    {
        private static ArConDialogInputHub instance;
        private readonly List<ArConDialogInputScope> scopeStack = new List<ArConDialogInputScope>();

        public static bool HasActiveScope => instance != null && instance.scopeStack.Count > 0;

        public static void EnsureExists()
        {
            if (instance != null)
                return;

            // Reuses the current EventSystem's GameObject. When none exists, it builds one with an
            // EventSystem and a StandaloneInputModule, then adds the hub there unless one is
            // already attached.
            EventSystem es = EventSystem.current;
            GameObject host = es != null ? es.gameObject : new GameObject("EventSystem");
            if (es == null)
            {
                host.AddComponent<EventSystem>();
                host.AddComponent<StandaloneInputModule>();
            }

            instance = host.GetComponent<ArConDialogInputHub>();
            if (instance == null)
                instance = host.AddComponent<ArConDialogInputHub>();
        }

        internal static void Push(ArConDialogInputScope scope)
        {
            EnsureExists();
            // Duplicates are ignored, so a scope appears at most once and keeps the stack position
            // where it was first pushed.
            if (scope == null || instance.scopeStack.Contains(scope))
                return;
            instance.scopeStack.Add(scope);
        }

        internal static void Pop(ArConDialogInputScope scope)
        {
            if (instance == null || scope == null)
                return;
            // Removes the scope wherever it sits in the stack, not only from the top.
            instance.scopeStack.Remove(scope);
        }

        private void Update()
        {
            if (scopeStack.Count == 0)
                return;

            ArConDialogInputScope scope = scopeStack[scopeStack.Count - 1];
            // A destroyed or disabled top scope is dropped here, one per frame, and no input is
            // handled in that frame.
            if (scope == null || !scope.isActiveAndEnabled)
            {
                scopeStack.RemoveAt(scopeStack.Count - 1);
                return;
            }

            scope.ApplyDeferredInitialFocusIfReady();

            if (Input.GetKeyDown(KeyCode.Escape))
            {
                scope.InvokeCancel();
                return;
            }

            if (Input.GetKeyDown(KeyCode.Tab))
            {
                bool backward = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
                scope.MoveFocus(backward);
                return;
            }

            if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter))
            {
                // Enter is ignored during the scope's activation frame, so a press in that same
                // frame does not submit the new dialog.
                if (scope.ShouldIgnoreSubmitKeys)
                    return;
                scope.TrySubmitFocused();
                return;
            }

            if (Input.GetKeyDown(KeyCode.UpArrow))
            {
                if (scope.TryHandleDirectionalKey(KeyCode.UpArrow))
                    return;
                // Up passes +1 because a normalized vertical position of 1 is the top of the
                // content.
                if (TryScrollVertical(scope, 1f))
                    return;
            }

            if (Input.GetKeyDown(KeyCode.DownArrow))
            {
                if (scope.TryHandleDirectionalKey(KeyCode.DownArrow))
                    return;
                if (TryScrollVertical(scope, -1f))
                    return;
            }

            if (Input.GetKeyDown(KeyCode.LeftArrow) && scope.TryHandleDirectionalKey(KeyCode.LeftArrow))
                return;
            if (Input.GetKeyDown(KeyCode.RightArrow) && scope.TryHandleDirectionalKey(KeyCode.RightArrow))
                return;

            float wheel = Input.mouseScrollDelta.y;
            if (!Mathf.Approximately(wheel, 0f))
                TryScrollVertical(scope, wheel);
        }

        /// <summary>
        /// Tries the rect under the pointer, then the rect holding the focused control, then the
        /// first rect that can actually scroll.
        /// </summary>
        private static bool TryScrollVertical(ArConDialogInputScope scope, float delta)
        {
            if (scope.TryScrollUnderPointer(delta))
                return true;
            if (scope.TryScrollFocusedScrollRect(delta))
                return true;
            return scope.TryScrollFirstOverflow(delta);
        }
    }
}
