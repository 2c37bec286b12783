/*
 * Builds and runs a runtime-created overlay dialog card for tournament screens. The card is a
 * canvas root under the dispatcher's transform, holding a panel with a title, a scrollable body, a
 * status line and a footer. Subclasses call OpenDialog, which builds the chrome once (including
 * the footer through BuildFooter), positions it from DialogLayoutMetrics and fills the body
 * through BuildBody. Body content comes from the protected Add* helpers, which fix sizes through
 * LayoutElement and register focusable widgets with the shared input scope. RebuildBody empties
 * the body and every scope registration, then re-registers the surviving scroll rect and footer
 * buttons before calling BuildBody again. TickLayout and RefreshLocalizedLabels act only while the
 * dialog is shown, and Close deactivates the scope and notifies the owner.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Assets.Scripts.Conf;
using Assets.Scripts.Scenes.ArCon.Ui;
using Assets.Scripts.Util;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Assets.Scripts.Scenes.ArCon
{
    /// <summary>
    /// Gemeinsames Runtime-Geruest fuer die Turnierdialoge: Dialogkarte mit
    /// Titel, scrollbarem Koerper, Statuszeile und Fusszeile.
    /// Die Ableitenden bauen ihren Inhalt im <see cref="BuildBody"/>-Hook und
    /// koennen ihn jederzeit neu aufbauen, etwa nach dem Nachladen von Daten.
    /// </summary>
    public abstract class TournamentDialogBase
    {
        /// <summary>
        /// Parent of the dialog root, host of every coroutine started through Run, and source of
        /// the user settings that ComputeMetrics and ApplyChrome read.
        /// </summary>
        protected readonly DispatcherScript disp;
        /// <summary>
        /// Owner that is told about each open and each close, in OpenDialog and Close.
        /// </summary>
        protected readonly TournamentUi ui;

        /// <summary>
        /// Name of the root GameObject, also used as the prefix for the panel and scroll area
        /// names.
        /// </summary>
        private readonly string rootName;
        /// <summary>
        /// Sorting order of the overriding overlay canvas; a higher value draws above canvases with
        /// a lower order.
        /// </summary>
        private readonly int sortingOrder;

        /// <summary>
        /// Stays null until the first OpenDialog; IsOpen and EnsureBuilt test it to tell whether
        /// the card exists yet.
        /// </summary>
        protected GameObject root;
        protected RectTransform rootRt;
        protected RectTransform panelRt;
        /// <summary>
        /// Recomputed on every ApplyChrome; the Add* helpers read it, so they work only after
        /// EnsureBuilt has run.
        /// </summary>
        protected DialogLayoutMetrics metrics;
        /// <summary>
        /// Input scope on the panel; its cancel action closes the dialog, and RebuildBody clears
        /// its registrations on each rebuild.
        /// </summary>
        protected ArConDialogInputScope scope;

        protected TextMeshProUGUI titleLabel;
        protected RectTransform body;
        protected ScrollRect bodyScroll;
        protected RectTransform footer;
        protected TextMeshProUGUI statusLabel;

        private RectTransform titleRt;
        private RectTransform scrollHostRt;
        private RectTransform statusRt;
        /// <summary>
        /// Footer buttons are created once in EnsureBuilt, but ClearRegistrations drops them as
        /// well, so RebuildBody re-registers every button kept here.
        /// </summary>
        private readonly List<Selectable> footerSelectables = new List<Selectable>();
        /// <summary>
        /// Labels created by AddWrappedText for the current body; the list is emptied before each
        /// BuildBody and resized by FitWrappedTexts.
        /// </summary>
        private readonly List<TextMeshProUGUI> wrappedTexts = new List<TextMeshProUGUI>();
        /// <summary>
        /// Screen size at the last ApplyChrome; TickLayout compares against it to detect a change
        /// in resolution.
        /// </summary>
        private int lastScreenWidth;
        private int lastScreenHeight;

        /// <summary>
        /// Only stores its arguments; no Unity object is created until the first OpenDialog.
        /// </summary>
        protected TournamentDialogBase(DispatcherScript dispatcher, TournamentUi owner, string rootName, int sortingOrder)
        {
            disp = dispatcher;
            ui = owner;
            this.rootName = rootName;
            this.sortingOrder = sortingOrder;
        }

        /// <summary>
        /// False before the first build and after Close, because the root then either does not
        /// exist or is inactive.
        /// </summary>
        public bool IsOpen => root != null && root.activeSelf;

        protected abstract string Title { get; }

        /// <summary>Befuellt <see cref="body"/>; wird bei jedem Aufbau gerufen.</summary>
        protected abstract void BuildBody();

        /// <summary>Befuellt <see cref="footer"/> ueber <see cref="AddFooterButton"/>.</summary>
        protected abstract void BuildFooter();

        /// <summary>
        /// The order matters. EnsureBuilt creates the RectTransforms that ApplyChrome positions,
        /// and the body is rebuilt while the root is still inactive. ForceUpdateCanvases then gives
        /// the now-active rects real sizes before FitWrappedTexts measures them. Opening a dialog
        /// that is already open runs the whole sequence again and rebuilds its body.
        /// </summary>
        protected void OpenDialog()
        {
            EnsureBuilt();
            ApplyChrome();
            titleLabel.text = Title;
            SetStatus("", false);
            RebuildBody();
            root.SetActive(true);
            root.transform.SetAsLastSibling();
            Canvas.ForceUpdateCanvases();
            // A second fitting pass: the one inside RebuildBody ran while the root was inactive,
            // where label widths may not yet be resolved.
            FitWrappedTexts();
            scope.Activate();
            ui.NotifyOpened(this);
        }

        /// <summary>
        /// Returns early when the dialog was never opened or is already closed, so the owner never
        /// gets a second NotifyClosed for one open.
        /// </summary>
        public virtual void Close()
        {
            if (!IsOpen) { return; }
            scope?.Deactivate();
            root.SetActive(false);
            ui.NotifyClosed(this);
        }

        /// <summary>
        /// Uebernimmt eine veraenderte Bildschirmaufloesung, falls der Dialog
        /// angezeigt ist; baut dafuer Geometrie und Koerper neu auf.
        /// </summary>
        public void TickLayout()
        {
            if (!IsOpen) { return; }
            // Rebuilds only when the resolution differs from the one recorded by the last
            // ApplyChrome, so calling this every frame costs two comparisons. For example, a
            // rotation from 1080x1920 to 1920x1080 triggers one rebuild, and later ticks return
            // here.
            if (Screen.width == lastScreenWidth && Screen.height == lastScreenHeight) { return; }
            ApplyChrome();
            RebuildBody();
        }

        /// <summary>
        /// Beschriftet die Kartenchrome nach einem Sprachwechsel neu und baut
        /// den Koerper ueber <see cref="BuildBody"/> auf. Geschlossene Dialoge
        /// holen sich den neuen Text beim naechsten Oeffnen von selbst.
        /// </summary>
        public void RefreshLocalizedLabels()
        {
            // A closed dialog is skipped; OpenDialog sets the title again anyway.
            if (!IsOpen) { return; }
            titleLabel.text = Title;
            RebuildBody();
        }

        protected void RebuildBody()
        {
            // Null until EnsureBuilt has created the scroll area, so calls made earlier do
            // nothing.
            if (body == null) { return; }
            for (int n = body.childCount - 1; n >= 0; n--)
            {
                GameObject child = body.GetChild(n).gameObject;
                // Destroy takes effect only at the end of the frame, so each child is deactivated
                // first. Layout groups skip inactive children, which keeps the old rows out of the
                // forced layout at the end of this method.
                child.SetActive(false);
                UnityEngine.Object.Destroy(child);
            }
            // Clears the registrations of the destroyed widgets too. The scroll rect and footer
            // buttons outlive the rebuild, so they are added back; the null check skips footer
            // buttons that Unity has already destroyed.
            scope.ClearRegistrations();
            scope.RegisterScrollRect(bodyScroll);
            for (int n = 0; n < footerSelectables.Count; n++)
            {
                if (footerSelectables[n] != null) { scope.RegisterFocusable(footerSelectables[n]); }
            }
            // Emptied before BuildBody so that FitWrappedTexts measures only the labels of the new
            // content.
            wrappedTexts.Clear();
            BuildBody();
            // Forces the layout now so that the wrapped labels have their widths before they are
            // measured.
            LayoutRebuilder.ForceRebuildLayoutImmediate(body);
            FitWrappedTexts();
        }

        protected void SetStatus(string text, bool isError)
        {
            // Ignored before the card is built. A null text becomes empty, error messages are
            // shown in red, and other messages use the dim body color.
            if (statusLabel == null) { return; }
            statusLabel.text = text ?? "";
            statusLabel.color = isError ? new Color(0.75f, 0.12f, 0.12f, 1f) : ArConUiTheme.BodyTextDim;
        }

        /// <summary>
        /// Coroutines run on the dispatcher because this class is not a MonoBehaviour; closing the
        /// dialog does not stop them.
        /// </summary>
        protected Coroutine Run(IEnumerator routine) => disp.StartCoroutine(routine);

        /// <summary>
        /// Pins both the minimum and the preferred height and sets flexible height to zero, so a
        /// layout group neither shrinks nor stretches the element. It reuses an existing
        /// LayoutElement and also sets the rect size directly for parents without a layout group.
        /// </summary>
        protected static void SetHeight(RectTransform rt, float height)
        {
            LayoutElement le = rt.GetComponent<LayoutElement>();
            if (le == null) { le = rt.gameObject.AddComponent<LayoutElement>(); }
            le.minHeight = height;
            le.preferredHeight = height;
            le.flexibleHeight = 0f;
            rt.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, height);
        }

        /// <summary>
        /// Parent defaults to the body. A single line gets max(LabelRowHeight, fontSize*1.45), and
        /// more lines get fontSize*1.35*lines+8. For example, at font size 20 with LabelRowHeight
        /// 24, one line gives max(24, 29) = 29 and three lines give 20*1.35*3+8 = 89.
        /// </summary>
        protected TextMeshProUGUI AddText(string text, bool bold = false, int lines = 1, float fontScale = 1f, Transform parent = null, TextAlignmentOptions alignment = TextAlignmentOptions.Left)
        {
            GameObject go = new GameObject("Text", typeof(RectTransform));
            go.transform.SetParent(parent ?? body, false);
            TextMeshProUGUI label = go.AddComponent<TextMeshProUGUI>();
            if (label.font == null && TMP_Settings.defaultFontAsset != null) { label.font = TMP_Settings.defaultFontAsset; }
            ArConUgUiStyles.ApplyBodyLabel(label);
            label.text = text ?? "";
            label.fontSize = metrics.BodyFontSize * fontScale;
            label.fontStyle = bold ? FontStyles.Bold : FontStyles.Normal;
            label.alignment = alignment;
            label.raycastTarget = false;
            // Word wrapping is turned on only for multi-line labels; a single line is cut with an
            // ellipsis instead.
            ArConUgUiStyles.SetWordWrapping(label, lines > 1);
            label.overflowMode = TextOverflowModes.Ellipsis;
            float rowHeight = Mathf.Max(metrics.LabelRowHeight, label.fontSize * 1.45f);
            SetHeight(go.GetComponent<RectTransform>(), lines <= 1 ? rowHeight : label.fontSize * 1.35f * lines + 8f);
            LayoutElement le = go.GetComponent<LayoutElement>();
            // Flexible width lets the label fill the rest of its row.
            le.flexibleWidth = 1f;
            return label;
        }

        /// <summary>
        /// Fliesstext, der ueber die zur Laufzeit gemessene Breite umbricht und
        /// vertikal in den Koerper passt; nachgemessen wird nach jedem Neuaufbau.
        /// </summary>
        protected TextMeshProUGUI AddWrappedText(string text, bool bold = false, float fontScale = 1f)
        {
            // The two-line height set by AddText is only provisional. Overflow mode keeps the text
            // from being cut with an ellipsis, and FitWrappedTexts sets the real height later.
            TextMeshProUGUI label = AddText(text, bold, 2, fontScale);
            label.overflowMode = TextOverflowModes.Overflow;
            wrappedTexts.Add(label);
            return label;
        }

        /// <summary>
        /// Measures each label's preferred height at its current width with unbounded height, adds
        /// 0.3 of the font size and keeps at least LabelRowHeight. For example, a measured height
        /// of 70 at font size 20 gives 76. The layout is rebuilt before measuring so widths are
        /// current, and again afterwards so the rows below move down.
        /// </summary>
        private void FitWrappedTexts()
        {
            if (wrappedTexts.Count == 0) { return; }
            LayoutRebuilder.ForceRebuildLayoutImmediate(body);
            float bodyWidth = body.rect.width;
            for (int n = 0; n < wrappedTexts.Count; n++)
            {
                TextMeshProUGUI label = wrappedTexts[n];
                if (label == null) { continue; }
                float labelWidth = label.rectTransform.rect.width;
                // A label whose width is not yet resolved falls back to the body width; if that is
                // unresolved too, the label keeps its provisional height.
                if (labelWidth <= 1f) { labelWidth = bodyWidth; }
                if (labelWidth <= 1f) { continue; }
                float height = label.GetPreferredValues(label.text, labelWidth, float.PositiveInfinity).y
                    + label.fontSize * 0.3f;
                SetHeight(label.rectTransform, Mathf.Max(metrics.LabelRowHeight, height));
            }
            LayoutRebuilder.ForceRebuildLayoutImmediate(body);
        }

        /// <summary>
        /// Bold, single line, at 1.08 times the body font size.
        /// </summary>
        protected TextMeshProUGUI AddSectionTitle(string text)
        {
            return AddText(text, true, 1, 1.08f);
        }

        /// <summary>
        /// Children of the row are force-expanded on both axes, so they share its width evenly. The
        /// height defaults to ButtonHeight.
        /// </summary>
        protected RectTransform AddRow(string name, Transform parent = null, float? height = null)
        {
            RectTransform row = ArConUgUiDialogScaffold.CreateHorizontalRow(parent ?? body, name, metrics);
            HorizontalLayoutGroup layout = row.GetComponent<HorizontalLayoutGroup>();
            layout.childForceExpandWidth = true;
            layout.childForceExpandHeight = true;
            SetHeight(row, height ?? metrics.ButtonHeight);
            return row;
        }

        /// <summary>
        /// Flexible width 1 with minimum width 0 makes several buttons in one row split its width
        /// evenly, even below the width of their labels. A null parent means the body.
        /// </summary>
        protected Button AddButton(Transform parent, string label, Action onClick, bool interactable = true)
        {
            Button button = ArConUgUiDialogScaffold.CreateActionButton(parent ?? body, "Button", label, onClick, metrics, scope);
            LayoutElement le = button.GetComponent<LayoutElement>();
            le.flexibleWidth = 1f;
            le.minWidth = 0f;
            SetHeight(button.GetComponent<RectTransform>(), metrics.ButtonHeight);
            button.interactable = interactable;
            MobileUiFontScale.FitButtonLabel(button, metrics.ButtonFontSize, 0.45f);
            return button;
        }

        /// <summary>
        /// A non-empty caption is added as its own text line above the field. A null value gives an
        /// empty field.
        /// </summary>
        protected TMP_InputField AddTextField(string label, string value, int characterLimit, Transform parent = null)
        {
            if (!string.IsNullOrEmpty(label))
            {
                AddText(label, false, 1, 1f, parent);
            }
            TMP_InputField field = ArConUgUiDialogScaffold.CreateTextFieldRow(parent ?? body, "Field", metrics, scope);
            field.characterLimit = characterLimit;
            field.text = value ?? "";
            SetHeight(field.GetComponent<RectTransform>(), metrics.InputFieldHeight);
            return field;
        }

        /// <summary>
        /// Sets no value parsing; callers read field.text. A null value gives an empty field, and
        /// input is capped at 7 characters.
        /// </summary>
        protected TMP_InputField AddIntegerField(string label, int? value, Transform parent = null)
        {
            (TextMeshProUGUI captionLabel, TMP_InputField field) = ArConUgUiDialogScaffold.CreateIntegerField(parent ?? body, "Int", metrics, null, scope);
            captionLabel.text = label ?? "";
            SetHeight(captionLabel.GetComponent<RectTransform>(), metrics.LabelRowHeight);
            SetHeight(field.GetComponent<RectTransform>(), metrics.InputFieldHeight);
            field.text = value.HasValue ? value.Value.ToString() : "";
            field.characterLimit = 7;
            return field;
        }

        /// <summary>
        /// The scaffold's options are replaced by the given list, and the visible list height is
        /// capped at 8 entries. The selection is clamped into range, so 5 with 3 options becomes 2
        /// and an empty list gives 0. SetValueWithoutNotify keeps onChanged from firing during the
        /// build, and a null onChanged is tolerated by the wrapping delegate.
        /// </summary>
        protected TMP_Dropdown AddDropdown(string label, IList<string> options, int selected, Action<int> onChanged, Transform parent = null)
        {
            if (!string.IsNullOrEmpty(label))
            {
                AddText(label, false, 1, 1f, parent);
            }
            TMP_Dropdown dropdown = ArConUgUiDialogScaffold.CreateDropdown(
                parent ?? body,
                "Dropdown",
                metrics,
                delegate (int i) { onChanged?.Invoke(i); },
                out RectTransform listRt,
                scope);
            dropdown.options.Clear();
            foreach (string option in options)
            {
                dropdown.options.Add(new TMP_Dropdown.OptionData(option));
            }
            ArConUgUiDialogScaffold.ApplyDropdownLayout(dropdown, listRt, Mathf.Min(options.Count, 8), metrics);
            dropdown.SetValueWithoutNotify(Mathf.Clamp(selected, 0, Mathf.Max(0, options.Count - 1)));
            dropdown.RefreshShownValue();
            SetHeight(dropdown.GetComponent<RectTransform>(), metrics.InputFieldHeight);
            return dropdown;
        }

        protected List<Toggle> AddRadioGroup(IList<string> labels, int selected, Action<int> onSelected, Transform parent = null)
        {
            // The row is at least as tall as a radio button and as a label row. allowSwitchOff
            // false means the user cannot turn every toggle off.
            RectTransform row = AddRow("RadioRow", parent, Mathf.Max(metrics.RadioButtonSize, metrics.LabelRowHeight));
            ToggleGroup group = row.gameObject.AddComponent<ToggleGroup>();
            group.allowSwitchOff = false;
            List<Toggle> created = new List<Toggle>();
            for (int n = 0; n < labels.Count; n++)
            {
                // The for-loop variable is shared by every closure, so each iteration copies it;
                // without the copy every callback would report labels.Count.
                int index = n;
                ArConUgUiDialogScaffold.RadioRowResult radio = ArConUgUiDialogScaffold.CreateRadioRow(row, "Radio" + n, labels[n], group, metrics, scope);
                radio.Label.enableAutoSizing = true;
                radio.Label.fontSizeMax = radio.Label.fontSize;
                // Labels shrink automatically from their styled size down to 60% of it, but never
                // below 10.
                radio.Label.fontSizeMin = Mathf.Max(10f, radio.Label.fontSize * 0.6f);
                radio.Label.overflowMode = TextOverflowModes.Ellipsis;
                // The initial state is set without notification. A selected index outside the
                // range leaves every toggle off.
                radio.Toggle.SetIsOnWithoutNotify(n == selected);
                // Reports only the toggle that turns on, so switching from one option to another
                // calls onSelected once.
                radio.Toggle.onValueChanged.AddListener(delegate (bool on) { if (on) { onSelected?.Invoke(index); } });
                created.Add(radio.Toggle);
            }
            return created;
        }

        /// <summary>
        /// Zeigt ein Sammelsurien-Bild in einer quadratischen Kachel der
        /// angegebenen Kantenlaenge. Ein Bild, das gerade nachgeladen wird,
        /// springt nach Abschluss ueber den Aktualisierungsruf ein.
        /// </summary>
        protected Image AddPrizeImage(Transform parent, string imageUrl, string code, float size)
        {
            // The square size is fixed through LayoutElement with zero flexible width, so the
            // layout neither stretches nor squeezes the tile.
            GameObject go = new GameObject("Prize", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
            go.transform.SetParent(parent, false);
            LayoutElement le = go.AddComponent<LayoutElement>();
            le.minWidth = size;
            le.preferredWidth = size;
            le.minHeight = size;
            le.preferredHeight = size;
            le.flexibleWidth = 0f;
            Image img = go.GetComponent<Image>();
            img.preserveAspect = true;
            img.raycastTarget = false;
            // With neither a URL nor a code, a fully transparent placeholder keeps the space in
            // the row.
            if (string.IsNullOrEmpty(imageUrl) && string.IsNullOrEmpty(code))
            {
                img.color = new Color(1f, 1f, 1f, 0f);
                return img;
            }
            img.sprite = CollectibleImageCache.GetSprite(imageUrl, code, refreshed =>
            {
                // The sprite may arrive after a rebuild has destroyed this image; Unity's null
                // test skips that case.
                if (img != null) { img.sprite = refreshed; }
            });
            return img;
        }

        /// <summary>
        /// Zeile der Listenansichten: Sammelsurienbild links, Titel und Nebentext
        /// in der Mitte, Aktionsknopf rechts. Ohne <paramref name="onClick"/>
        /// bleibt die Zeile inert; fehlt <paramref name="actionLabel"/> oder
        /// <paramref name="onAction"/>, entfaellt der Knopf.
        /// </summary>
        protected RectTransform AddListRow(string title, string detail, Action onClick, string prizeUrl = null, string prizeCode = null, string actionLabel = null, Action onAction = null, Color? background = null)
        {
            // Always parented to the body, whatever content is being built. The row itself is a
            // Button whose target graphic is its background, and RectMask2D clips its children to
            // the row.
            float rowHeight = CompetitionMailboxOverlayLayout.RowHeight(metrics);
            GameObject rowGo = new GameObject("ListRow", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image), typeof(Button));
            rowGo.transform.SetParent(body, false);
            RectTransform rowRt = rowGo.GetComponent<RectTransform>();
            SetHeight(rowRt, rowHeight);
            rowGo.AddComponent<RectMask2D>();
            Image rowImage = rowGo.GetComponent<Image>();
            rowImage.color = background ?? ArConUiTheme.ButtonBackground;
            Button rowButton = rowGo.GetComponent<Button>();
            rowButton.targetGraphic = rowImage;
            // Only clickable rows are registered for focus; a row without onClick is
            // non-interactable.
            if (onClick != null)
            {
                rowButton.onClick.AddListener(() => onClick());
                scope.RegisterFocusable(rowButton);
            }
            else
            {
                rowButton.interactable = false;
            }
            // RectOffset takes integers, so the padding is rounded.
            int padding = Mathf.RoundToInt(CompetitionMailboxOverlayLayout.RowPadding(metrics));
            HorizontalLayoutGroup rowLayout = rowGo.AddComponent<HorizontalLayoutGroup>();
            rowLayout.padding = new RectOffset(padding, padding, padding, padding);
            rowLayout.spacing = metrics.Spacing;
            rowLayout.childAlignment = TextAnchor.MiddleLeft;
            rowLayout.childControlWidth = true;
            rowLayout.childControlHeight = true;
            rowLayout.childForceExpandWidth = false;
            rowLayout.childForceExpandHeight = false;

            // The image slot is added if either value is non-null; if both are empty strings,
            // AddPrizeImage shows a transparent placeholder.
            if (prizeUrl != null || prizeCode != null)
            {
                AddPrizeImage(rowGo.transform, prizeUrl, prizeCode, CompetitionMailboxOverlayLayout.PrizeIconSize(metrics));
            }

            GameObject textColumn = new GameObject("TextCol", typeof(RectTransform));
            textColumn.transform.SetParent(rowGo.transform, false);
            LayoutElement textLe = textColumn.AddComponent<LayoutElement>();
            // Flexible width with preferred width 0 gives the text column only the space left by
            // the image and the button, so long text is shortened instead of pushing the button
            // out.
            textLe.flexibleWidth = 1f;
            textLe.minWidth = 0f;
            textLe.preferredWidth = 0f;
            textLe.minHeight = rowHeight - padding * 2f;
            VerticalLayoutGroup textLayout = textColumn.AddComponent<VerticalLayoutGroup>();
            textLayout.childAlignment = TextAnchor.MiddleLeft;
            textLayout.childControlHeight = true;
            textLayout.childControlWidth = true;
            textLayout.childForceExpandHeight = false;
            textLayout.childForceExpandWidth = true;

            // Height available to the two text lines once the top and bottom padding are removed.
            float innerHeight = rowHeight - padding * 2f;
            RowFontSizes(innerHeight, out float titleFont, out float detailFont);
            AddRowLabel(textColumn.transform, title, true, titleFont);
            // The title is always added; the detail line only when it has text.
            if (!string.IsNullOrEmpty(detail))
            {
                Color detailColor = new Color(0.2f, 0.22f, 0.18f, 0.9f);
                AddRowLabel(textColumn.transform, detail, false, detailFont).color = detailColor;
            }
            // Added last, so the button sits at the right end of the row.
            AddRowActionButton(rowGo.transform, rowHeight, actionLabel, onAction);
            return rowRt;
        }

        /// <summary>
        /// Knopf rechts einer Listenzeile mit fester Breite und 60 % der
        /// Zeilenhoehe.
        /// </summary>
        protected void AddRowActionButton(Transform parent, float rowHeight, string actionLabel, Action onAction)
        {
            // Adds nothing unless both a label and an action are given. The width is
            // max(ButtonHeight*2.4, VirtualScreenWidth*0.22); for example, ButtonHeight 50 and
            // VirtualScreenWidth 720 give max(120, 158.4) = 158.4.
            if (string.IsNullOrEmpty(actionLabel) || onAction == null) { return; }
            Button button = ArConUgUiDialogScaffold.CreateActionButton(parent, "RowAction", actionLabel, onAction, metrics, scope);
            LayoutElement le = button.GetComponent<LayoutElement>();
            float buttonWidth = Mathf.Max(metrics.ButtonHeight * 2.4f, metrics.VirtualScreenWidth * 0.22f);
            le.minWidth = buttonWidth;
            le.preferredWidth = buttonWidth;
            le.flexibleWidth = 0f;
            le.minHeight = rowHeight * 0.6f;
            le.preferredHeight = rowHeight * 0.6f;
            MobileUiFontScale.FitButtonLabel(button, metrics.ButtonFontSize, 0.45f);
        }

        /// <summary>
        /// Floors both sizes against the button font. If the two stacked lines do not fit in
        /// innerHeight, both are scaled by the same factor. For example, a summed line height of
        /// 64.8 against 54 gives a factor of 0.833, turning 30 and 24 into 25 and 20.
        /// </summary>
        private void RowFontSizes(float innerHeight, out float titleFont, out float detailFont)
        {
            titleFont = Mathf.Max(metrics.ButtonFontSize, CompetitionMailboxOverlayLayout.RowTitleFontSize(metrics));
            detailFont = Mathf.Max(metrics.ButtonFontSize * 0.85f, CompetitionMailboxOverlayLayout.RowDetailFontSize(metrics));
            float lineHeight = (titleFont + detailFont) * CompetitionMailboxOverlayLayout.TextLineHeightEm;
            if (lineHeight > innerHeight && lineHeight > 0f)
            {
                float shrink = innerHeight / lineHeight;
                titleFont *= shrink;
                detailFont *= shrink;
            }
        }

        private TextMeshProUGUI AddRowLabel(Transform parent, string text, bool bold, float fontSize)
        {
            GameObject go = new GameObject(bold ? "Title" : "Detail", typeof(RectTransform));
            go.transform.SetParent(parent, false);
            LayoutElement le = go.AddComponent<LayoutElement>();
            // The height is fixed at one line of the given size, so the label never grows the row.
            le.minHeight = fontSize * CompetitionMailboxOverlayLayout.TextLineHeightEm;
            le.preferredHeight = fontSize * CompetitionMailboxOverlayLayout.TextLineHeightEm;
            le.flexibleWidth = 1f;
            TextMeshProUGUI label = go.AddComponent<TextMeshProUGUI>();
            if (label.font == null && TMP_Settings.defaultFontAsset != null) { label.font = TMP_Settings.defaultFontAsset; }
            label.text = text ?? "";
            label.fontSize = fontSize;
            // Laengere Texte verkleinern sich vor dem Abschneiden.
            label.enableAutoSizing = true;
            label.fontSizeMax = fontSize;
            // The outer Min keeps the minimum no larger than the maximum for small fonts; for
            // example, font size 8 gives a minimum of 8, not 9.
            label.fontSizeMin = Mathf.Min(fontSize, Mathf.Max(9f, fontSize * 0.6f));
            label.fontStyle = bold ? FontStyles.Bold : FontStyles.Normal;
            label.color = ArConUiTheme.ButtonText;
            label.alignment = TextAlignmentOptions.Left;
            label.raycastTarget = false;
            label.textWrappingMode = TextWrappingModes.NoWrap;
            label.overflowMode = TextOverflowModes.Ellipsis;
            return label;
        }

        /// <summary>
        /// Meant to be called from BuildFooter, because the footer exists only once EnsureBuilt has
        /// created it. Each button is recorded so that every RebuildBody registers it again, and
        /// equal flexible widths split the footer evenly.
        /// </summary>
        protected Button AddFooterButton(string label, Action onClick)
        {
            Button button = ArConUgUiDialogScaffold.CreateActionButton(footer, "FooterButton", label, onClick, metrics, scope);
            LayoutElement le = button.GetComponent<LayoutElement>();
            le.flexibleWidth = 1f;
            le.minWidth = 0f;
            le.preferredWidth = 0f;
            MobileUiFontScale.FitButtonLabel(button, metrics.ButtonFontSize, 0.45f);
            footerSelectables.Add(button);
            return button;
        }

        /// <summary>
        /// Runs only once; the root then persists for the lifetime of the object and is hidden
        /// between opens. Layer 5 is Unity's built-in UI layer.
        /// </summary>
        private void EnsureBuilt()
        {
            if (root != null) { return; }
            metrics = ComputeMetrics();

            root = new GameObject(rootName, typeof(RectTransform));
            root.layer = 5;
            rootRt = root.GetComponent<RectTransform>();
            rootRt.SetParent(disp.transform, false);
            Stretch(rootRt);

            Canvas canvas = root.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // Override sorting with its own order lets this overlay stack above other canvases
            // whatever its place in the hierarchy.
            canvas.overrideSorting = true;
            canvas.sortingOrder = sortingOrder;

            CanvasScaler scaler = root.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(DialogLayoutMetrics.ReferenceWidth, DialogLayoutMetrics.ReferenceHeight);
            // Scales against the reference resolution by matching width and height equally.
            scaler.matchWidthOrHeight = 0.5f;
            root.AddComponent<GraphicRaycaster>();

            panelRt = ArConUgUiDialogScaffold.CreatePanelRoot(rootRt, rootName + "Panel");
            scope = ArConUgUiDialogScaffold.EnsureInputScope(panelRt);
            // Close is virtual, so a cancel input also runs any override in a subclass.
            scope.SetCancelAction(Close);

            GameObject titleGo = new GameObject("Title", typeof(RectTransform));
            titleGo.transform.SetParent(panelRt, false);
            titleRt = titleGo.GetComponent<RectTransform>();
            // The title is anchored across the top edge, the scroll host stretches over the panel,
            // and status and footer sit on the bottom edge; ApplyChrome later sets the offsets
            // that separate them.
            titleRt.anchorMin = new Vector2(0f, 1f);
            titleRt.anchorMax = new Vector2(1f, 1f);
            titleRt.pivot = new Vector2(0.5f, 1f);
            titleLabel = titleGo.AddComponent<TextMeshProUGUI>();
            titleLabel.fontStyle = FontStyles.Bold;
            titleLabel.alignment = TextAlignmentOptions.Center;
            ArConUgUiStyles.ApplyTitleLabel(titleLabel);
            titleLabel.overflowMode = TextOverflowModes.Ellipsis;
            ArConUgUiStyles.SetWordWrapping(titleLabel, false);

            GameObject scrollHostGo = new GameObject("ScrollHost", typeof(RectTransform));
            scrollHostGo.transform.SetParent(panelRt, false);
            scrollHostRt = scrollHostGo.GetComponent<RectTransform>();
            scrollHostRt.anchorMin = Vector2.zero;
            scrollHostRt.anchorMax = Vector2.one;
            ArConUgUiDialogScaffold.ScrollAreaResult scroll = ArConUgUiDialogScaffold.CreateScrollArea(scrollHostRt, metrics, rootName + "Scroll", false, scope);
            body = scroll.Content;
            bodyScroll = scroll.ScrollRect;

            GameObject statusGo = new GameObject("Status", typeof(RectTransform));
            statusGo.transform.SetParent(panelRt, false);
            statusRt = statusGo.GetComponent<RectTransform>();
            statusRt.anchorMin = new Vector2(0f, 0f);
            statusRt.anchorMax = new Vector2(1f, 0f);
            statusRt.pivot = new Vector2(0.5f, 0f);
            statusLabel = statusGo.AddComponent<TextMeshProUGUI>();
            ArConUgUiStyles.ApplyBodyLabel(statusLabel);
            statusLabel.alignment = TextAlignmentOptions.Center;
            statusLabel.overflowMode = TextOverflowModes.Ellipsis;
            statusLabel.raycastTarget = false;

            GameObject footerGo = new GameObject("Footer", typeof(RectTransform));
            footerGo.transform.SetParent(panelRt, false);
            footer = footerGo.GetComponent<RectTransform>();
            footer.anchorMin = new Vector2(0f, 0f);
            footer.anchorMax = new Vector2(1f, 0f);
            footer.pivot = new Vector2(0.5f, 0f);
            HorizontalLayoutGroup footerLayout = footerGo.AddComponent<HorizontalLayoutGroup>();
            footerLayout.spacing = metrics.Spacing;
            footerLayout.childControlWidth = true;
            footerLayout.childControlHeight = true;
            footerLayout.childForceExpandWidth = true;
            footerLayout.childForceExpandHeight = true;

            // Called here only, after the footer exists, so footer buttons are built once and
            // survive every body rebuild.
            BuildFooter();
            // Kept hidden until OpenDialog has laid it out and filled the body.
            root.SetActive(false);
        }

        private DialogLayoutMetrics ComputeMetrics()
        {
            // A missing user configuration or missing game settings fall back to the standard
            // settings.
            float ratio = disp.MyUserConf?.MyGameSettings?.MinimalYXRatioPercent
                ?? GameSettings.Standard().MinimalYXRatioPercent;
            return DialogLayoutMetrics.Compute(ratio);
        }

        private void ApplyChrome()
        {
            float ratio = disp.MyUserConf?.MyGameSettings?.MinimalYXRatioPercent
                ?? GameSettings.Standard().MinimalYXRatioPercent;
            metrics = DialogLayoutMetrics.Compute(ratio);
            // Recorded so that TickLayout can tell when the resolution changes again.
            lastScreenWidth = Screen.width;
            lastScreenHeight = Screen.height;
            VirtualScreenUiLayout.ApplyHorizontalBounds(panelRt, 0f, 1f, ratio);
            float pad = metrics.PanelPaddingHorizontal;
            float panelMargin = metrics.PanelPaddingTop;
            float footerHeight = metrics.ButtonHeight;
            float statusRow = metrics.LabelRowHeight;
            titleRt.offsetMin = new Vector2(pad, -(panelMargin + metrics.TitleRowHeight));
            titleRt.offsetMax = new Vector2(-pad, -panelMargin);
            titleLabel.fontSize = metrics.TitleFontSize;

            footer.offsetMin = new Vector2(pad, panelMargin);
            footer.offsetMax = new Vector2(-pad, panelMargin + footerHeight);
            footer.GetComponent<HorizontalLayoutGroup>().spacing = metrics.Spacing;

            float statusBottom = panelMargin + footerHeight + metrics.Spacing * 0.5f;
            statusRt.offsetMin = new Vector2(pad, statusBottom);
            statusRt.offsetMax = new Vector2(-pad, statusBottom + statusRow);
            statusLabel.fontSize = metrics.BodyFontSize * 0.9f;

            scrollHostRt.offsetMin = new Vector2(pad, statusBottom + statusRow + metrics.Spacing * 0.5f);
            scrollHostRt.offsetMax = new Vector2(-pad, -(panelMargin + metrics.TitleRowHeight + metrics.Spacing));

            // Schon gebaute Fusszeilenknoepfe folgen spaeteren Schrift- und
            // Hoehenaenderungen.
            for (int n = 0; n < footer.childCount; n++)
            {
                Button button = footer.GetChild(n).GetComponent<Button>();
                if (button == null) { continue; }
                // Restyles each existing footer button with the new metrics; children without a
                // Button are skipped.
                MobileUiFontScale.ApplyMenuActionButton(button, metrics);
                MobileUiFontScale.FitButtonLabel(button, metrics.ButtonFontSize, 0.45f);
            }
        }

        private static void Stretch(RectTransform rt)
        {
            // Fills the parent completely with zero offsets.
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
        }
    }
}
