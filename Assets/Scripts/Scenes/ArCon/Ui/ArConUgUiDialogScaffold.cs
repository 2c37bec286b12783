/*
 * Builds the game's uGUI dialogs from code: overlay canvases, full-size panels, scroll areas,
 * labels and input controls, each created as a new child with its size held by a LayoutElement set
 * from the metrics. Scroll areas and inset lists share one builder that makes a masked viewport
 * and a top-anchored content list that grows with its rows. Each control is registered with the
 * dialog's input scope when one is given; a null scope just skips registration.
 * ApplyDialogMetrics, ApplyDropdownLayout and ApplyOverlayPanelMetrics let callers re-apply new
 * metrics to controls already built here.
 */
namespace Assets.Scripts.Scenes.ArCon.Ui
{
    using System;
    using TMPro;
    using UnityEngine;
    using UnityEngine.UI;

    /// <summary>
    /// Builds the dialogs and panels of the game in uGUI: overlay canvases, panel roots, scroll areas, labels,
    /// buttons, fields, dropdowns, sliders and radio rows, sized from <see cref="DialogLayoutMetrics"/>, coloured from
    /// <see cref="ArConUiTheme"/>, with their controls registered for keyboard focus in the dialog's input scope.
    /// </summary>
    public static class ArConUgUiDialogScaffold
    {
        /// <summary>
        /// Returned by CreateScrollArea; ScrollRect.content and Content are the same transform.
        /// </summary>
        public sealed class ScrollAreaResult
        {
            /// <summary>The object holding the ScrollRect, stretched over the host.</summary>
            public RectTransform ScrollRoot;
            public ScrollRect ScrollRect;
            /// <summary>The vertical list that the dialog's rows go into.</summary>
            public RectTransform Content;
        }

        /// <summary>
        /// Returned by CreateInsetScrollList; Root carries the framed background and the fixed
        /// height that SetInsetScrollListHeight changes.
        /// </summary>
        public sealed class InsetScrollListResult
        {
            public RectTransform Root;
            public ScrollRect ScrollRect;
            public RectTransform Content;
        }

        /// <summary>
        /// The toggle and label of one cell made by CreateRadioRow.
        /// </summary>
        public sealed class RadioRowResult
        {
            public Toggle Toggle;
            public TextMeshProUGUI Label;
        }

        /// <summary>Makes the owner's object a screen-space canvas (scaled from 1080 x 1920) above lower orders.</summary>
        public static void EnsureOverlayCanvas(MonoBehaviour owner, int sortingOrder)
        {
            // Each component is reused if present and added only if missing, so calling this again
            // on the same object adds no duplicates and just re-applies the settings.
            GameObject go = owner.gameObject;
            RectTransform rt = go.GetComponent<RectTransform>();
            if (rt == null)
                rt = go.AddComponent<RectTransform>();
            Stretch(rt);
            Canvas canvas = go.GetComponent<Canvas>();
            if (canvas == null)
                canvas = go.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // overrideSorting lets this canvas use its own order even when nested under another
            // canvas, so a higher order draws above it.
            canvas.overrideSorting = true;
            canvas.sortingOrder = sortingOrder;
            CanvasScaler scaler = go.GetComponent<CanvasScaler>();
            if (scaler == null)
                scaler = go.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(DialogLayoutMetrics.ReferenceWidth, DialogLayoutMetrics.ReferenceHeight);
            // 0.5 weighs width and height equally when scaling from the reference size.
            scaler.matchWidthOrHeight = 0.5f;
            // Without a raycaster the canvas's graphics would get no pointer events.
            if (go.GetComponent<GraphicRaycaster>() == null)
                go.AddComponent<GraphicRaycaster>();
        }

        /// <summary>A panel stretched over its parent, with the theme's panel background (it takes the taps).</summary>
        public static RectTransform CreatePanelRoot(Transform parent, string name)
        {
            RectTransform rt = NewChild(parent, name);
            Stretch(rt);
            Image background = rt.gameObject.AddComponent<Image>();
            ArConUgUiStyles.ApplyPanelBackground(background);
            // Keeps taps on empty parts of the panel from reaching UI behind it.
            background.raycastTarget = true;
            return rt;
        }

