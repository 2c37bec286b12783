/*
 * Tracks one dialog's keyboard navigation: an ordered list of focusable controls, its scroll
 * rects, an optional first focus, a cancel action and a directional-key callback. Callers register
 * controls and rects, then call Activate, which pushes the scope onto ArConDialogInputHub. The hub
 * calls back each frame for initial focus, cancel, Tab, submit, arrows and scrolling. Focus is
 * kept both in the EventSystem selection and in a cached field, and reads prefer the EventSystem
 * when it points at a registered control. Deactivate, also run from OnDisable, pops the scope and
 * clears the global selection.
 */
namespace Assets.Scripts.Scenes.ArCon.Ui
{
    using System;
    using System.Collections.Generic;
    using TMPro;
    using UnityEngine;
    using UnityEngine.EventSystems;
    using UnityEngine.UI;

    [DisallowMultipleComponent]
    public sealed class ArConDialogInputScope : MonoBehaviour
    {
        private readonly List<Selectable> focusOrder = new List<Selectable>();
        private readonly List<ScrollRect> scrollRects = new List<ScrollRect>();
        private Selectable firstFocus;
        private Selectable focusedSelectable;
        private Action onCancel;
        private Func<KeyCode, bool> directionalKeyHandler;
        private bool isActive;
        private bool pendingInitialFocus;
        /// <summary>
        /// Holds Time.frameCount at Activate, or -1 while inactive; ShouldIgnoreSubmitKeys and the
        /// deferred focus check compare against it.
        /// </summary>
        private int activationFrame = -1;

        public bool IsActive => isActive;
        public Selectable FocusedSelectable => focusedSelectable;
        public bool ShouldIgnoreSubmitKeys => isActive && Time.frameCount == activationFrame;
        public bool HasPendingInitialFocus => pendingInitialFocus;

        /// <summary>
        /// Returns the scope already on root or adds one, so repeated calls share a single
        /// component; a null root gives null.
        /// </summary>
        public static ArConDialogInputScope Attach(RectTransform root)
        {
            if (root == null)
                return null;

            ArConDialogInputScope scope = root.GetComponent<ArConDialogInputScope>();
            if (scope == null)
                scope = root.gameObject.AddComponent<ArConDialogInputScope>();
            return scope;
        }

        public void SetCancelAction(Action cancel)
        {
            onCancel = cancel;
        }

        public void SetFirstFocus(Selectable selectable)
        {
            firstFocus = selectable;
        }

        public void SetDirectionalKeyHandler(Func<KeyCode, bool> handler)
        {
            directionalKeyHandler = handler;
        }

        /// <summary>
        /// Registration order is the Tab order, and a control registered twice keeps its first
        /// place.
        /// </summary>
        public void RegisterFocusable(Selectable selectable)
        {
            if (selectable == null || focusOrder.Contains(selectable))
                return;
            ArConSelectableFocusRing.Ensure(selectable);
            focusOrder.Add(selectable);
        }

        public void UnregisterFocusable(Selectable selectable)
        {
            if (selectable == null)
                return;
            focusOrder.Remove(selectable);
            // Drops the cached focus when it is the removed control, but leaves the EventSystem
            // selection alone.
            if (focusedSelectable == selectable)
                focusedSelectable = null;
        }

        public void RegisterScrollRect(ScrollRect scrollRect)
        {
            if (scrollRect == null || scrollRects.Contains(scrollRect))
                return;
            scrollRects.Add(scrollRect);
        }

        /// <summary>
        /// Leaves the cancel action, the active state and the current focus untouched.
        /// </summary>
        public void ClearRegistrations()
        {
            focusOrder.Clear();
            scrollRects.Clear();
            firstFocus = null;
            directionalKeyHandler = null;
        }

        public void Activate()
        {
            if (isActive)
                return;

            isActive = true;
            // The recorded frame lets ShouldIgnoreSubmitKeys reject Enter in this same frame.
            activationFrame = Time.frameCount;
            // Defer focus until the first Update after the activation frame.
            pendingInitialFocus = true;
            ArConDialogInputHub.Push(this);
        }

