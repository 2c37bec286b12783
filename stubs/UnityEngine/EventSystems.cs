// Stand-in for Unity: the UI event system. EventSystem keeps the selected object and hit-tests the UI graphics;
// ExecuteEvents delivers an event to the enabled components of an object that implement its handler interface;
// StandaloneInputModule turns the host's taps (Input button 0 down, then up) into pointer down, up and click.
// Keys are left to the game's own Update code: the module sends no submit, cancel or move events.
using System;
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.UI;

namespace UnityEngine.EventSystems
{
    public interface IEventSystemHandler
    {
    }

    public interface IPointerEnterHandler : IEventSystemHandler
    {
        void OnPointerEnter(PointerEventData eventData);
    }

    public interface IPointerExitHandler : IEventSystemHandler
    {
        void OnPointerExit(PointerEventData eventData);
    }

    public interface IPointerDownHandler : IEventSystemHandler
    {
        void OnPointerDown(PointerEventData eventData);
    }

    public interface IPointerUpHandler : IEventSystemHandler
    {
        void OnPointerUp(PointerEventData eventData);
    }

    public interface IPointerClickHandler : IEventSystemHandler
    {
        void OnPointerClick(PointerEventData eventData);
    }

    public interface IInitializePotentialDragHandler : IEventSystemHandler
    {
        void OnInitializePotentialDrag(PointerEventData eventData);
    }

    public interface IBeginDragHandler : IEventSystemHandler
    {
        void OnBeginDrag(PointerEventData eventData);
    }

    public interface IDragHandler : IEventSystemHandler
    {
        void OnDrag(PointerEventData eventData);
    }

    public interface IEndDragHandler : IEventSystemHandler
    {
        void OnEndDrag(PointerEventData eventData);
    }

    public interface IDropHandler : IEventSystemHandler
    {
        void OnDrop(PointerEventData eventData);
    }

    public interface ISelectHandler : IEventSystemHandler
    {
        void OnSelect(BaseEventData eventData);
    }

    public interface IDeselectHandler : IEventSystemHandler
    {
        void OnDeselect(BaseEventData eventData);
    }

    public interface ISubmitHandler : IEventSystemHandler
    {
        void OnSubmit(BaseEventData eventData);
    }

    public interface ICancelHandler : IEventSystemHandler
    {
        void OnCancel(BaseEventData eventData);
    }

    /// <summary>Base of the UI components: a MonoBehaviour that is "active" while enabled on an active object.</summary>
    public abstract class UIBehaviour : MonoBehaviour
    {
        public virtual bool IsActive() => isActiveAndEnabled;
    }

    public class BaseEventData
    {
        public BaseEventData(EventSystem eventSystem) { }
    }

    public class PointerEventData : BaseEventData
    {
        public enum InputButton
        {
            Left = 0
        }

        public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }

        public Vector2 position { get; set; }
        public InputButton button { get; set; }
        public bool eligibleForClick { get; set; }
        public GameObject pointerPress { get; set; }
        public GameObject pointerDrag { get; set; }