        public static ArConDialogInputScope EnsureInputScope(RectTransform root)
        {
            return ArConDialogInputScope.Attach(root);
        }

        public static void RegisterFocusable(ArConDialogInputScope scope, Selectable selectable)
        {
            // A null scope leaves the control unregistered for keyboard focus.
            scope?.RegisterFocusable(selectable);
        }

        /// <summary>
        /// A vertical scroll area over the host: ScrollRect, masked viewport, and a content list that grows with its
        /// rows. Its ScrollRect is registered with the scope; setupInputModule makes sure an event system with its
        /// input module and the dialog key hub exist (for panels that are the first UI on screen).
        /// </summary>
        public static ScrollAreaResult CreateScrollArea(Transform host, DialogLayoutMetrics metrics, string name,
            bool setupInputModule, ArConDialogInputScope inputScope)
        {
            if (setupInputModule)
                ArConDialogInputHub.EnsureExists();
            RectTransform root = NewChild(host, name);
            Stretch(root);
            // The content list gets the panel padding here, where the inset list below uses none.
            ScrollRect scrollRect = BuildScroll(root, metrics, Padding(metrics));
            inputScope?.RegisterScrollRect(scrollRect);
            return new ScrollAreaResult { ScrollRoot = root, ScrollRect = scrollRect, Content = scrollRect.content };
        }

        /// <summary>A framed list with its own scrolling, as one row of a dialog.</summary>
        public static InsetScrollListResult CreateInsetScrollList(Transform parent, string name, DialogLayoutMetrics metrics,
            ArConDialogInputScope scope)
        {
            RectTransform root = NewChild(parent, name);
            ArConUgUiStyles.ApplySolidFill(root.gameObject.AddComponent<Image>(), ArConUiTheme.FieldBackground);
            // Fixed height from the metrics; flexibleWidth lets the list take the free width of a
            // horizontal parent.
            SetHeight(root, metrics.TreeViewportHeight).flexibleWidth = 1f;
            ScrollRect scrollRect = BuildScroll(root, metrics, new RectOffset());
            scope?.RegisterScrollRect(scrollRect);
            return new InsetScrollListResult { Root = root, ScrollRect = scrollRect, Content = scrollRect.content };
        }

        public static void SetInsetScrollListHeight(InsetScrollListResult list, float height)
        {
            // Does nothing if the list or its root is null.
            if (list?.Root != null)
                SetHeight(list.Root, height);
        }

        public static TextMeshProUGUI CreateTitle(Transform parent, string name, string text, DialogLayoutMetrics metrics)
        {
            TextMeshProUGUI label = NewLabel(parent, name, metrics.TitleFontSize, TextAlignmentOptions.Center);
            label.text = text ?? "";
            label.fontStyle = FontStyles.Bold;
            // Titles stay on one line; TitleRowHeight fixes the row height.
            ArConUgUiStyles.SetWordWrapping(label, false);
            ArConUgUiStyles.ApplyTitleLabel(label);
            SetHeight(label.rectTransform, metrics.TitleRowHeight);
            return label;
        }

        public static TextMeshProUGUI CreateLabel(Transform parent, string name, DialogLayoutMetrics metrics,
            FontStyles fontStyle = FontStyles.Normal, TextAlignmentOptions alignment = TextAlignmentOptions.MidlineLeft)
        {
            TextMeshProUGUI label = NewLabel(parent, name, metrics.BodyFontSize, alignment);
            label.fontStyle = fontStyle;
            ArConUgUiStyles.ApplyBodyLabel(label);
            // Only a minimum height is set, so a wrapped label can grow taller from its own
            // preferred text height.
            label.gameObject.AddComponent<LayoutElement>().minHeight = metrics.LabelRowHeight;
            return label;
        }

