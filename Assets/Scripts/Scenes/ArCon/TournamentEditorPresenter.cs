/*
 * Drives the dialog that creates or edits one tournament. Open fills a Draft either from an
 * existing tournament or from defaults, keeps the prize display values in separate fields, and
 * then opens the base dialog, which builds the body and footer. Every control writes straight into
 * the draft. Radio choices, the prize picker and the number-set configurator call RebuildBody so
 * the form is redrawn from the draft. Save runs a coroutine that checks the draft, calls Create or
 * Update depending on whether a tournament is being edited, and on success closes the dialog,
 * refreshes the competitions and then opens or reloads the detail view.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Assets.Scripts;
using Assets.Scripts.Auth;
using static Assets.Scripts.Auth.TournamentApi;
using Assets.Scripts.Conf;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Assets.Scripts.Scenes.ArCon
{
    /// <summary>
    /// ФОРМА СОЗДАНИЯ/РЕДАКТИРОВАНИЯ ТУРНИРА.
    ///
    /// Режим генерации — переключатель auto/manual:
    ///   auto   — задача создаётся по расписанию: выбирают период и параметры генератора.
    ///   manual — ведущий управляет задачей вручную.
    /// </summary>
    public sealed class TournamentEditorPresenter : TournamentDialogBase
    {
        /// <summary>
        /// Верхняя граница числа задач турнира и уровня генератора в выпадающих списках.
        /// </summary>
        public const int MaxTaskCount = 10;

        /// <summary>
        /// A null value means create mode. It chooses the title, Create versus Update, and whether
        /// the detail view is opened or reloaded after saving.
        /// </summary>
        private Tournament editing;
        /// <summary>
        /// The form model that every control writes into; BuildBody draws nothing while it is null.
        /// </summary>
        private Draft draft;
        /// <summary>
        /// Display-only prize state for the prize row; of the prize data, only the collectible id
        /// is stored in the draft.
        /// </summary>
        private string prizeUrl;
        /// <summary>
        /// Also used to tell whether a rename reported by the picker belongs to the currently
        /// chosen prize.
        /// </summary>
        private string prizeCode;
        private string imageName;
        /// <summary>
        /// Set only around the API request, so a failed validation never blocks the Save button.
        /// </summary>
        private bool saving;
        /// <summary>
        /// Created on first use and reused on later openings.
        /// </summary>
        private NumberSetConfiguratorPresenter numberSetConfigurator;

        public TournamentEditorPresenter(DispatcherScript dispatcher, TournamentUi owner)
            : base(dispatcher, owner, "TournamentEditorRoot", TournamentUi.EditorSortingOrder)
        {
        }

        protected override string Title
        {
            get
            {
                return HexLocalization.Get(editing == null ? "tournament.editor.title_new" : "tournament.editor.title_edit");
            }
        }

        public void Open(Tournament existing)
        {
            editing = existing;
            if (existing != null)
            {
                // The prize image, code and name shown in the form come from the tournament
                // itself, not from the draft.
                draft = Draft.From(existing);
                prizeUrl = existing.prize_image_url;
                prizeCode = existing.prize_collectible_code;
                imageName = existing.prize_collectible_name;
            }
            else
            {
                // The defaults match the build-time fallbacks: AutoPeriods[1] is "weekly" in that
                // array's order, and level and task count 3 agree with the "?? 3" used by the
                // dropdowns.
                draft = new Draft
                {
                    name = "",
                    description = "",
                    visibility = "open",
                    generation_mode = "auto",
                    period_kind = TournamentFormat.AutoPeriods[1],
                    gen_number_set = "Z",
                    gen_representation = "10",
                    gen_logic = null,
                    gen_targeting_mode = 0,
                    gen_level = 3,
                    gen_task_count = 3
                };
                prizeUrl = null;
                prizeCode = null;
                imageName = null;
            }

            // Reset so that Save works for this opening of the dialog.
            saving = false;
            OpenDialog();
        }

        protected override void BuildFooter()
        {
            AddFooterButton(HexLocalization.Get("tournament.save"), delegate
            {
                // Ignores clicks while a request is pending, so a double click does not send two
                // Create calls.
                if (!saving) Run(SaveRoutine());
            });
            AddFooterButton(HexLocalization.Get("tournament.cancel"), delegate { Close(); });
        }

        protected override void BuildBody()
        {
            if (draft == null) return; // форма ещё не открыта: рисовать нечего.
            // Text fields update the draft on every change without rebuilding the body; the limits
            // are 128 characters for the name and 512 for the description.
            AddTextField(HexLocalization.Get("tournament.editor.name"), draft.name, 128, null).onValueChanged
                .AddListener(delegate (string v) { draft.name = v; });
            AddTextField(HexLocalization.Get("tournament.editor.description"), draft.description, 512, null).onValueChanged
                .AddListener(delegate (string v) { draft.description = v; });

            AddText(HexLocalization.Get("tournament.editor.visibility"), false, 1, 1f, null, TextAlignmentOptions.MidlineLeft);
            // Any visibility other than "private" is shown as open (index 0). Picking an option
            // rebuilds the body so the matching hint appears under it.
            AddRadioGroup(
                new string[] { HexLocalization.Get("tournament.visibility.open"), HexLocalization.Get("tournament.visibility.private") },
                draft.visibility == "private" ? 1 : 0,
                delegate (int i) { draft.visibility = i == 1 ? "private" : "open"; RebuildBody(); },
                null);
            AddText(HexLocalization.Get(draft.visibility == "private"
                ? "tournament.editor.private_hint"
                : "tournament.editor.open_hint"), false, 2, 0.85f, null, TextAlignmentOptions.MidlineLeft);

            AddTextField(HexLocalization.Get("tournament.editor.prize_name"), draft.prize_name, 64, null).onValueChanged
                .AddListener(delegate (string v) { draft.prize_name = v; });
            AddText(HexLocalization.Get("tournament.editor.prize_name_hint"), false, 2, 0.85f, null, TextAlignmentOptions.MidlineLeft);
            BuildPrizeRow();

            AddText(HexLocalization.Get("tournament.editor.mode"), false, 1, 1f, null, TextAlignmentOptions.MidlineLeft);
            // Read once per build; after a mode change the rest of the body reflects the new value
            // only through RebuildBody.
            bool manual = draft.generation_mode == "manual";
            AddRadioGroup(
                new string[] { HexLocalization.Get("tournament.mode.auto"), HexLocalization.Get("tournament.mode.manual") },
                manual ? 1 : 0,
                delegate (int i)
                {
                    draft.generation_mode = i == 1 ? "manual" : "auto";
                    // "once" is not in AutoPeriods, so switching to auto replaces an empty or
                    // "once" period with "weekly" before the period dropdown is drawn.
                    if (i == 0 && (string.IsNullOrEmpty(draft.period_kind) || draft.period_kind == "once"))
                        draft.period_kind = "weekly";
                    RebuildBody();
                }, null);

            // In manual mode only the hint is shown. The auto settings already in the draft are
            // left as they are.
            if (manual)
            {
                AddText(HexLocalization.Get("tournament.editor.manual_hint"), false, 2, 0.85f, null, TextAlignmentOptions.MidlineLeft);
                return;
            }

            BuildAutoSettings();
        }

        private void BuildPrizeRow()
        {
            AddText(HexLocalization.Get("tournament.editor.prize"), false, 1, 1f, null, TextAlignmentOptions.MidlineLeft);
            // The row is 1.3 button heights tall, leaving room for the prize image at 1.2.
            RectTransform row = AddRow("PrizeRow", null, metrics.ButtonHeight * 1.3f);
            HorizontalLayoutGroup layout = row.GetComponent<HorizontalLayoutGroup>();
            layout.childForceExpandWidth = false;
            layout.childForceExpandHeight = false;
            layout.childAlignment = TextAnchor.MiddleLeft;

            AddPrizeImage(row, prizeUrl ?? "", prizeCode, metrics.ButtonHeight * 1.2f);
            TextMeshProUGUI nameLabel = AddText(string.IsNullOrEmpty(imageName)
                ? HexLocalization.Get("tournament.editor.prize_default")
                : imageName,
                false, 2, 1f, row, TextAlignmentOptions.MidlineLeft);
            // На узком экране имя сжимается, а не обрезается; пределы берутся от базового размера.
            nameLabel.enableAutoSizing = true;
            // Auto-size can shrink the font but never enlarge it. For example, a base size of 20
            // gives a range of 12 to 20, and a base of 12 gives 9 to 12 because of the floor of 9.
            nameLabel.fontSizeMax = nameLabel.fontSize;
            nameLabel.fontSizeMin = Mathf.Max(9f, nameLabel.fontSize * 0.6f);
            LayoutElement labelLayout = nameLabel.GetComponent<LayoutElement>();
            // With zero minimum and preferred width the label takes only leftover space and
            // shrinks first, instead of pushing the image or the button.
            labelLayout.minWidth = 0f;
            labelLayout.preferredWidth = 0f;
            SetHeight(nameLabel.rectTransform, metrics.ButtonHeight * 1.2f);
            LayoutElement pickLayout = AddButton(row, HexLocalization.Get("tournament.editor.prize_choose"),
                delegate
                {
                    // The first callback handles a pick, the second a rename made inside the
                    // picker.
                    ui.Library.OpenPicker(delegate (PrizeImage image)
                    {
                        // A null pick leaves the previously chosen prize unchanged.
                        if (image == null) return;
                        // Only the id travels to the server with the draft; the next three values
                        // are for display.
                        draft.prize_collectible_id = image.id;
                        prizeUrl = image.image_url;
                        prizeCode = image.code;
                        imageName = image.name;
                        // Выбор из своей библиотеки подставляет имя сам, если имя приза ещё не задано.
                        if (image.owned && string.IsNullOrWhiteSpace(draft.prize_name))
                            draft.prize_name = image.name;
                        // The picker can report after the dialog has been closed; in that case
                        // nothing is rebuilt.
                        if (IsOpen) RebuildBody();
                    }, delegate (PrizeImage renamed)
                    {
                        // Переименован выбранный приз: обновляем подпись.
                        if (renamed == null || renamed.code != prizeCode) return;
                        // Matched by code rather than by reference, so a renamed copy of the
                        // chosen prize still updates the label.
                        imageName = renamed.name;
                        if (IsOpen) RebuildBody();
                    });
                },
                true).GetComponent<LayoutElement>();
            // Кнопка не ужимается ниже рабочей ширины: иначе она уезжает за край экрана.
            float pickMin = Mathf.Max(metrics.ButtonHeight * 2.4f, metrics.VirtualScreenWidth * 0.28f);
            // For example, with a button height of 60 and a virtual width of 1080 the width
            // becomes max(144, 302.4) = 302.4.
            pickLayout.minWidth = pickMin;
            pickLayout.preferredWidth = pickMin;
            pickLayout.flexibleWidth = 0f;
        }

        private void BuildAutoSettings()
        {
            // An unknown period gives -1, and the dropdown then shows index 0 (the first period).
            // The draft keeps its old value until the user picks from the list.
            int periodIndex = Array.IndexOf(TournamentFormat.AutoPeriods, draft.period_kind ?? "weekly");
            List<string> periodLabels = new List<string>();
            foreach (string kind in TournamentFormat.AutoPeriods)
                periodLabels.Add(TournamentFormat.PeriodLabel(kind));
            AddDropdown(HexLocalization.Get("tournament.editor.period"), periodLabels, Mathf.Max(0, periodIndex),
                delegate (int i) { draft.period_kind = TournamentFormat.AutoPeriods[i]; });

            AddText(HexLocalization.Get("tournament.editor.number_set"), false, 1, 1f, null, TextAlignmentOptions.MidlineLeft);
            RectTransform setRow = AddRow("NumberSetRow", null, null);
            // The caption is the set code itself, or "Z" when it is empty; clicking opens the
            // configurator.
            AddButton(setRow,
                string.IsNullOrEmpty(draft.gen_number_set) ? "Z" : draft.gen_number_set,
                OpenNumberSetConfigurator, true);

            // The options depend on the current set; a finite set offers only "10".
            IReadOnlyList<string> reps = TournamentFormat.RepresentationCodesFor(draft.gen_number_set);
            List<string> repLabels = new List<string>();
            foreach (string code in reps) repLabels.Add(TournamentFormat.RepresentationLabel(code));
            int repIndex = IndexOf(reps, draft.gen_representation);
            // A representation left over from another set is replaced by the first valid one while
            // building. With an empty list it falls back to "10", and the dropdown has no items.
            if (repIndex < 0)
            {
                repIndex = 0;
                draft.gen_representation = reps.Count > 0 ? reps[0] : "10";
            }
            AddDropdown(HexLocalization.Get("tournament.editor.representation"), repLabels, repIndex,
                delegate (int i) { draft.gen_representation = reps[i]; });

            // A fixed list of three modes, so the stored value is 0, 1 or 2; a missing value shows
            // as 0.
            AddDropdown(HexLocalization.Get("tournament.editor.targeting"),
                new string[] {
                    TournamentFormat.TargetingModeLabel(0),
                    TournamentFormat.TargetingModeLabel(1),
                    TournamentFormat.TargetingModeLabel(2)
                },
                draft.gen_targeting_mode ?? 0,
                delegate (int i) { draft.gen_targeting_mode = i; });

            List<string> levels = new List<string>();
            for (int i = 1; i <= MaxTaskCount; i++) levels.Add(i.ToString());
            // The dropdown index is level minus one: level 3 is index 2, and picking index i
            // stores i + 1, giving 1 to MaxTaskCount. A stored value outside this range is not
            // clamped here.
            AddDropdown(HexLocalization.Get("tournament.editor.level"), levels, (draft.gen_level ?? 3) - 1,
                delegate (int i) { draft.gen_level = i + 1; });

            List<string> counts = new List<string>();
            for (int i = 1; i <= MaxTaskCount; i++) counts.Add(i.ToString());
            AddDropdown(HexLocalization.Get("tournament.editor.task_count"), counts, (draft.gen_task_count ?? 3) - 1,
                delegate (int i) { draft.gen_task_count = i + 1; });

            // Для конечного набора границы не задаются.
            NumberSetSpec spec;
            // For a finite set the limit fields are hidden, but any limits already in the draft
            // are kept.
            if (NumberSet.TryParse(draft.gen_number_set, out spec) && spec.IsFinite)
            {
                AddText(HexLocalization.Get("tournament.editor.limits_finite"),
                    false, 2, 0.85f, null, TextAlignmentOptions.MidlineLeft);
            }
            else
            {
                AddLimitField("tournament.editor.min_source", draft.gen_min_source,
                    delegate (int? v) { draft.gen_min_source = v; });
                AddLimitField("tournament.editor.max_source", draft.gen_max_source,
                    delegate (int? v) { draft.gen_max_source = v; });
                AddLimitField("tournament.editor.min_target", draft.gen_min_target,
                    delegate (int? v) { draft.gen_min_target = v; });
                AddLimitField("tournament.editor.max_target", draft.gen_max_target,
                    delegate (int? v) { draft.gen_max_target = v; });
            }
        }

        /// <summary>
        /// Connects one optional integer bound to the draft through the given setter.
        /// </summary>
        private void AddLimitField(string key, int? value, System.Action<int?> apply)
        {
            AddIntegerField(HexLocalization.Get(key), value, null).onValueChanged.AddListener(
                delegate (string text)
                {
                    int parsed;
                    // Empty or non-numeric text stores null: "15" gives 15, while "" and "abc"
                    // both give null.
                    apply(int.TryParse(text, out parsed) ? (int?)parsed : null);
                });
        }

        /// <summary>
        /// Case-insensitive ordinal match, so "Hex" matches "HEX"; returns -1 when nothing matches.
        /// </summary>
        private static int IndexOf(IReadOnlyList<string> codes, string code)
        {
            for (int i = 0; i < codes.Count; i++)
                if (string.Equals(codes[i], code, StringComparison.OrdinalIgnoreCase)) return i;
            return -1;
        }

        private void OpenNumberSetConfigurator()
        {
            if (numberSetConfigurator == null)
                numberSetConfigurator = new NumberSetConfiguratorPresenter(disp);
            numberSetConfigurator.Show(draft.gen_number_set ?? "Z",
                delegate (string code)
                {
                    // An empty result from the configurator falls back to "Z".
                    draft.gen_number_set = string.IsNullOrEmpty(code) ? "Z" : code;
                    // Набор сменился: возможные представления обязаны пересчитаться в форме,
                    // иначе останется представление от прежнего набора.
                    if (IsOpen) RebuildBody();
                },
                rootRt);
        }

        private IEnumerator SaveRoutine()
        {
            // Checks run in order: name, prize name, then prize id. Only the first failure is
            // shown, and saving stays false.
            if (string.IsNullOrWhiteSpace(draft.name))
            {
                SetStatus(HexLocalization.Get("tournament.editor.name_required"), true);
                yield break;
            }
            if (string.IsNullOrWhiteSpace(draft.prize_name))
            {
                SetStatus(HexLocalization.Get("tournament.editor.prize_name_required"), true);
                yield break;
            }
            // A missing or non-positive id means no prize has been chosen from the picker.
            if (draft.prize_collectible_id == null || draft.prize_collectible_id <= 0)
            {
                SetStatus(HexLocalization.Get("tournament.editor.prize_required"), true);
                yield break;
            }

            saving = true;
            SetStatus(HexLocalization.Get("tournament.saving"), false);
            // Both values are filled by the callback while the coroutine waits on the request.
            ApiResult result = null;
            Tournament saved = null;
            if (editing == null)
            {
                yield return TournamentApi.Create(draft, delegate (ApiResult r, Tournament t)
                {
                    result = r;
                    saved = t;
                });
            }
            else
            {
                yield return TournamentApi.Update(editing.id, draft, delegate (ApiResult r, Tournament t)
                {
                    result = r;
                    saved = t;
                });
            }
            // Cleared before the outcome is checked, so a failed save can be retried at once.
            saving = false;

            // Success is judged by a returned tournament, not by the result. A null result is
            // reported by ApiErrorText as a network error.
            if (saved == null)
            {
                SetStatus(TournamentFormat.ApiErrorText(result), true);
                yield break;
            }

            // Captured before the dialog is closed and the list refreshed, and used to choose the
            // follow-up.
            bool wasCreate = editing == null;
            Close();
            // The competitions list is refreshed before the detail view is touched.
            yield return ui.RefreshCompetitionsRoutine();
            // A new tournament is opened by its returned id. After an edit, the detail view is
            // reloaded only if it is already open.
            if (wasCreate)
                ui.Detail.Open(saved.id);
            else if (ui.Detail.IsOpen)
                ui.Detail.Reload();
        }
    }
}
