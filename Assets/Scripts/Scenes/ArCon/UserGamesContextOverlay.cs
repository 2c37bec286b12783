/*
 * Builds one overlay panel and rebuilds its content for each request. Begin destroys the previous
 * controls, clears the overlay's input scope and stores the Escape action. Each Show method then
 * adds labels, text fields, save-kind radios and buttons, and Show activates the root in front of
 * its siblings. Every button, and the scope's cancel, goes through Close, which hides the overlay,
 * hands focus back to the host panel's scope and raises onHidden before it runs the chosen action.
 * The save, share and load forms share a KindPicker that tracks the picked kind and the
 * current-game-only switch, and re-enables the radios when the switch changes.
 */
using System;
using System.Collections.Generic;
using Assets.Scripts.Conf;
using Assets.Scripts.Scenes.ArCon.Ui;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Assets.Scripts.Scenes.ArCon
{
    /// <summary>
    /// The manage-games panel's overlay over its content: action menu, confirm, name prompts, save, share and load
    /// forms. One at a time, with its own input scope (Escape cancels); a choice hides it before its callback runs.
    /// Controls: NameField, MsgField, KindTaskOnly / KindWithSolution / KindWithState, CurrentGameOnly, ContextOk,
    /// ContextCancel; a menu item is named after its <see cref="UserGamesContextMenuItem"/>.
    /// </summary>
    public class UserGamesContextOverlay
    {
        /// <summary>
        /// Shown or hidden by activating this object; IsVisible reads its active state, and the
        /// panel below holds the controls.
        /// </summary>
        private readonly GameObject root;
        private readonly RectTransform panel;
        /// <summary>
        /// The overlay's own scope for navigation and Escape, emptied by every Begin. The panel
        /// scope below is the host's, which gets focus back after hiding.
        /// </summary>
        private readonly ArConDialogInputScope scope;
        private readonly ArConDialogInputScope panelScope;
        private readonly Action onHidden;
        private DialogLayoutMetrics metrics;
        /// <summary>
        /// The action Escape runs after hiding. Each Begin replaces it, and only the confirm form
        /// sets a non-null one, so on the other forms Escape just hides.
        /// </summary>
        private Action onCancel;

        public bool IsVisible
        {
            get { return root.activeSelf; }
        }

        public UserGamesContextOverlay(RectTransform parent, ArConDialogInputScope inputScope, DialogLayoutMetrics metrics, Action onHidden)
        {
            panelScope = inputScope;
            this.onHidden = onHidden;
            root = ArConUgUiDialogScaffold.CreatePanelRoot(parent, "UserGamesContextOverlay").gameObject;
            // The section is stretched to fill the root, so the overlay covers the whole parent
            // rect.
            panel = (RectTransform)ArConUgUiDialogScaffold.CreateVerticalSection(root.transform, "ContextPanel", metrics, TextAnchor.UpperCenter).transform;
            panel.anchorMin = Vector2.zero;
            panel.anchorMax = Vector2.one;
            panel.offsetMin = Vector2.zero;
            panel.offsetMax = Vector2.zero;
            scope = ArConUgUiDialogScaffold.EnsureInputScope(panel);
            // The lambda reads the onCancel field when Escape is pressed, so it always runs the
            // action of the content shown at that moment.
            scope.SetCancelAction(() => Close(onCancel));
            SetMetrics(metrics);
            // Starts hidden; nothing shows until a Show method builds content and calls Show.
            root.SetActive(false);
        }

        /// <summary>
        /// The metrics are kept for the controls built afterwards; controls already on the panel
        /// are not rebuilt here.
        /// </summary>
        public void SetMetrics(DialogLayoutMetrics metrics)
        {
            this.metrics = metrics;
            ArConUgUiDialogScaffold.ApplyOverlayPanelMetrics(panel, metrics);
        }

        public void Hide()
        {
            // Without this guard a second Hide would restore focus and raise onHidden again for
            // the same content.
            if (!IsVisible)
            {
                return;
            }
            scope.Deactivate();
            root.SetActive(false);
            // Focus goes back to the host panel only while its scope is still active.
            if (panelScope.IsActive)
            {
                panelScope.FocusFirst();
            }
            onHidden?.Invoke();
        }

        public void ShowActionMenu(List<UserGamesContextMenuItem> items, Action<UserGamesContextMenuItem> onPicked)
        {
            // No title and no Escape action: Escape and the Cancel button only hide the menu.
            Begin(null, null);
            foreach (UserGamesContextMenuItem item in items)
            {
                // Each button's name is the enum value's name. The foreach variable is fresh on
                // each pass, so every lambda reports its own item.
                AddButton(item.ToString(), ItemLabel(item), () => onPicked(item));
            }
            AddButton("ContextCancel", HexLocalization.Get("panel.cancel"), null);
            Show();
        }

        public void ShowConfirm(string message, Action onYes, Action onNo = null)
        {
            // The No action is also the Escape action, so Escape and No end the same way.
            Begin(null, onNo);
            TextMeshProUGUI label = ArConUgUiDialogScaffold.CreateLabel(panel, "ContextMessage", metrics, alignment: TextAlignmentOptions.Center);
            // A null message shows as empty text.
            label.text = message ?? "";
            ArConUgUiStyles.SetWordWrapping(label, true);
            AddButton("ContextOk", HexLocalization.Get("panel.yes"), onYes);
            AddButton("ContextCancel", HexLocalization.Get("panel.no"), onNo);
            Show();
        }

        public void ShowNamePrompt(string title, string initialName, Action<string> onOk)
        {
            Begin(title, null);
            TMP_InputField name = AddField("NameField", "panel.name_label", initialName);
            // The field's text is read when OK is clicked, so the user's edits are passed on.
            AddOkCancel(() => onOk(name.text));
        }

        public void ShowNameMsgPrompt(string title, string initialName, string initialMsg, Action<string, string> onOk)
        {
            Begin(title, null);
            TMP_InputField name = AddField("NameField", "panel.name_label", initialName);
            TMP_InputField msg = AddField("MsgField", "panel.message_label", initialMsg);
            AddOkCancel(() => onOk(name.text, msg.text));
        }

        public void ShowSaveForm(string name, string listMsg, string msg, SaveKindUiState state, GameSaveKind kind, Action<string, string, GameSaveKind, bool> onSave)
        {
            Begin(HexLocalization.Get("panel.save"), null);
            TMP_InputField nameField = AddField("NameField", "panel.name_label", name);
            TMP_InputField msgField = AddField("MsgField", "panel.message_label", listMsg);
            // The current-game-only switch appears only when the state offers it. The field starts
            // with the whole record's message, and the picker may swap in the game's message.
            KindPicker picker = AddKindPicker(state, kind, state.ShowCurrentGameOnly, msgField, listMsg, msg);
            AddOkCancel(() => onSave(nameField.text, msgField.text, picker.Kind, picker.CurrentGameOnly));
        }

        public void ShowShareForm(string listMsg, string msg, SaveKindUiState state, GameSaveKind kind, Action<string, GameSaveKind, bool> onShare, bool showCurrentGameOnly)
        {
            Begin(HexLocalization.Get("panel.share"), null);
            TMP_InputField msgField = AddField("MsgField", "panel.message_label", listMsg);
            // The switch is offered only when both the caller's flag and the state allow it.
            KindPicker picker = AddKindPicker(state, kind, showCurrentGameOnly && state.ShowCurrentGameOnly, msgField, listMsg, msg);
            AddOkCancel(() => onShare(msgField.text, picker.Kind, picker.CurrentGameOnly));
        }

        public void ShowLoadForm(SaveKindUiState state, GameSaveKind kind, Action<GameSaveKind> onLoad)
        {
            Begin(HexLocalization.Get("panel.load"), null);
            // No message field and no switch. The null message field is never touched, because
            // only the switch's code uses it.
            KindPicker picker = AddKindPicker(state, kind, false, null, null, null);
            AddOkCancel(() => onLoad(picker.Kind));
        }

        /// <summary>
        /// Any value not listed, including CreateListFromFolder, gets the create-list label.
        /// </summary>
        private static string ItemLabel(UserGamesContextMenuItem item)
        {
            switch (item)
            {
                case UserGamesContextMenuItem.CreateFolder:
                    return HexLocalization.Get("panel.create_folder");
                case UserGamesContextMenuItem.Rename:
                    return HexLocalization.Get("panel.rename");
                case UserGamesContextMenuItem.Delete:
                    return HexLocalization.Get("panel.delete");
                default:
                    return HexLocalization.Get("panel.create_list");
            }
        }

        /// <summary>Clears the overlay for a new content, with its title when given.</summary>
        private void Begin(string title, Action cancel)
        {
            // Destroy takes effect only at the end of the frame. Deactivating first takes the old
            // controls out of layout and drawing at once, so the new content built in the same
            // frame doesn't share the panel with them.
            foreach (Transform child in panel)
            {
                child.gameObject.SetActive(false);
                UnityEngine.Object.Destroy(child.gameObject);
            }
            // Drops the destroyed controls from navigation before the new ones register.
            scope.ClearRegistrations();
            onCancel = cancel;
            if (!string.IsNullOrEmpty(title))
            {
                ArConUgUiDialogScaffold.CreateTitle(panel, "ContextTitle", title, metrics);
            }
        }

        private void Show()
        {
            root.SetActive(true);
            // UGUI draws later siblings on top, so the overlay covers the rest of the parent's
            // content.
            root.transform.SetAsLastSibling();
            scope.Activate();
        }

        /// <summary>Hides the overlay, then runs the choice.</summary>
        private void Close(Action then)
        {
            // Hiding first means a callback that shows another form leaves the overlay visible
            // with the new content.
            Hide();
            then?.Invoke();
        }

        private void AddButton(string name, string label, Action onClick)
        {
            // Every button ends in Close, so a click always hides the overlay before its action
            // (null actions only hide).
            ArConUgUiDialogScaffold.CreateActionButton(panel, name, label, () => Close(onClick), metrics, scope);
        }

        private void AddOkCancel(Action onOk)
        {
            AddButton("ContextOk", HexLocalization.Get("panel.ok"), onOk);
            AddButton("ContextCancel", HexLocalization.Get("panel.cancel"), null);
            // The name, save, share and load forms are made visible here, because their Show
            // methods end with this call.
            Show();
        }

        private TMP_InputField AddField(string name, string captionKey, string text)
        {
            ArConUgUiDialogScaffold.CreateDimLabel(panel, name + "Label", HexLocalization.Get(captionKey), metrics);
            TMP_InputField field = ArConUgUiDialogScaffold.CreateTextFieldRow(panel, name, metrics, scope);
            // A null initial text shows as an empty field.
            field.text = text ?? "";
            return field;
        }

        /// <summary>
        /// The save-kind radios that the state shows (those it cannot select are disabled) and, when offered, the
        /// current-game-only switch, which selects by the current game's rules and swaps the message field between the
        /// whole record's message and the game's.
        /// </summary>
        private KindPicker AddKindPicker(SaveKindUiState state, GameSaveKind kind, bool offerCurrentGameOnly,
            TMP_InputField msgField, string listMsg, string gameMsg)
        {
            var picker = new KindPicker();
            // The ToggleGroup on the panel outlives Begin, which destroys only child objects, so
            // it is reused. It makes the kind radios exclusive.
            ToggleGroup group = panel.gameObject.GetComponent<ToggleGroup>();
            if (group == null)
                group = panel.gameObject.AddComponent<ToggleGroup>();
            // Kinds the state doesn't show get no radio and stay null in the picker.
            picker.Task = AddRadio(GameSaveKind.TaskOnly, "panel.kind_task", state.ShowTask, group, picker);
            picker.Solution = AddRadio(GameSaveKind.WithSolution, "panel.kind_solution", state.ShowSolution, group, picker);
            picker.State = AddRadio(GameSaveKind.WithState, "panel.kind_state", state.ShowState, group, picker);
            picker.UiState = state;
            if (offerCurrentGameOnly)
            {
                RectTransform row = ArConUgUiDialogScaffold.CreateHorizontalRow(panel, "CurrentGameOnlyRow", metrics);
                // The switch is given no group, so it toggles independently of the kind radios.
                Toggle only = ArConUgUiDialogScaffold.CreateRadioRow(row, "CurrentGameOnlyCell",
                    HexLocalization.Get("panel.current_game_only"), null, metrics, scope).Toggle;
                only.gameObject.name = "CurrentGameOnly";
                only.isOn = state.DefaultCurrentGameOnly;
                // Set before the Refresh at the end, so the first enabling already follows the
                // current-game rules when the switch starts on.
                picker.CurrentGameOnly = only.isOn;
                // Flipping the switch replaces the message field's text, dropping any edit, and
                // re-checks which kinds may be selected.
                only.onValueChanged.AddListener(on =>
                {
                    picker.CurrentGameOnly = on;
                    msgField.text = (on ? gameMsg : listMsg) ?? "";
                    picker.Refresh();
                });
                // isOn was set before the listener existed, so the listener didn't fire, and the
                // game's message is put in by hand.
                if (only.isOn)
                {
                    msgField.text = gameMsg ?? "";
                }
            }
            // The requested kind is only a wish: Refresh passes it to Select, which may fall back
            // to TaskOnly.
            picker.Kind = kind;
            picker.Refresh();
            return picker;
        }

        private Toggle AddRadio(GameSaveKind kind, string labelKey, bool shown, ToggleGroup group, KindPicker picker)
        {
            if (!shown)
            {
                return null;
            }
            RectTransform row = ArConUgUiDialogScaffold.CreateHorizontalRow(panel, kind + "Row", metrics);
            Toggle toggle = ArConUgUiDialogScaffold.CreateRadioRow(row, kind.ToString(), HexLocalization.Get(labelKey), group, metrics, scope).Toggle;
            toggle.gameObject.name = "Kind" + kind;
            // Only the turn-on event sets Kind; when the group turns the other radios off they
            // fire with false, which is ignored.
            toggle.onValueChanged.AddListener(on =>
            {
                if (on)
                {
                    picker.Kind = kind;
                }
            });
            return toggle;
        }

        /// <summary>
        /// The live choice of one form. Task, Solution and State are null for kinds the state
        /// doesn't show, and every method allows for that.
        /// </summary>
        private sealed class KindPicker
        {
            public Toggle Task;
            public Toggle Solution;
            public Toggle State;
            public SaveKindUiState UiState;
            public GameSaveKind Kind;
            public bool CurrentGameOnly;

            public void Select(GameSaveKind kind)
            {
                Toggle toggle = ToggleOf(kind);
                // && binds tighter than ||, so the fallback happens when the kind has no radio, or
                // when its radio is disabled and the kind isn't TaskOnly. Example: WithState while
                // the switch is on and CanSelectStateCurrentGame is false gives TaskOnly. TaskOnly
                // is kept even when its radio is disabled.
                if (toggle == null || !toggle.interactable && kind != GameSaveKind.TaskOnly)
                {
                    kind = GameSaveKind.TaskOnly;
                    toggle = Task;
                }
                Kind = kind;
                // Task can be null too; Kind is then TaskOnly with no radio turned on.
                if (toggle != null)
                {
                    // Turning the radio on fires its listener, which sets Kind to the same value,
                    // and the group turns the other radios off.
                    toggle.isOn = true;
                }
            }

            /// <summary>Enables the kinds selectable now; a kind that no longer is falls back to the task only.</summary>
            public void Refresh()
            {
                SetInteractable(Task, UiState.CanSelectTask);
                SetInteractable(Solution, CurrentGameOnly ? UiState.CanSelectSolutionCurrentGame : UiState.CanSelectSolution);
                SetInteractable(State, CurrentGameOnly ? UiState.CanSelectStateCurrentGame : UiState.CanSelectState);
                Select(Kind);
            }

            private Toggle ToggleOf(GameSaveKind kind)
            {
                // Any kind other than WithSolution or WithState maps to the Task radio.
                return kind == GameSaveKind.WithSolution ? Solution : kind == GameSaveKind.WithState ? State : Task;
            }

            private static void SetInteractable(Toggle toggle, bool interactable)
            {
                if (toggle != null)
                {
                    toggle.interactable = interactable;
                }
            }
        }
    }
}