        /// <summary>A caption in the dimmed text colour (the name of the control below it).</summary>
        public static TextMeshProUGUI CreateDimLabel(Transform parent, string name, string text, DialogLayoutMetrics metrics)
        {
            TextMeshProUGUI label = CreateLabel(parent, name, metrics);
            label.text = text ?? "";
            // Set after CreateLabel has applied the body styling, so this colour is the last one
            // assigned.
            label.color = ArConUiTheme.BodyTextDim;
            return label;
        }

        public static GameObject CreateVerticalSection(Transform parent, string name, DialogLayoutMetrics metrics, TextAnchor alignment)
        {
            RectTransform rt = NewChild(parent, name);
            VerticalLayoutGroup group = rt.gameObject.AddComponent<VerticalLayoutGroup>();
            group.spacing = metrics.Spacing;
            group.childAlignment = alignment;
            group.childControlWidth = true;
            group.childControlHeight = true;
            group.childForceExpandWidth = true;
            // Children keep their own heights instead of sharing the section's free height; widths
            // are stretched to the section.
            group.childForceExpandHeight = false;
            return rt.gameObject;
        }

        public static RectTransform CreateHorizontalRow(Transform parent, string name, DialogLayoutMetrics metrics)
        {
            RectTransform rt = NewChild(parent, name);
            HorizontalLayoutGroup group = rt.gameObject.AddComponent<HorizontalLayoutGroup>();
            group.spacing = metrics.Spacing;
            group.childAlignment = TextAnchor.MiddleLeft;
            group.childControlWidth = true;
            group.childControlHeight = true;
            // Rows default to button height; CreatePercentSlider raises its row afterwards through
            // the same LayoutElement.
            SetHeight(rt, metrics.ButtonHeight);
            return rt;
        }

        /// <summary>A button whose label the caller sets later (<see cref="SetButtonLabel"/>).</summary>
        public static Button CreateActionButton(Transform parent, string name, Action onClick, DialogLayoutMetrics metrics,
            ArConDialogInputScope scope)
        {
            return CreateActionButton(parent, name, "", onClick, metrics, scope);
        }

        public static Button CreateActionButton(Transform parent, string name, string label, Action onClick,
            DialogLayoutMetrics metrics, ArConDialogInputScope scope)
        {
            RectTransform rt = NewChild(parent, name);
            SetHeight(rt, metrics.ButtonHeight);
            Button button = rt.gameObject.AddComponent<Button>();
            // The button's own Image is its target graphic, so it is what the button tints and
            // what receives taps.
            button.targetGraphic = rt.gameObject.AddComponent<Image>();
            TextMeshProUGUI text = NewLabel(rt, "Label", metrics.ButtonFontSize, TextAlignmentOptions.Center);
            Stretch(text.rectTransform);
            text.text = label ?? "";
            // The stretched label covers the whole button; without this it would take the taps
            // meant for the Image below.
            text.raycastTarget = false;
            ArConUgUiStyles.SetWordWrapping(text, false);
            MobileUiFontScale.ApplyMenuActionButton(button, metrics);
            if (onClick != null)
                button.onClick.AddListener(() => onClick());
            RegisterFocusable(scope, button);
            return button;
        }

        public static void SetButtonLabel(Button button, string label)
        {
            // The search includes inactive children and takes the first text found, which for a
            // button built here is its "Label"; with a null button or no text nothing changes.
            TMP_Text text = button != null ? button.GetComponentInChildren<TMP_Text>(true) : null;
            if (text != null)
                text.text = label ?? "";
        }

        /// <summary>A single-line text field with its text and placeholder labels.</summary>
        public static TMP_InputField CreateTextFieldRow(Transform parent, string name, DialogLayoutMetrics metrics,
            ArConDialogInputScope scope)
        {
            RectTransform rt = NewChild(parent, name);
            SetHeight(rt, metrics.InputFieldHeight);
            Image background = rt.gameObject.AddComponent<Image>();
            TMP_InputField input = rt.gameObject.AddComponent<TMP_InputField>();
            input.targetGraphic = background;
            input.lineType = TMP_InputField.LineType.SingleLine;
            TextMeshProUGUI text = NewLabel(rt, "Text", metrics.BodyFontSize, TextAlignmentOptions.MidlineLeft);
            // Both text and placeholder sit inset by the layout spacing on every side, so typed
            // text does not touch the field's edges.
            Inset(text.rectTransform, metrics.Spacing);
            TextMeshProUGUI placeholder = NewLabel(rt, "Placeholder", metrics.BodyFontSize, TextAlignmentOptions.MidlineLeft);
            placeholder.fontStyle = FontStyles.Italic;
            Inset(placeholder.rectTransform, metrics.Spacing);
            input.textComponent = text;
            // TMP_InputField shows the placeholder while the text is empty.
            input.placeholder = placeholder;
            ArConUgUiStyles.ApplyInputField(input);
            RegisterFocusable(scope, input);
            return input;
        }