        public void Deactivate()
        {
            if (!isActive)
                return;

            isActive = false;
            pendingInitialFocus = false;
            activationFrame = -1;
            ArConDialogInputHub.Pop(this);
            // Clears the EventSystem selection whatever it holds, not only a control of this
            // scope.
            ClearSelection();
        }

        public bool ApplyDeferredInitialFocusIfReady()
        {
            if (!isActive || !pendingInitialFocus)
                return false;
            // While still in the activation frame, the request stays pending and is retried on a
            // later Update.
            if (Time.frameCount == activationFrame)
                return false;

            pendingInitialFocus = false;
            FocusFirst();
            return true;
        }

        /// <summary>Play-mode tests: activation frame has elapsed (replaces waiting for the next real frame).</summary>
        public void SimulateActivationFrameElapsedForTests()
        {
            if (!isActive)
                return;
            // Moving the frame one step back makes both the deferred focus and the submit-key
            // check treat activation as already past.
            activationFrame = Time.frameCount - 1;
        }

        public void FocusFirst()
        {
            pendingInitialFocus = false;
            Selectable preferred = firstFocus;
            // Falls back to the first usable control in registration order when the preferred one
            // is missing or unusable. With none usable, the selection stays as it was.
            if (preferred == null || !IsSelectableActive(preferred))
                preferred = FindFirstActiveSelectable();

            if (preferred != null)
                SetSelected(preferred);
        }

        public void InvokeCancel()
        {
            onCancel?.Invoke();
        }

        public bool TryHandleDirectionalKey(KeyCode key)
        {
            if (directionalKeyHandler == null)
                return false;
            return directionalKeyHandler(key);
        }

        public void MoveFocus(bool reverse)
        {
            if (focusOrder.Count == 0)
                return;

            Selectable current = GetFocusedSelectable();
            int start = current != null ? focusOrder.IndexOf(current) : -1;
            int step = reverse ? -1 : 1;
            int tries = 0;
            int index = start;

            // At most Count candidates are checked. If no other control is usable, the loop comes
            // back to the current one. If none is usable at all, focus does not change.
            while (tries < focusOrder.Count)
            {
                // Wraps around the list. With 3 controls and focus at index 2, forward gives
                // (2+1+3)%3 = 0, and reverse from 0 gives (0-1+3)%3 = 2. With no known focus,
                // start is -1 and the first candidate is index 0 going forward or the last index
                // in reverse.
                index = index < 0
                    ? (reverse ? focusOrder.Count - 1 : 0)
                    : (index + step + focusOrder.Count) % focusOrder.Count;

                Selectable candidate = focusOrder[index];
                if (IsSelectableActive(candidate))
                {
                    SetSelected(candidate);
                    ScrollFocusedIntoView(candidate);
                    return;
                }
                tries++;
            }
        }

        public bool TrySubmitFocused()
        {
            Selectable focused = GetFocusedSelectable();
            if (focused == null)
                return false;

            GameObject go = focused.gameObject;
            // Order matters. An input field already being edited returns false so Enter stays with
            // the field, and an unfocused one is activated instead. Then a Button is clicked, a
            // Toggle flipped or a TMP_Dropdown opened, each only if interactable. Anything else
            // gets a generic submit event, whose result says whether a handler took it.
            TMP_InputField input = go.GetComponent<TMP_InputField>();
            if (input != null && input.isFocused)
                return false;

            if (input != null)
            {
                input.ActivateInputField();
                return true;
            }

            Button button = go.GetComponent<Button>();
            if (button != null && button.interactable)
            {
                button.onClick.Invoke();
                return true;
            }

            Toggle toggle = go.GetComponent<Toggle>();
            if (toggle != null && toggle.interactable)
            {
                toggle.isOn = !toggle.isOn;
                return true;
            }

            TMP_Dropdown dropdown = go.GetComponent<TMP_Dropdown>();
            if (dropdown != null && dropdown.interactable)
            {
                dropdown.Show();
                return true;
            }

            return ExecuteEvents.Execute(go, new BaseEventData(EventSystem.current), ExecuteEvents.submitHandler);
        }