        /// <summary>Screen-space overlay canvases only: there is no camera.</summary>
        public Camera pressEventCamera => null;
    }

    public struct RaycastResult
    {
        public GameObject gameObject;
        public int depth;
        public int sortingOrder;
    }

    public enum EventTriggerType
    {
        PointerEnter = 0,
        PointerExit = 1,
        PointerDown = 2
    }

    public static class ExecuteEvents
    {
        public delegate void EventFunction<T1>(T1 handler, BaseEventData eventData);

        internal static EventFunction<IPointerDownHandler> pointerDownHandler { get; } = (h, e) => h.OnPointerDown((PointerEventData)e);
        internal static EventFunction<IPointerUpHandler> pointerUpHandler { get; } = (h, e) => h.OnPointerUp((PointerEventData)e);
        internal static EventFunction<IPointerClickHandler> pointerClickHandler { get; } = (h, e) => h.OnPointerClick((PointerEventData)e);
        internal static EventFunction<IInitializePotentialDragHandler> initializePotentialDrag { get; } =
            (h, e) => h.OnInitializePotentialDrag((PointerEventData)e);
        internal static EventFunction<ISelectHandler> selectHandler { get; } = (h, e) => h.OnSelect(e);
        internal static EventFunction<IDeselectHandler> deselectHandler { get; } = (h, e) => h.OnDeselect(e);
        public static EventFunction<ISubmitHandler> submitHandler { get; } = (h, e) => h.OnSubmit(e);

        /// <summary>Calls the functor on each component of the target that implements T and is active and enabled
        /// (an exception in one is logged); true if there was one.</summary>
        public static bool Execute<T>(GameObject target, BaseEventData eventData, EventFunction<T> functor) where T : IEventSystemHandler
        {
            List<T> handlers = HandlersOn<T>(target);
            foreach (T handler in handlers)
            {
                try
                {
                    functor(handler, eventData);
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }
            return handlers.Count > 0;
        }

        /// <summary>Executes on the root or the nearest parent that handles the event; returns that object.</summary>
        internal static GameObject ExecuteHierarchy<T>(GameObject root, BaseEventData eventData, EventFunction<T> callbackFunction)
            where T : IEventSystemHandler
        {
            GameObject handler = GetEventHandler<T>(root);
            return handler != null && Execute(handler, eventData, callbackFunction) ? handler : null;
        }

        /// <summary>The root or its nearest parent that has a live handler for T.</summary>
        internal static GameObject GetEventHandler<T>(GameObject root) where T : IEventSystemHandler
        {
            for (Transform t = root != null ? root.transform : null; t != null; t = t.parent)
            {
                if (HandlersOn<T>(t.gameObject).Count > 0)
                {
                    return t.gameObject;
                }
            }
            return null;
        }

        private static List<T> HandlersOn<T>(GameObject go)
        {
            var found = new List<T>();
            if (go == null || !go.activeInHierarchy)
            {
                return found;
            }
            foreach (Component c in go.Components)
            {
                if (c is T handler && (!(c is Behaviour b) || b.isActiveAndEnabled))
                {
                    found.Add(handler);
                }
            }
            return found;
        }
    }

    public class EventSystem : UIBehaviour
    {
        private static readonly List<EventSystem> Systems = new List<EventSystem>();
        private GameObject selected;
        private bool selecting;

        /// <summary>The first enabled event system.</summary>
        public static EventSystem current => Systems.Count > 0 ? Systems[0] : null;

        public GameObject currentSelectedGameObject => selected;
        internal bool alreadySelecting => selecting;

        public void SetSelectedGameObject(GameObject selected) => SetSelectedGameObject(selected, new BaseEventData(this));

        /// <summary>Deselects the old object and selects the new one (OnDeselect / OnSelect).</summary>
        internal void SetSelectedGameObject(GameObject target, BaseEventData pointer)
        {
            if (selecting)
            {
                Debug.LogError("Attempting to select " + target + " while already selecting an object.");
                return;
            }
            selecting = true;
            if (target != selected)
            {
                ExecuteEvents.Execute(selected, pointer, ExecuteEvents.deselectHandler);
                selected = target;
                ExecuteEvents.Execute(selected, pointer, ExecuteEvents.selectHandler);
            }
            selecting = false;
        }

        /// <summary>
        /// The raycast-target graphics under the position (screen pixels), topmost first: higher canvas sortingOrder
        /// first, then later in the hierarchy (drawn later) first. A graphic is hit when it is active and enabled, its
        /// rect contains the point, no Mask/RectMask2D above it clips the point away and no Canvas above it is disabled.
        /// </summary>
        public void RaycastAll(PointerEventData eventData, List<RaycastResult> raycastResults)
        {
            raycastResults.Clear();
            int depth = 0;
            foreach (GameObject root in SceneRoots.Snapshot())
            {
                foreach (Graphic graphic in root.GetComponentsInChildren<Graphic>())
                {
                    depth++;
                    if (graphic.raycastTarget && graphic.IsActive() && graphic.IsRaycastHit(eventData.position))
                    {
                        raycastResults.Add(new RaycastResult
                        {
                            gameObject = graphic.gameObject,
                            depth = depth,
                            sortingOrder = graphic.SortingOrder
                        });
                    }
                }
            }
            raycastResults.Sort((a, b) => a.sortingOrder != b.sortingOrder ? b.sortingOrder.CompareTo(a.sortingOrder) : b.depth.CompareTo(a.depth));
        }

        /// <summary>The topmost object hit at a screen position, or null.</summary>
        internal GameObject RaycastTop(Vector2 position)
        {
            var results = new List<RaycastResult>();
            RaycastAll(new PointerEventData(this) { position = position }, results);
            return results.Count > 0 ? results[0].gameObject : null;
        }

        protected virtual void OnEnable() => Systems.Add(this);
        protected virtual void OnDisable() => Systems.Remove(this);

        protected virtual void Update()
        {
            StandaloneInputModule module = GetComponent<StandaloneInputModule>();
            if (current == this && module != null && module.IsActive())
            {
                module.Process();
            }
        }
    }

    public class StandaloneInputModule : UIBehaviour
    {
        private PointerEventData pressed;

        /// <summary>Button 0 down presses the topmost object under the pointer, button 0 up releases it where the pointer is.</summary>
        internal void Process()
        {
            EventSystem eventSystem = GetComponent<EventSystem>();
            Vector2 position = Input.mousePosition;
            if (Input.GetMouseButtonDown(0))
            {
                pressed = PointerInput.Press(eventSystem, eventSystem.RaycastTop(position), position);
            }
            if (Input.GetMouseButtonUp(0) && pressed != null)
            {
                pressed.position = position;
                PointerInput.Release(pressed, eventSystem.RaycastTop(position));
                pressed = null;
            }
        }
    }

    /// <summary>The pointer sequence of one tap, shared by the input module and the player's click command.</summary>
    internal static class PointerInput
    {
        /// <summary>Pointer down on the target (or its handling parent): the selection moves as Unity's input module
        /// moves it, and the object that will take the click is remembered.</summary>
        internal static PointerEventData Press(EventSystem eventSystem, GameObject target, Vector2 position)
        {
            var e = new PointerEventData(eventSystem)
            {
                position = position,
                button = PointerEventData.InputButton.Left,
                eligibleForClick = true
            };
            if (eventSystem != null && ExecuteEvents.GetEventHandler<ISelectHandler>(target) != eventSystem.currentSelectedGameObject)
            {
                eventSystem.SetSelectedGameObject(null, e);
            }
            e.pointerPress = ExecuteEvents.ExecuteHierarchy(target, e, ExecuteEvents.pointerDownHandler)
                ?? ExecuteEvents.GetEventHandler<IPointerClickHandler>(target);
            e.pointerDrag = ExecuteEvents.GetEventHandler<IDragHandler>(target);
            if (e.pointerDrag != null)
            {
                ExecuteEvents.Execute(e.pointerDrag, e, ExecuteEvents.initializePotentialDrag);
            }
            return e;
        }

        /// <summary>Pointer up on the pressed object, then a click if the release is over the same handler; true if
        /// anything took the press.</summary>
        internal static bool Release(PointerEventData e, GameObject target)
        {
            ExecuteEvents.Execute(e.pointerPress, e, ExecuteEvents.pointerUpHandler);
            GameObject clickHandler = ExecuteEvents.GetEventHandler<IPointerClickHandler>(target);
            if (e.pointerPress != null && e.pointerPress == clickHandler && e.eligibleForClick)
            {
                ExecuteEvents.Execute(clickHandler, e, ExecuteEvents.pointerClickHandler);
            }
            return e.pointerPress != null;
        }
    }

    /// <summary>Forwards pointer down to the callbacks of the matching trigger entries (the event system sends no
    /// pointer enter or exit: there is no hovering pointer).</summary>
    public class EventTrigger : MonoBehaviour, IPointerDownHandler
    {
        public class TriggerEvent : UnityEvent<BaseEventData>
        {
        }

        public class Entry
        {
            public EventTriggerType eventID;
            public TriggerEvent callback = new TriggerEvent();
        }

        public List<Entry> triggers { get; } = new List<Entry>();

        private void Raise(EventTriggerType id, BaseEventData eventData)
        {
            foreach (Entry entry in triggers.ToArray())
            {
                if (entry.eventID == id)
                {
                    entry.callback.Invoke(eventData);
                }
            }
        }

        public virtual void OnPointerDown(PointerEventData eventData) => Raise(EventTriggerType.PointerDown, eventData);
    }
}