        /// <summary>A caption and an integer field below it; onEndEdit gets the text when editing ends.</summary>
        public static (TextMeshProUGUI, TMP_InputField) CreateIntegerField(Transform parent, string name,
            DialogLayoutMetrics metrics, Action<string> onEndEdit, ArConDialogInputScope scope)
        {
            // Caption and field are separate siblings of parent (name + "Label" and name); the
            // caption text is left for the caller to set.
            TextMeshProUGUI label = CreateLabel(parent, name + "Label", metrics);
            TMP_InputField input = CreateTextFieldRow(parent, name, metrics, scope);
            // Restricts typing to integer characters; onEndEdit still receives a string, so
            // parsing is the caller's job.
            input.contentType = TMP_InputField.ContentType.IntegerNumber;
            if (onEndEdit != null)
                input.onEndEdit.AddListener(text => onEndEdit(text));
            return (label, input);
        }

        /// <summary>A caption, then a 0..100 slider in whole steps with a value label beside it (set by the caller).</summary>
        public static (TextMeshProUGUI, Slider, TextMeshProUGUI) CreatePercentSlider(Transform parent, string name,
            DialogLayoutMetrics metrics, Action<float> onChanged, ArConDialogInputScope scope)
        {
            TextMeshProUGUI label = CreateLabel(parent, name + "Label", metrics);
            RectTransform row = CreateHorizontalRow(parent, name + "Row", metrics);
            // The slider row is made input-field height instead of the button height
            // CreateHorizontalRow gave it.
            SetHeight(row, metrics.InputFieldHeight);
            RectTransform sliderRt = NewChild(row, name);
            // The slider takes all row width not claimed by the value label.
            sliderRt.gameObject.AddComponent<LayoutElement>().flexibleWidth = 1f;
            Image track = sliderRt.gameObject.AddComponent<Image>();
            ArConUgUiStyles.ApplySolidFill(track, ArConUiTheme.FieldBorder);
            Slider slider = sliderRt.gameObject.AddComponent<Slider>();
            slider.targetGraphic = track;
            // The filled part of the track: the slider sizes it to the value and measures pointer drags on its parent.
            RectTransform fill = NewChild(sliderRt, "Fill");
            Stretch(fill);
            ArConUgUiStyles.ApplySolidFill(fill.gameObject.AddComponent<Image>(), ArConUiTheme.ButtonBackground);
            slider.fillRect = fill;
            // With whole numbers the value snaps to integers in 0..100, though onChanged still
            // receives them as floats.
            slider.wholeNumbers = true;
            slider.minValue = 0f;
            slider.maxValue = 100f;
            if (onChanged != null)
                slider.onValueChanged.AddListener(value => onChanged(value));
            TextMeshProUGUI valueLabel = NewLabel(row, name + "Value", metrics.BodyFontSize, TextAlignmentOptions.MidlineRight);
            // Reserves room for the value text; with ButtonHeight 80 the label is at least 120
            // wide.
            valueLabel.gameObject.AddComponent<LayoutElement>().minWidth = metrics.ButtonHeight * 1.5f;
            ArConUgUiStyles.ApplyBodyLabel(valueLabel);
            RegisterFocusable(scope, slider);
            return (label, slider, valueLabel);
        }