        public bool TryScrollFocusedScrollRect(float scrollDelta)
        {
            if (Mathf.Approximately(scrollDelta, 0f))
                return false;

            Selectable focused = GetFocusedSelectable();
            GameObject go = focused != null ? focused.gameObject : null;
            if (go == null)
                return false;

            foreach (ScrollRect rect in scrollRects)
            {
                if (rect == null || rect.content == null)
                    continue;
                // The first registered rect whose content or own transform contains the focused
                // control decides. Its result is returned without trying other rects, and its
                // vertical flag is not checked.
                if (go.transform.IsChildOf(rect.content) || go.transform == rect.transform || go.transform.IsChildOf(rect.transform))
                    return ApplyScrollDelta(rect, scrollDelta);
            }

            return false;
        }

        /// <summary>Scroll the rect under the mouse — dict rows keep focus on buttons, not the ScrollRect.</summary>
        public bool TryScrollUnderPointer(float scrollDelta)
        {
            if (Mathf.Approximately(scrollDelta, 0f))
                return false;

            Vector2 pointer = GetPointerScreenPosition();
            foreach (ScrollRect rect in scrollRects)
            {
                if (rect == null || !rect.vertical || rect.content == null)
                    continue;

                // Hit-tests the viewport, or the rect itself when it has no viewport.
                RectTransform view = rect.viewport != null ? rect.viewport : rect.transform as RectTransform;
                if (view == null)
                    continue;

                // A null camera tests raw screen coordinates, as for a Screen Space Overlay
                // canvas.
                if (!RectTransformUtility.RectangleContainsScreenPoint(view, pointer, null))
                    continue;

                // The first rect under the pointer decides, even if its content fits and nothing
                // moves.
                return ApplyScrollDelta(rect, scrollDelta);
            }

            return false;
        }

        /// <summary>Fallback when the mouse is not over a ScrollRect (e.g. keyboard-only navigation).</summary>
        public bool TryScrollFirstOverflow(float scrollDelta)
        {
            if (Mathf.Approximately(scrollDelta, 0f))
                return false;

            foreach (ScrollRect rect in scrollRects)
            {
                if (rect == null || !rect.vertical || rect.content == null)
                    continue;

                // Rects whose content fits return false, so the first one that really overflows is
                // scrolled.
                if (ApplyScrollDelta(rect, scrollDelta))
                    return true;
            }

            return false;
        }

        private static Vector2 GetPointerScreenPosition()
        {
            // Uses the first touch when any touch exists, else the mouse position.
            if (Input.touchCount > 0)
                return Input.GetTouch(0).position;
            return Input.mousePosition;
        }

        private static bool ApplyScrollDelta(ScrollRect scrollRect, float scrollDelta)
        {
            RectTransform view = scrollRect.viewport != null ? scrollRect.viewport : scrollRect.transform as RectTransform;
            float contentHeight = scrollRect.content.rect.height;
            float viewHeight = view != null ? view.rect.height : scrollRect.transform.GetComponent<RectTransform>().rect.height;
            // Returns false without moving when the content is no taller than the view.
            if (contentHeight <= viewHeight)
                return false;

            // Worked example: content 1000, view 400, sensitivity 40 and delta 1 give 40/600 ≈
            // 0.067 added to the normalized position, which is then clamped to 0..1. A sensitivity
            // of zero or less falls back to 40. Max(1, …) keeps the divisor at least 1 when the
            // overflow is under one unit.
            float sensitivity = scrollRect.scrollSensitivity > 0f ? scrollRect.scrollSensitivity : 40f;
            float scrollable = Mathf.Max(1f, contentHeight - viewHeight);
            float delta = scrollDelta * sensitivity / scrollable;
            scrollRect.verticalNormalizedPosition = Mathf.Clamp01(scrollRect.verticalNormalizedPosition + delta);
            return true;
        }

