// Stand-in for Unity: the UI controls (Selectable, Button, Toggle, ToggleGroup, Slider, ScrollRect). They keep their
// state and raise their events as Unity's do: a control that is not interactable or not active takes no click, and
// the *WithoutNotify setters raise nothing. Transitions are not shown.
using System.Collections.Generic;
using System.Globalization;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    /// <summary>
    /// Mirrors Unity's UI controls in state and events only: nothing is drawn, so colors,
    /// transitions and target graphics are stored here but never applied, and no toggle graphic
    /// fades on a change.
    /// </summary>
    public struct ColorBlock
    {
        public Color normalColor;
        public Color highlightedColor;
        public Color pressedColor;
        public Color selectedColor;
        public Color disabledColor;
        public float colorMultiplier;
    }

    [RequireComponent(typeof(RectTransform))]
    public class Selectable : UIBehaviour, IPointerDownHandler, ISelectHandler, IDeselectHandler
    {
        public enum Transition
        {
            None = 0
        }

        private bool interactableValue = true;

        /// <summary>Turning it off while selected clears the selection, as in Unity.</summary>
        public bool interactable
        {
            get => interactableValue;
            set
            {
                interactableValue = value;
                EventSystem eventSystem = EventSystem.current;
                if (!value && eventSystem != null && eventSystem.currentSelectedGameObject == gameObject)
                {
                    eventSystem.SetSelectedGameObject(null);
                }
            }
        }

        public Graphic targetGraphic { get; set; }
        public Transition transition { get; set; }
        public ColorBlock colors { get; set; }

        /// <summary>
        /// Only the control's own flag counts in this stub, while Unity also blocks interaction
        /// when a parent CanvasGroup disallows it.
        /// </summary>
        public virtual bool IsInteractable() => interactableValue;

        public virtual void Select()
        {
            EventSystem eventSystem = EventSystem.current;
            if (eventSystem != null && !eventSystem.alreadySelecting)
            {
                eventSystem.SetSelectedGameObject(gameObject);
            }
        }

        /// <summary>A press selects the control.</summary>
        public virtual void OnPointerDown(PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Left && IsInteractable() && EventSystem.current != null)
            {
                EventSystem.current.SetSelectedGameObject(gameObject, eventData);
            }
        }

        public virtual void OnSelect(BaseEventData eventData)
        {
        }

        public virtual void OnDeselect(BaseEventData eventData)
        {
        }

        /// <summary>" (disabled)" when the control takes no input, for the dump.</summary>
        internal string DisabledNote => IsInteractable() ? "" : " (disabled)";
    }

    public class Button : Selectable, IPointerClickHandler, ISubmitHandler, IDescribable
    {
        public class ButtonClickedEvent : UnityEvent
        {
        }

        public ButtonClickedEvent onClick { get; } = new ButtonClickedEvent();

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Left)
            {
                Press();
            }
        }

        public virtual void OnSubmit(BaseEventData eventData) => Press();

        private void Press()
        {
            if (IsActive() && IsInteractable())
            {
                onClick.Invoke();
            }
        }

        public string Describe() => "button" + DisabledNote;
    }

    public class Toggle : Selectable, IPointerClickHandler, ISubmitHandler, IDescribable
    {
        public class ToggleEvent : UnityEvent<bool>
        {
        }

        private bool isOnValue;
        private ToggleGroup groupValue;

        public Graphic graphic { get; set; }
        public ToggleEvent onValueChanged { get; } = new ToggleEvent();

        public ToggleGroup group
        {
            get => groupValue;
            set
            {
                groupValue?.Toggles.Remove(this);
                groupValue = value;
                if (value != null)
                {
                    value.Toggles.Add(this);
                    if (isOnValue && IsActive())
                    {
                        value.NotifyToggleOn(this);
                    }
                }
            }
        }

        public bool isOn
        {
            get => isOnValue;
            set => Set(value, true);
        }

        public void SetIsOnWithoutNotify(bool value) => Set(value, false);

        /// <summary>In a group that allows no switch-off, the last toggle on stays on; turning one on turns the
        /// others off (with or without their events, as this call).</summary>
        private void Set(bool value, bool sendCallback)
        {
            if (isOnValue == value)
            {
                return;
            }
            isOnValue = value;
            if (groupValue != null && groupValue.isActiveAndEnabled && IsActive()
                && (isOnValue || (!groupValue.AnyTogglesOn() && !groupValue.allowSwitchOff)))
            {
                isOnValue = true;
                groupValue.NotifyToggleOn(this, sendCallback);
            }
            if (sendCallback)
            {
                onValueChanged.Invoke(isOnValue);
            }
        }

        private void InternalToggle()
        {
            if (IsActive() && IsInteractable())
            {
                isOn = !isOn;
            }
        }

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Left)
            {
                InternalToggle();
            }
        }

        public virtual void OnSubmit(BaseEventData eventData) => InternalToggle();

        public string Describe() => "toggle " + (isOnValue ? "on" : "off") + DisabledNote;
    }

    public class ToggleGroup : UIBehaviour
    {
        internal readonly List<Toggle> Toggles = new List<Toggle>();

        public bool allowSwitchOff { get; set; }

        /// <summary>
        /// No check that the toggle belongs to this group, unlike Unity, which throws an
        /// ArgumentException for a toggle outside it.
        /// </summary>
        internal void NotifyToggleOn(Toggle toggle, bool sendCallback = true)
        {
            foreach (Toggle other in Toggles.ToArray())
            {
                if (other == toggle || !other.IsActive())
                {
                    continue;
                }
                if (sendCallback)
                {
                    other.isOn = false;
                }
                else
                {
                    other.SetIsOnWithoutNotify(false);
                }
            }
        }

        internal bool AnyTogglesOn() => Toggles.Exists(t => t.isOn && t.IsActive());
    }

    /// <summary>
    /// Unlike Unity's slider, this one takes no pointer press or drag to change its value: a press
    /// only selects it, so only code sets the value.
    /// </summary>
    public class Slider : Selectable, IDescribable
    {
        public class SliderEvent : UnityEvent<float>
        {
        }

        private float minValueField;
        private float maxValueField = 1f;
        private float valueField;

        public SliderEvent onValueChanged { get; } = new SliderEvent();
        public RectTransform fillRect { get; set; }
        public bool wholeNumbers { get; set; }

        public float minValue
        {
            get => minValueField;
            set { minValueField = value; Set(valueField, true); }
        }

        public float maxValue
        {
            get => maxValueField;
            set { maxValueField = value; Set(valueField, true); }
        }

        public float value
        {
            get => valueField;
            set => Set(value, true);
        }

        public void SetValueWithoutNotify(float input) => Set(input, false);

        /// <summary>Clamps to [minValue, maxValue], rounds for whole numbers; raises onValueChanged on a change.</summary>
        private void Set(float input, bool sendCallback)
        {
            float v = Mathf.Clamp(input, minValueField, maxValueField);
            if (wholeNumbers)
            {
                v = Mathf.Round(v);
            }
            if (v == valueField)
            {
                return;
            }
            // Unity would also move fillRect to the new value here; this stub only stores it.
            valueField = v;
            if (sendCallback)
            {
                onValueChanged.Invoke(v);
            }
        }

        public string Describe() =>
            string.Format(CultureInfo.InvariantCulture, "slider {0:0.##} ({1:0.##}..{2:0.##})", valueField, minValueField, maxValueField)
            + DisabledNote;
    }

    /// <summary>
    /// Scrolls its content inside its viewport (or its own rect): a normalized position of 0 shows the content's
    /// bottom (left) edge and 1 its top (right) edge.
    /// </summary>
    [RequireComponent(typeof(RectTransform))]
    public class ScrollRect : UIBehaviour, IDescribable
    {
        public enum MovementType
        {
            Clamped = 2
        }

        public RectTransform content { get; set; }
        public RectTransform viewport { get; set; }
        public bool horizontal { get; set; }
        public bool vertical { get; set; } = true;
        /// <summary>
        /// movementType and scrollSensitivity are kept but never used: no scroll-wheel event moves
        /// the content, and the content is not clamped or sprung back as Unity's movement types do.
        /// </summary>
        public MovementType movementType { get; set; }
        public float scrollSensitivity { get; set; } = 1f;
        public float verticalNormalizedPosition
        {
            get => GetNormalized(1);
            set => SetNormalized(1, value);
        }

        private RectTransform ViewRect => viewport != null ? viewport : (RectTransform)transform;

        private float GetNormalized(int axis)
        {
            if (content == null)
            {
                return 0f;
            }
            Rect c = content.worldRect, v = ViewRect.worldRect;
            float hidden = c.size[axis] - v.size[axis];
            if (hidden <= 0f || Mathf.Approximately(hidden, 0f))
            {
                return v.min[axis] > c.min[axis] ? 1f : 0f;
            }
            return (v.min[axis] - c.min[axis]) / hidden;
        }

        private void SetNormalized(int axis, float value)
        {
            if (content == null)
            {
                return;
            }
            Rect c = content.worldRect, v = ViewRect.worldRect;
            float offset = v.min[axis] - value * (c.size[axis] - v.size[axis]) - c.min[axis];
            if (Mathf.Abs(offset) > 0.01f)
            {
                Vector2 anchored = content.anchoredPosition;
                anchored[axis] += offset;
                content.anchoredPosition = anchored;
            }
        }

        // Nothing moves by itself (no inertia), and the event system sends no drag events: what the game hands over
        // to these changes nothing.
        public void StopMovement() { }
        public void OnInitializePotentialDrag(PointerEventData eventData) { }
        public void OnBeginDrag(PointerEventData eventData) { }
        public void OnDrag(PointerEventData eventData) { }
        public void OnEndDrag(PointerEventData eventData) { }

        public string Describe() =>
            content == null ? null : string.Format(CultureInfo.InvariantCulture, "scroll {0:0.00}", GetNormalized(vertical ? 1 : 0));
    }
}