        /// <summary>A dropdown with its caption label; template is its (closed) option list's rect.</summary>
        public static TMP_Dropdown CreateDropdown(Transform parent, string name, DialogLayoutMetrics metrics,
            Action<int> onChanged, out RectTransform template, ArConDialogInputScope scope)
        {
            RectTransform rt = NewChild(parent, name);
            SetHeight(rt, metrics.InputFieldHeight);
            Image background = rt.gameObject.AddComponent<Image>();
            TMP_Dropdown dropdown = rt.gameObject.AddComponent<TMP_Dropdown>();
            dropdown.targetGraphic = background;
            TextMeshProUGUI caption = NewLabel(rt, "Label", metrics.BodyFontSize, TextAlignmentOptions.MidlineLeft);
            Inset(caption.rectTransform, metrics.Spacing);
            dropdown.captionText = caption;
            // Anchored to the dropdown's bottom edge with its pivot on top, the option list hangs
            // below the control; it starts one row tall until ApplyDropdownLayout resizes it.
            template = NewChild(rt, "Template");
            template.anchorMin = Vector2.zero;
            template.anchorMax = new Vector2(1f, 0f);
            template.pivot = new Vector2(0.5f, 1f);
            template.sizeDelta = new Vector2(0f, metrics.InputFieldHeight);
            ArConUgUiStyles.ApplySolidFill(template.gameObject.AddComponent<Image>(), ArConUiTheme.FieldBackground);
            // The option item (a toggle with its label) that the dropdown copies for each option.
            RectTransform item = NewChild(template, "Item");
            // Each option row is full width, centred vertically on its anchor, and one input row
            // tall.
            item.anchorMin = new Vector2(0f, 0.5f);
            item.anchorMax = new Vector2(1f, 0.5f);
            item.sizeDelta = new Vector2(0f, metrics.InputFieldHeight);
            Image itemBackground = item.gameObject.AddComponent<Image>();
            ArConUgUiStyles.ApplySolidFill(itemBackground, ArConUiTheme.FieldBackground);
            // TMP_Dropdown builds its options from an item that carries a Toggle; the item's
            // background is what the toggle tints.
            item.gameObject.AddComponent<Toggle>().targetGraphic = itemBackground;
            TextMeshProUGUI itemLabel = NewLabel(item, "ItemLabel", metrics.BodyFontSize, TextAlignmentOptions.MidlineLeft);
            Inset(itemLabel.rectTransform, metrics.Spacing);
            itemLabel.color = ArConUiTheme.FieldText;
            dropdown.itemText = itemLabel;
            // The template stays inactive; the dropdown builds its open list from it when opened.
            template.gameObject.SetActive(false);
            dropdown.template = template;
            // Styling runs only after every part of the dropdown has been assigned.
            ArConUgUiStyles.ApplyDropdown(dropdown);
            if (onChanged != null)
                dropdown.onValueChanged.AddListener(index => onChanged(index));
            RegisterFocusable(scope, dropdown);
            return dropdown;
        }

        /// <summary>Sizes the dropdown and its option list (visibleRows rows tall) to the metrics.</summary>
        public static void ApplyDropdownLayout(TMP_Dropdown dropdown, RectTransform template, int visibleRows,
            DialogLayoutMetrics metrics)
        {
            // A null dropdown is ignored; a null template or caption just skips that part.
            if (dropdown == null)
                return;
            SetHeight((RectTransform)dropdown.transform, metrics.InputFieldHeight);
            if (dropdown.captionText != null)
                dropdown.captionText.fontSize = metrics.BodyFontSize;
            if (template != null)
                template.sizeDelta = new Vector2(template.sizeDelta.x, Mathf.Max(1, visibleRows) * metrics.InputFieldHeight);
        }