        private Selectable FindFirstActiveSelectable()
        {
            foreach (Selectable selectable in focusOrder)
            {
                if (IsSelectableActive(selectable))
                    return selectable;
            }
            return null;
        }

        private static bool IsSelectableActive(Selectable selectable)
        {
            // A control is usable only when it exists, is enabled and active, is interactable and
            // is active in the hierarchy.
            return selectable != null
                && selectable.isActiveAndEnabled
                && selectable.interactable
                && selectable.gameObject.activeInHierarchy;
        }

        private Selectable GetFocusedSelectable()
        {
            EventSystem eventSystem = EventSystem.current;
            if (eventSystem != null && eventSystem.currentSelectedGameObject != null)
            {
                // The EventSystem selection wins only when it is one of this scope's registered
                // controls; otherwise the cached field is returned, which may be null.
                Selectable selectable = eventSystem.currentSelectedGameObject.GetComponent<Selectable>();
                if (selectable != null && focusOrder.Contains(selectable))
                    return selectable;
            }
            return focusedSelectable;
        }

        private void SetSelected(Selectable selectable)
        {
            focusedSelectable = selectable;
            EventSystem eventSystem = EventSystem.current;
            if (eventSystem != null && selectable != null)
                eventSystem.SetSelectedGameObject(selectable.gameObject);
        }

        private void ClearSelection()
        {
            focusedSelectable = null;
            EventSystem eventSystem = EventSystem.current;
            if (eventSystem != null)
                eventSystem.SetSelectedGameObject(null);
        }

        private static void ScrollFocusedIntoView(Selectable selectable)
        {
            if (selectable == null)
                return;

            // Uses the nearest ScrollRect ancestor of the control, whether registered or not.
            ScrollRect scrollRect = selectable.GetComponentInParent<ScrollRect>();
            if (scrollRect == null || scrollRect.content == null)
                return;

            RectTransform item = selectable.transform as RectTransform;
            if (item == null)
                return;

            // Forces a layout pass so the bounds below reflect current sizes.
            Canvas.ForceUpdateCanvases();
            RectTransform content = scrollRect.content;
            RectTransform viewport = scrollRect.viewport != null ? scrollRect.viewport : scrollRect.transform as RectTransform;
            if (viewport == null)
                return;

            Bounds itemBounds = RectTransformUtility.CalculateRelativeRectTransformBounds(viewport, item);
            Rect viewBounds = viewport.rect;
            float contentHeight = content.rect.height;
            float viewHeight = viewport.rect.height;
            if (contentHeight <= viewHeight)
                return;

            // Y values are negated so they grow downward, making a top edge the smaller number.
            float itemTop = -itemBounds.max.y;
            float itemBottom = -itemBounds.min.y;
            float viewTop = -viewBounds.yMax;
            float viewBottom = -viewBounds.yMin;
            float scrollRange = contentHeight - viewHeight;
            float targetNormalized = scrollRect.verticalNormalizedPosition;

            // An item above the view raises the normalized position by overflow over range; for
            // example, 30 units above with a range of 600 gives +0.05. An item below lowers it by
            // the same ratio, and an item already inside leaves it unchanged.
            if (itemTop < viewTop)
            {
                float overflow = viewTop - itemTop;
                targetNormalized = Mathf.Clamp01(targetNormalized + (overflow / scrollRange));
            }
            else if (itemBottom > viewBottom)
            {
                float overflow = itemBottom - viewBottom;
                targetNormalized = Mathf.Clamp01(targetNormalized - (overflow / scrollRange));
            }

            scrollRect.verticalNormalizedPosition = targetNormalized;
        }

        private void OnDisable()
        {
            // Disabling the object deactivates the scope, which pops it from the hub and clears
            // the selection.
            Deactivate();
        }
    }
}
