// Stand-in for Unity's TextMesh Pro controls: TMP_InputField and TMP_Dropdown. They keep their text, value and
// options and raise their events as TMP does; the input field shows its text (masked for passwords) in its
// textComponent and enables its placeholder while empty; the dropdown shows the chosen option in its captionText.
// The dropdown's list is not built: Show only marks it open (see UiPlayerHooks for choosing an option).
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TMPro
{
    /// <summary>
    /// Only four of TMP's content types exist in this stub; the others TMP defines are absent here.
    /// </summary>
    public class TMP_InputField : Selectable, ISubmitHandler, IDescribable
    {
        public enum ContentType
        {
            Standard = 0,
            IntegerNumber = 2,
            EmailAddress = 6,
            Password = 7
        }

        public enum LineType
        {
            SingleLine = 0
        }

        public class OnChangeEvent : UnityEvent<string>
        {
        }

        public class SubmitEvent : UnityEvent<string>
        {
        }

        public class SelectionEvent : UnityEvent<string>
        {
        }

        private string textValue = "";
        private ContentType contentTypeValue;
        private TMP_Text textComponentValue;
        private Graphic placeholderValue;
        private int activationFrame = -1;

        public OnChangeEvent onValueChanged { get; } = new OnChangeEvent();
        public SubmitEvent onEndEdit { get; } = new SubmitEvent();
        public SubmitEvent onSubmit { get; } = new SubmitEvent();
        public SelectionEvent onSelect { get; } = new SelectionEvent();

        public LineType lineType { get; set; }
        public int characterLimit { get; set; }
        public bool readOnly { get; set; }
        public bool isFocused { get; private set; }

        public string text
        {
            get => textValue;
            set => SetText(value, true);
        }

        public void SetTextWithoutNotify(string input) => SetText(input, false);

        /// <summary>Numbers and e-mail addresses keep only the characters TMP lets through; passwords are masked.</summary>
        public ContentType contentType
        {
            get => contentTypeValue;
            set
            {
                contentTypeValue = value;
                UpdateLabel();
            }
        }

        public TMP_Text textComponent
        {
            get => textComponentValue;
            set
            {
                textComponentValue = value;
                UpdateLabel();
            }
        }

        public Graphic placeholder
        {
            get => placeholderValue;
            set
            {
                placeholderValue = value;
                UpdateLabel();
            }
        }

        private bool IsMasked => contentTypeValue == ContentType.Password;

        /// <summary>Keeps the characters the content type allows, up to the character limit; raises onValueChanged
        /// on a change when asked.</summary>
        private void SetText(string input, bool sendCallback)
        {
            string value = "";
            foreach (char c in input ?? "")
            {
                if (IsValid(value, c))
                {
                    value += c;
                }
            }
            if (characterLimit > 0 && value.Length > characterLimit)
            {
                value = value.Substring(0, characterLimit);
            }
            if (value == textValue)
            {
                return;
            }
            textValue = value;
            UpdateLabel();
            if (sendCallback)
            {
                onValueChanged.Invoke(value);
            }
        }

        private bool IsValid(string before, char c)
        {
            switch (contentTypeValue)
            {
                case ContentType.IntegerNumber:
                    return char.IsDigit(c) || (c == '-' && before.Length == 0);
                case ContentType.EmailAddress:
                    return (char.IsLetterOrDigit(c) || "!#$%&'*+-/=?^_`{|}~".IndexOf(c) >= 0)
                        || (c == '@' && !before.Contains("@"))
                        || (c == '.' && before.Length > 0 && !before.EndsWith("."));
                default:
                    return true;
            }
        }

        public void ForceLabelUpdate() => UpdateLabel();

        private void UpdateLabel()
        {
            if (textComponentValue != null)
            {
                textComponentValue.text = IsMasked ? new string('*', textValue.Length) : textValue;
            }
            if (placeholderValue != null)
            {
                placeholderValue.enabled = textValue.Length == 0;
            }
        }

        /// <summary>Starts editing (and selects the field).</summary>
        public void ActivateInputField()
        {
            if (isFocused || !IsActive() || !IsInteractable())
            {
                return;
            }
            isFocused = true;
            activationFrame = Time.frameCount;
            EventSystem eventSystem = EventSystem.current;
            if (eventSystem != null && eventSystem.currentSelectedGameObject != gameObject && !eventSystem.alreadySelecting)
            {
                eventSystem.SetSelectedGameObject(gameObject);
            }
        }

        /// <summary>Ends editing: onEndEdit. The field stays selected.</summary>
        public void DeactivateInputField()
        {
            if (!isFocused)
            {
                return;
            }
            isFocused = false;
            onEndEdit.Invoke(textValue);
        }

        public override void OnSelect(BaseEventData eventData)
        {
            base.OnSelect(eventData);
            onSelect.Invoke(textValue);
            ActivateInputField();
        }

        public override void OnDeselect(BaseEventData eventData)
        {
            DeactivateInputField();
            base.OnDeselect(eventData);
        }

        public virtual void OnSubmit(BaseEventData eventData)
        {
            if (!isFocused)
            {
                ActivateInputField();
            }
        }

        /// <summary>Enter in a focused field (all are single-line) submits it: onSubmit, then onEndEdit (not on the
        /// frame the field was activated, whose keys TMP does not read).</summary>
        private void LateUpdate()
        {
            if (isFocused && activationFrame != Time.frameCount
                && (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter)))
            {
                onSubmit.Invoke(textValue);
                DeactivateInputField();
            }
        }

        private void OnDisable() => DeactivateInputField();

        /// <summary>What a user does with the player's "type": selects the field, replaces its text (onValueChanged),
        /// then presses Enter (onSubmit, then onEndEdit). False if the field takes no input.</summary>
        internal bool TypeByUser(string typed)
        {
            if (!IsActive() || !IsInteractable() || readOnly)
            {
                return false;
            }
            Select();
            ActivateInputField();
            text = typed;
            onSubmit.Invoke(textValue);
            DeactivateInputField();
            return true;
        }

        public string Describe()
        {
            string shown = IsMasked ? new string('*', textValue.Length) : textValue.Replace("\n", "\\n");
            return "input \"" + shown + "\"" + (isFocused ? " (editing)" : "") + (readOnly ? " (read-only)" : "") + DisabledNote;
        }
    }

    public class TMP_Dropdown : Selectable, IPointerClickHandler, ISubmitHandler, IDescribable
    {
        public class OptionData
        {
            public OptionData(string text) { this.text = text; }

            public string text { get; set; }
        }

        public class DropdownEvent : UnityEvent<int>
        {
        }

        private int valueField;
        private bool expanded;

        public RectTransform template { get; set; }
        public TMP_Text captionText { get; set; }
        public TMP_Text itemText { get; set; }
        public List<OptionData> options { get; } = new List<OptionData>();
        public DropdownEvent onValueChanged { get; } = new DropdownEvent();

        public int value
        {
            get => valueField;
            set => Set(value, true);
        }

        public void SetValueWithoutNotify(int input) => Set(input, false);

        /// <summary>Nothing changes while there are no options; the value is clamped to them.</summary>
        private void Set(int input, bool sendCallback)
        {
            if (input == valueField || options.Count == 0)
            {
                return;
            }
            valueField = Mathf.Clamp(input, 0, options.Count - 1);
            RefreshShownValue();
            if (sendCallback)
            {
                onValueChanged.Invoke(valueField);
            }
        }

        public void RefreshShownValue()
        {
            OptionData data = valueField >= 0 && valueField < options.Count ? options[valueField] : null;
            if (captionText != null)
            {
                captionText.text = data?.text ?? "";
            }
        }

        public void AddOptions(List<string> newOptions)
        {
            options.AddRange(newOptions.ConvertAll(t => new OptionData(t)));
            RefreshShownValue();
        }

        public void ClearOptions()
        {
            options.Clear();
            valueField = 0;
            RefreshShownValue();
        }

        public void Show()
        {
            if (IsActive() && IsInteractable())
            {
                expanded = true;
            }
        }

        /// <summary>
        /// As in TMP, a click or submit only opens the list, but here nothing is built for it. An
        /// option is picked only through Choose.
        /// </summary>
        public virtual void OnPointerClick(PointerEventData eventData) => Show();
        public virtual void OnSubmit(BaseEventData eventData) => Show();

        /// <summary>Picks an option of the open list, by index or by its text, as a tap on its item would: the value
        /// changes (onValueChanged) and the list closes. False if the list is closed or there is no such option.</summary>
        internal bool Choose(string option)
        {
            int index = options.FindIndex(o => o.text == option);
            if (index < 0 && !int.TryParse(option, NumberStyles.Integer, CultureInfo.InvariantCulture, out index))
            {
                return false;
            }
            if (!expanded || index < 0 || index >= options.Count)
            {
                return false;
            }
            value = index;
            expanded = false;
            return true;
        }

        public string Describe() =>
            "dropdown " + valueField + " \"" + (valueField < options.Count ? options[valueField].text : "") + "\" ["
            + string.Join("|", options.ConvertAll(o => o.text)) + "]" + (expanded ? " (open)" : "") + DisabledNote;
    }
}