        /// <summary>A radio button (a toggle of the group) with its label, as one cell of a row.</summary>
        public static RadioRowResult CreateRadioRow(Transform row, string name, string label, ToggleGroup group,
            DialogLayoutMetrics metrics, ArConDialogInputScope scope)
        {
            RectTransform rt = NewChild(row, name);
            HorizontalLayoutGroup layout = rt.gameObject.AddComponent<HorizontalLayoutGroup>();
            // Box and label sit half the usual spacing apart, and neither is stretched.
            layout.spacing = metrics.Spacing * 0.5f;
            layout.childAlignment = TextAnchor.MiddleLeft;
            layout.childControlWidth = true;
            layout.childControlHeight = true;
            layout.childForceExpandWidth = false;
            layout.childForceExpandHeight = false;

            RectTransform box = NewChild(rt, "Box");
            LayoutElement boxSize = box.gameObject.AddComponent<LayoutElement>();
            // Equal min and preferred sizes keep the box square at RadioButtonSize.
            boxSize.minWidth = boxSize.preferredWidth = metrics.RadioButtonSize;
            boxSize.minHeight = boxSize.preferredHeight = metrics.RadioButtonSize;
            Image frame = box.gameObject.AddComponent<Image>();
            ArConUgUiStyles.ApplySolidFill(frame, ArConUiTheme.FieldBorder);
            RectTransform check = NewChild(box, "Check");
            // A quarter inset on each side leaves a mark half the box's size: a 40 box gets a 20 x
            // 20 mark.
            Inset(check, metrics.RadioButtonSize * 0.25f);
            Image mark = check.gameObject.AddComponent<Image>();
            ArConUgUiStyles.ApplySolidFill(mark, ArConUiTheme.ButtonBackground);
            // The mark lets taps through to the frame, which is the toggle's target graphic.
            mark.raycastTarget = false;
            Toggle toggle = box.gameObject.AddComponent<Toggle>();
            toggle.targetGraphic = frame;
            toggle.graphic = mark;
            // The toggle shows the mark while on, and the group ties it to the other radio toggles
            // in that group.
            toggle.group = group;

            TextMeshProUGUI text = NewLabel(rt, "Label", metrics.BodyFontSize, TextAlignmentOptions.MidlineLeft);
            text.text = label ?? "";
            // The label takes the rest of the cell's width.
            text.gameObject.AddComponent<LayoutElement>().flexibleWidth = 1f;
            ArConUgUiStyles.ApplyBodyLabel(text);
            RegisterFocusable(scope, toggle);
            return new RadioRowResult { Toggle = toggle, Label = text };
        }

        /// <summary>Re-applies the metrics to a list built here: its spacing (and padding for a vertical list), and
        /// the heights and fonts of its buttons, fields and dropdowns.</summary>
        public static void ApplyDialogMetrics(RectTransform list, DialogLayoutMetrics metrics)
        {
            if (list == null || metrics == null)
                return;
            // Matches both vertical and horizontal groups; only vertical ones receive the panel
            // padding below.
            HorizontalOrVerticalLayoutGroup group = list.GetComponent<HorizontalOrVerticalLayoutGroup>();
            if (group != null)
            {
                group.spacing = metrics.Spacing;
                if (group is VerticalLayoutGroup)
                    group.padding = Padding(metrics);
            }
            // Only direct children are visited, so controls nested inside a row are not resized
            // unless that row itself is passed in.
            foreach (Transform child in list)
            {
                RectTransform rt = child as RectTransform;
                Button button = child.GetComponent<Button>();
                // Children without a RectTransform are skipped.
                if (rt == null)
                    continue;
                if (button != null)
                {
                    SetHeight(rt, metrics.ButtonHeight);
                    MobileUiFontScale.ApplyMenuActionButton(button, metrics);
                }
                else if (child.GetComponent<TMP_InputField>() != null || child.GetComponent<TMP_Dropdown>() != null)
                {
                    // Text fields and dropdowns are reset to the input field height; other
                    // children such as labels are left as they are.
                    SetHeight(rt, metrics.InputFieldHeight);
                }
            }
        }

        /// <summary>Padding and spacing of an overlay panel's vertical layout.</summary>
        public static void ApplyOverlayPanelMetrics(RectTransform panel, DialogLayoutMetrics metrics)
        {
            // A null panel or one without a vertical layout is left unchanged.
            VerticalLayoutGroup group = panel != null ? panel.GetComponent<VerticalLayoutGroup>() : null;
            if (group == null)
                return;
            group.padding = Padding(metrics);
            group.spacing = metrics.Spacing;
        }

        private static ScrollRect BuildScroll(RectTransform root, DialogLayoutMetrics metrics, RectOffset padding)
        {
            ScrollRect scrollRect = root.gameObject.AddComponent<ScrollRect>();
            scrollRect.horizontal = false;
            // Clamped stops the content at its ends with no elastic overshoot; sensitivity scales
            // each wheel step to about one button height.
            scrollRect.movementType = ScrollRect.MovementType.Clamped;
            scrollRect.scrollSensitivity = metrics.ButtonHeight;

            RectTransform viewport = NewChild(root, "Viewport");
            Stretch(viewport);
            // The fully transparent Image gives the viewport a raycast target, so drags on empty
            // space still reach the ScrollRect; RectMask2D clips rows to the viewport.
            viewport.gameObject.AddComponent<Image>().color = new Color(1f, 1f, 1f, 0f);
            viewport.gameObject.AddComponent<RectMask2D>();

            RectTransform content = NewChild(viewport, "Content");
            // Anchored across the top with a top pivot, the content keeps the viewport's width and
            // grows downward as rows are added.
            content.anchorMin = new Vector2(0f, 1f);
            content.anchorMax = Vector2.one;
            content.pivot = new Vector2(0.5f, 1f);
            content.sizeDelta = Vector2.zero;
            VerticalLayoutGroup list = content.gameObject.AddComponent<VerticalLayoutGroup>();
            list.padding = padding;
            list.spacing = metrics.Spacing;
            list.childAlignment = TextAnchor.UpperCenter;
            list.childControlWidth = true;
            list.childControlHeight = true;
            list.childForceExpandWidth = true;
            list.childForceExpandHeight = false;
            // The fitter sets the content height to the list's preferred height, which is what
            // gives the ScrollRect something to scroll.
            content.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            scrollRect.viewport = viewport;
            scrollRect.content = content;
            return scrollRect;
        }

        private static RectOffset Padding(DialogLayoutMetrics metrics)
        {
            // Metrics are floats and RectOffset takes ints, so each side is rounded: 24.6 becomes
            // 25; left and right share the horizontal value.
            return new RectOffset(
                Mathf.RoundToInt(metrics.PanelPaddingHorizontal),
                Mathf.RoundToInt(metrics.PanelPaddingHorizontal),
                Mathf.RoundToInt(metrics.PanelPaddingTop),
                Mathf.RoundToInt(metrics.PanelPaddingBottom));
        }

        private static RectTransform NewChild(Transform parent, string name)
        {
            GameObject go = new GameObject(name, typeof(RectTransform));
            // Passing false keeps the new child's local position, rotation and scale rather than
            // preserving its world placement under the new parent.
            go.transform.SetParent(parent, false);
            return (RectTransform)go.transform;
        }

        private static TextMeshProUGUI NewLabel(Transform parent, string name, float fontSize, TextAlignmentOptions alignment)
        {
            TextMeshProUGUI label = NewChild(parent, name).gameObject.AddComponent<TextMeshProUGUI>();
            label.fontSize = fontSize;
            label.alignment = alignment;
            return label;
        }

        private static LayoutElement SetHeight(RectTransform rt, float height)
        {
            // An existing LayoutElement is reused, so repeated calls change one element instead of
            // adding more.
            LayoutElement element = rt.GetComponent<LayoutElement>();
            if (element == null)
                element = rt.gameObject.AddComponent<LayoutElement>();
            element.minHeight = height;
            // Equal min and preferred heights fix the height under a layout group, unless a
            // flexibleHeight is also set.
            element.preferredHeight = height;
            return element;
        }

        private static void Stretch(RectTransform rt)
        {
            Inset(rt, 0f);
        }

        /// <summary>
        /// Anchors stretch to the parent's corners and the offsets pull every edge in by inset:
        /// inset 8 on a 200 x 60 parent gives 184 x 44; inset 0 fills the parent.
        /// </summary>
        private static void Inset(RectTransform rt, float inset)
        {
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = new Vector2(inset, inset);
            rt.offsetMax = new Vector2(-inset, -inset);
        }
    }
}
