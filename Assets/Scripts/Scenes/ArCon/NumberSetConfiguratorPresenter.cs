/*
 * Builds and runs a modal overlay where the user picks a number-set code and passes it back
 * through a callback. The codes are integers Z/N/N+0, a cyclic Zn, a permutation Pn, or a direct
 * sum of two or three cyclic groups. Show builds the UI tree lazily through EnsureBuilt, seeds the
 * private kind and parameter state from the current code, then syncs the dropdowns, preview and
 * layout. Dropdown callbacks update that state and the preview text. OnApply turns the state into
 * a code, checks the feature gate, calls the callback and hides the overlay. The whole hierarchy
 * is rebuilt when the permutation-hiding flag changes, because the kind option list and its index
 * mapping depend on that flag.
 */
using System;
using Assets.Scripts;
using Assets.Scripts.App;
using Assets.Scripts.Conf;
using Assets.Scripts.Scenes.ArCon.Ui;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Assets.Scripts.Scenes.ArCon
{
    /// <summary>
    /// UGUI-overlay модального окна конфигуратора числового множества.
    /// Структура — вертикальный лейаут: заголовок + строка выбора вида + строка
    /// параметров + строка предпросмотра + кнопки «Применить/Закрыть».
    /// </summary>
    public sealed class NumberSetConfiguratorPresenter
    {
        /// <summary>
        /// EnsureBuilt compares the existing root's name with this value and destroys and rebuilds
        /// any root whose name differs.
        /// </summary>
        private const string RootName = "NumberSetConfigurator_v3";
        private readonly DispatcherScript disp;

        /// <summary>
        /// Full-screen backdrop that owns the whole dialog; null means nothing is built yet, and
        /// IsOpen reads its activeSelf.
        /// </summary>
        private GameObject root;
        private RectTransform panelRt;
        private DialogLayoutMetrics dialogMetrics;
        private TMP_Dropdown kindDropdown;
        private TMP_Dropdown param1Dropdown;
        private TMP_Dropdown param2Dropdown;
        private TMP_Dropdown param3Dropdown;
        /// <summary>
        /// Template RectTransforms come from the CreateDropdown out parameters; ApplyOneDropdown
        /// resizes them to the current option count.
        /// </summary>
        private RectTransform kindDropdownTemplateRt;
        private RectTransform param1DropdownTemplateRt;
        private RectTransform param2DropdownTemplateRt;
        private RectTransform param3DropdownTemplateRt;
        private TextMeshProUGUI previewLabel;

        /// <summary>
        /// Dialog state: integerIndex means 0 = Z, 1 = N, 2 = N+0. param1..param3 hold moduli
        /// 2..16, or a degree 3..5 in param1 for permutations. The params survive kind switches, so
        /// switching back restores earlier picks.
        /// </summary>
        private Kind kind;
        private int integerIndex;
        private int param1 = 5;
        private int param2 = 5;
        private int param3 = 5;

        /// <summary>
        /// Replaced on every Show call; Hide leaves it in place.
        /// </summary>
        private Action<string> onApplied;
        /// <summary>
        /// Records which kind option layout the current root was built with; the Show comparison
        /// depends on it.
        /// </summary>
        private bool hidePermutations;

        public NumberSetConfiguratorPresenter(DispatcherScript dispatcher)
        {
            disp = dispatcher;
        }

        public bool IsOpen => root != null && root.activeSelf;

        /// <summary>
        /// <paramref name="parentOverride"/> — опциональный родительский RectTransform
        /// для оверлея. Если задан, конфигуратор показывается как вложенное
        /// подменю и будет сам вызывать Hide при клике на кнопку «Закрыть».
        /// <paramref name="hidePermutationKinds"/> — по умолчанию берётся
        /// <c>GameApp.DiagonalProduct</c>: на статическом диагональном произведении
        /// типизированные перестановки отключены и не выбираются.
        /// </summary>
        public void Show(string currentCode, Action<string> applied, RectTransform parentOverride = null, bool? hidePermutationKinds = null)
        {
            onApplied = applied;
            // Example: with no explicit argument and GameApp.DiagonalProduct true, hidePerms is
            // true. A root built with permutations visible is then destroyed, because its kind
            // dropdown has five options and direct index mapping instead of four.
            bool hidePerms = hidePermutationKinds ?? GameApp.DiagonalProduct;
            if (root != null && hidePerms != hidePermutations)
            {
                UnityEngine.Object.Destroy(root);
                root = null;
            }

            hidePermutations = hidePerms;
            // parentOverride only matters here when a new root has to be created; an existing root
            // is handled by the reparenting step below.
            EnsureBuilt(parentOverride);

            // Если был на другом родителе — переносим под нужный.
            if (parentOverride != null && root.transform.parent != parentOverride)
            {
                root.transform.SetParent(parentOverride, false);
                RectTransform rt = root.GetComponent<RectTransform>();
                rt.anchorMin = Vector2.zero;
                rt.anchorMax = Vector2.one;
                rt.offsetMin = Vector2.zero;
                rt.offsetMax = Vector2.zero;
            }
            // State must be seeded before the preview and layout steps, because both read kind and
            // the params.
            SeedFromCode(currentCode);
            RefreshParamVisibility();
            RefreshPreview();
            ApplyLayoutMetrics();
            root.SetActive(true);
            // Moving the root to the last sibling makes UGUI draw it above the other children of
            // the same parent.
            root.transform.SetAsLastSibling();
        }

        /// <summary>
        /// Only deactivates the root; the state, the callback and the built UI are kept for the
        /// next Show. The Close button calls this directly, so closing never invokes onApplied.
        /// </summary>
        public void Hide()
        {
            if (root != null)
            {
                root.SetActive(false);
            }
        }

        public void RefreshLayout()
        {
            // A closed overlay is skipped; Show applies fresh metrics anyway when it opens.
            if (!IsOpen)
            {
                return;
            }

            ApplyLayoutMetrics();
        }

        private void EnsureBuilt(RectTransform parentOverride = null)
        {
            // Clears every cached widget reference together with the root, so no field keeps
            // pointing at a component of the destroyed tree.
            if (root != null && root.name != RootName)
            {
                UnityEngine.Object.Destroy(root);
                root = null;
                kindDropdown = null;
                param1Dropdown = null;
                param2Dropdown = null;
                param3Dropdown = null;
                kindDropdownTemplateRt = null;
                param1DropdownTemplateRt = null;
                param2DropdownTemplateRt = null;
                param3DropdownTemplateRt = null;
                previewLabel = null;
                panelRt = null;
            }

            if (root != null)
            {
                return;
            }

            // Parent fallback order: the explicit override, then the canvas under the upper menu
            // controller, then the dispatcher's own transform when it is a RectTransform.
            RectTransform canvasTarget = parentOverride ?? FindCanvasRect(disp) ?? (disp != null ? disp.transform as RectTransform : null);

            root = new GameObject(RootName, typeof(RectTransform));
            RectTransform rootRt = root.GetComponent<RectTransform>();
            rootRt.SetParent(canvasTarget, false);
            rootRt.anchorMin = Vector2.zero;
            rootRt.anchorMax = Vector2.one;
            rootRt.offsetMin = Vector2.zero;
            rootRt.offsetMax = Vector2.zero;

            // 45% black backdrop; as a raycast target it swallows clicks aimed at the UI behind
            // the dialog.
            Image backdrop = root.AddComponent<Image>();
            backdrop.color = new Color(0f, 0f, 0f, 0.45f);
            backdrop.raycastTarget = true;

            GameObject panel = new GameObject("Panel", typeof(RectTransform));
            panelRt = panel.GetComponent<RectTransform>();
            panelRt.SetParent(rootRt, false);

            Image panelImg = panel.AddComponent<Image>();
            ArConUgUiStyles.ApplyPanelBackground(panelImg);

            // Metrics must be resolved before ApplyPanelWidth, which reads
            // dialogMetrics.MinimalYXRatioPercent.
            dialogMetrics = ResolveMetrics();
            ApplyPanelWidth();

            VerticalLayoutGroup vertical = panel.AddComponent<VerticalLayoutGroup>();
            vertical.padding = new RectOffset(16, 16, 16, 16);
            vertical.spacing = 10f;
            vertical.childControlWidth = true;
            vertical.childControlHeight = true;
            vertical.childForceExpandWidth = true;
            vertical.childForceExpandHeight = false;

            // The panel height follows the preferred height of its rows, while the width stays
            // with the anchors set by ApplyPanelWidth.
            ContentSizeFitter fitter = panel.AddComponent<ContentSizeFitter>();
            fitter.horizontalFit = ContentSizeFitter.FitMode.Unconstrained;
            fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            ArConUgUiDialogScaffold.CreateTitle(panel.transform, "Title", HexLocalization.Get("game.number_set.title"), dialogMetrics);
            // The creation order is the on-screen top-to-bottom order under the vertical layout
            // group.
            kindDropdown = ArConUgUiDialogScaffold.CreateDropdown(panel.transform, "KindDropdown", dialogMetrics, OnKindChanged, out kindDropdownTemplateRt, null);
            param1Dropdown = ArConUgUiDialogScaffold.CreateDropdown(panel.transform, "Param1Dropdown", dialogMetrics, OnParam1Changed, out param1DropdownTemplateRt, null);
            param2Dropdown = ArConUgUiDialogScaffold.CreateDropdown(panel.transform, "Param2Dropdown", dialogMetrics, OnParam2Changed, out param2DropdownTemplateRt, null);
            param3Dropdown = ArConUgUiDialogScaffold.CreateDropdown(panel.transform, "Param3Dropdown", dialogMetrics, OnParam3Changed, out param3DropdownTemplateRt, null);
            previewLabel = ArConUgUiDialogScaffold.CreateDimLabel(panel.transform, "Preview", "", dialogMetrics);
            previewLabel.alignment = TextAlignmentOptions.Center;
            previewLabel.color = Color.white;

            GameObject actionsRow = new GameObject("ButtonsRow", typeof(RectTransform));
            actionsRow.transform.SetParent(panel.transform, false);
            HorizontalLayoutGroup buttonsHorizontal = actionsRow.AddComponent<HorizontalLayoutGroup>();
            buttonsHorizontal.spacing = 12f;
            buttonsHorizontal.childControlWidth = true;
            buttonsHorizontal.childControlHeight = true;
            buttonsHorizontal.childForceExpandWidth = true;
            buttonsHorizontal.childForceExpandHeight = false;
            // Fixes the button row to the metric button height so the vertical group neither
            // stretches nor squeezes it.
            LayoutElement actionsLayout = actionsRow.AddComponent<LayoutElement>();
            actionsLayout.minHeight = dialogMetrics.ButtonHeight;
            actionsLayout.preferredHeight = dialogMetrics.ButtonHeight;
            actionsLayout.flexibleHeight = 0f;

            ArConUgUiDialogScaffold.CreateActionButton(actionsRow.transform, "Apply", HexLocalization.Get("game.number_set.apply"), OnApply, dialogMetrics, null);
            ArConUgUiDialogScaffold.CreateActionButton(actionsRow.transform, "Close", HexLocalization.Get("panel.close"), Hide, dialogMetrics, null);

            // All three parameter dropdowns start with Z2..Z16; RefreshParamVisibility later
            // refills param1 to suit the chosen kind.
            FillKindOptions();
            FillModulusOptions(param1Dropdown);
            FillModulusOptions(param2Dropdown);
            FillModulusOptions(param3Dropdown);

            ApplyLayoutMetrics();
            // Built hidden; only Show activates it.
            root.SetActive(false);
        }

        private void SeedFromCode(string code)
        {
            // An unparsable code falls back to plain integers Z. The params are left as they were
            // and are not clamped.
            if (!NumberSet.TryParse(code, out NumberSetSpec spec))
            {
                kind = Kind.Integers;
                integerIndex = 0;
                kindDropdown.SetValueWithoutNotify(DropdownIndexFromKind(kind));
                SyncParamDropdownsFromState();
                return;
            }

            switch (spec.Kind)
            {
                case NumberSetKind.Integers:
                    kind = Kind.Integers;
                    // Example: "N" gives 1 and "N+0" gives 2; any other integer code, such as "Z",
                    // gives 0.
                    integerIndex = spec.Code == "N" ? 1 : spec.Code == "N+0" ? 2 : 0;
                    break;
                case NumberSetKind.Cyclic:
                    kind = Kind.Cyclic;
                    // Only param1 is written, so param2 and param3 keep values from earlier
                    // sessions.
                    param1 = spec.Moduli[0];
                    break;
                case NumberSetKind.Permutation:
                    // A parsed permutation code cannot be shown in the four-option dropdown, so
                    // integers Z are selected instead.
                    if (hidePermutations)
                    {
                        // На диагональном произведении перестановки недоступны —
                        // вместо них показываем целые как дефолт.
                        kind = Kind.Integers;
                        integerIndex = 0;
                    }
                    else
                    {
                        kind = Kind.Permutation;
                        param1 = spec.PermDegree;
                    }
                    break;
                case NumberSetKind.DirectSum:
                    // Three or more moduli select the three-term sum from the first three; any
                    // moduli after the third are not kept in the dialog state.
                    if (spec.Moduli.Length >= 3)
                    {
                        kind = Kind.DirectSum3;
                        param1 = spec.Moduli[0];
                        param2 = spec.Moduli[1];
                        param3 = spec.Moduli[2];
                    }
                    else
                    {
                        kind = Kind.DirectSum2;
                        param1 = spec.Moduli[0];
                        param2 = spec.Moduli[1];
                    }
                    break;
            }

            // Brings parsed values into the dropdown ranges. For example, a parsed Z20 becomes
            // param1 = 16 and P7 becomes 5, so the index arithmetic in RefreshParamVisibility
            // stays within the options.
            ClampParamsForKind();
            kindDropdown.SetValueWithoutNotify(DropdownIndexFromKind(kind));
            SyncParamDropdownsFromState();
        }

        private void FillKindOptions()
        {
            // With permutations shown, the option order must match the Kind enum values, because
            // KindFromDropdownIndex casts the index directly. With permutations hidden there are
            // four options.
            kindDropdown.ClearOptions();
            System.Collections.Generic.List<string> opts = new System.Collections.Generic.List<string>
            {
                HexLocalization.Get("game.number_set.kind.integers"),
                HexLocalization.Get("game.number_set.kind.cyclic"),
            };
            if (!hidePermutations)
            {
                opts.Add(HexLocalization.Get("game.number_set.kind.permutation"));
            }
            opts.Add(HexLocalization.Get("game.number_set.kind.direct_sum2"));
            opts.Add(HexLocalization.Get("game.number_set.kind.direct_sum3"));
            kindDropdown.AddOptions(opts);
        }

        private Kind KindFromDropdownIndex(int index)
        {
            // Example: with permutations hidden, index 2 is DirectSum2; with them shown, index 2
            // casts to Permutation. Hidden-mode indices outside 0..3 fall back to Integers.
            if (hidePermutations)
            {
                switch (index)
                {
                    case 0: return Kind.Integers;
                    case 1: return Kind.Cyclic;
                    case 2: return Kind.DirectSum2;
                    case 3: return Kind.DirectSum3;
                    default: return Kind.Integers;
                }
            }

            return (Kind)index;
        }

        private int DropdownIndexFromKind(Kind k)
        {
            // Inverse of KindFromDropdownIndex; in hidden mode, Permutation, which has no option
            // there, maps to index 0.
            if (hidePermutations)
            {
                switch (k)
                {
                    case Kind.Integers: return 0;
                    case Kind.Cyclic: return 1;
                    case Kind.DirectSum2: return 2;
                    case Kind.DirectSum3: return 3;
                    default: return 0;
                }
            }

            return (int)k;
        }

        private static void FillModulusOptions(TMP_Dropdown dropdown)
        {
            dropdown.ClearOptions();
            System.Collections.Generic.List<string> opts = new System.Collections.Generic.List<string>();
            // Option index i stands for modulus i + 2: index 0 is Z2 and index 14 is Z16. The -2
            // and +2 offsets elsewhere rely on this.
            for (int n = 2; n <= 16; n++)
            {
                opts.Add("Z" + n);
            }
            dropdown.AddOptions(opts);
        }

        private void FillIntegerOptions(TMP_Dropdown dropdown)
        {
            dropdown.ClearOptions();
            // The option order matches integerIndex and BuildCode: 0 = Z, 1 = N, 2 = N+0.
            dropdown.AddOptions(new System.Collections.Generic.List<string> { "Z", "N", "N+0" });
        }

        private void FillPermOptions(TMP_Dropdown dropdown)
        {
            dropdown.ClearOptions();
            // Option index is degree minus 3: index 0 is P3 and index 2 is P5.
            dropdown.AddOptions(new System.Collections.Generic.List<string> { "P3", "P4", "P5" });
        }

        private void RefreshParamVisibility()
        {
            // param1Dropdown is shared by all kinds, so its option list is refilled before its
            // value is set. SetValueWithoutNotify keeps the change callbacks from writing back
            // into state. Example: Cyclic with param1 = 7 selects index 5, "Z7".
            switch (kind)
            {
                case Kind.Integers:
                    FillIntegerOptions(param1Dropdown);
                    param1Dropdown.gameObject.SetActive(true);
                    param2Dropdown.gameObject.SetActive(false);
                    param3Dropdown.gameObject.SetActive(false);
                    param1Dropdown.SetValueWithoutNotify(integerIndex);
                    break;
                case Kind.Cyclic:
                    FillModulusOptions(param1Dropdown);
                    param1Dropdown.gameObject.SetActive(true);
                    param2Dropdown.gameObject.SetActive(false);
                    param3Dropdown.gameObject.SetActive(false);
                    param1Dropdown.SetValueWithoutNotify(param1 - 2);
                    break;
                case Kind.Permutation:
                    FillPermOptions(param1Dropdown);
                    param1Dropdown.gameObject.SetActive(true);
                    param2Dropdown.gameObject.SetActive(false);
                    param3Dropdown.gameObject.SetActive(false);
                    param1Dropdown.SetValueWithoutNotify(param1 - 3);
                    break;
                case Kind.DirectSum2:
                    FillModulusOptions(param1Dropdown);
                    FillModulusOptions(param2Dropdown);
                    param1Dropdown.gameObject.SetActive(true);
                    param2Dropdown.gameObject.SetActive(true);
                    param3Dropdown.gameObject.SetActive(false);
                    param1Dropdown.SetValueWithoutNotify(param1 - 2);
                    param2Dropdown.SetValueWithoutNotify(param2 - 2);
                    break;
                case Kind.DirectSum3:
                    FillModulusOptions(param1Dropdown);
                    FillModulusOptions(param2Dropdown);
                    FillModulusOptions(param3Dropdown);
                    param1Dropdown.gameObject.SetActive(true);
                    param2Dropdown.gameObject.SetActive(true);
                    param3Dropdown.gameObject.SetActive(true);
                    param1Dropdown.SetValueWithoutNotify(param1 - 2);
                    param2Dropdown.SetValueWithoutNotify(param2 - 2);
                    param3Dropdown.SetValueWithoutNotify(param3 - 2);
                    break;
            }

            // Layout is reapplied after refilling because the dropdown template height depends on
            // the option count, for example 3 options for Z/N/N+0 against 15 for moduli.
            ApplyLayoutMetrics();
        }

        private void SyncParamDropdownsFromState()
        {
            // Seeding uses this to push the current state into the dropdowns; it refills, toggles
            // and sets them through RefreshParamVisibility.
            RefreshParamVisibility();
        }

        /// <summary>
        /// The numeric values equal the kind dropdown indices when permutations are visible.
        /// </summary>
        private enum Kind
        {
            Integers = 0,
            Cyclic = 1,
            Permutation = 2,
            DirectSum2 = 3,
            DirectSum3 = 4,
        }

        private string BuildCode()
        {
            // Example: DirectSum3 with params 2, 3 and 5 gives "Z2+Z3+Z5"; Permutation with param1
            // = 4 gives "P4".
            switch (kind)
            {
                case Kind.Integers:
                    return integerIndex == 1 ? "N" : integerIndex == 2 ? "N+0" : "Z";
                case Kind.Cyclic:
                    return "Z" + param1;
                case Kind.Permutation:
                    return "P" + param1;
                case Kind.DirectSum2:
                    return "Z" + param1 + "+Z" + param2;
                case Kind.DirectSum3:
                    return "Z" + param1 + "+Z" + param2 + "+Z" + param3;
                default:
                    return "Z";
            }
        }

        private void ClampParamsForKind()
        {
            // The ranges match the dropdown options, 2..16 for moduli and 3..5 for degrees.
            // Integers is not clamped, and integerIndex is never clamped here.
            switch (kind)
            {
                case Kind.Cyclic:
                    param1 = Mathf.Clamp(param1, 2, 16);
                    break;
                case Kind.Permutation:
                    param1 = Mathf.Clamp(param1, 3, 5);
                    break;
                case Kind.DirectSum2:
                case Kind.DirectSum3:
                    param1 = Mathf.Clamp(param1, 2, 16);
                    param2 = Mathf.Clamp(param2, 2, 16);
                    // DirectSum2 also clamps param3, so a later switch to DirectSum3 finds it
                    // within range.
                    param3 = Mathf.Clamp(param3, 2, 16);
                    break;
            }
        }

        private void ApplyPanelWidth()
        {
            if (panelRt == null)
            {
                return;
            }

            // Uses the current screen size, so repeated calls follow resolution or orientation
            // changes.
            NumberSetConfiguratorLayout.ApplyPanelAnchors(panelRt, dialogMetrics.MinimalYXRatioPercent, Screen.width, Screen.height);
        }

        private DialogLayoutMetrics ResolveMetrics()
        {
            // The null-conditional chain yields null when the dispatcher, user config or game
            // settings are missing, and the standard settings' ratio is used instead.
            float? minimalYx = disp?.MyUserConf?.MyGameSettings?.MinimalYXRatioPercent;
            return DialogLayoutMetrics.Compute(minimalYx ?? GameSettings.Standard().MinimalYXRatioPercent);
        }

        private void ApplyLayoutMetrics()
        {
            if (root == null)
            {
                return;
            }

            // Metrics are resolved again on every call, so changed settings or screen size take
            // effect whenever layout is reapplied.
            dialogMetrics = ResolveMetrics();
            if (panelRt != null)
            {
                ApplyPanelWidth();
                ArConUgUiDialogScaffold.ApplyOverlayPanelMetrics(panelRt, dialogMetrics);
            }

            ApplyOneDropdown(kindDropdown, kindDropdownTemplateRt);
            ApplyOneDropdown(param1Dropdown, param1DropdownTemplateRt);
            ApplyOneDropdown(param2Dropdown, param2DropdownTemplateRt);
            ApplyOneDropdown(param3Dropdown, param3DropdownTemplateRt);
        }

        private void ApplyOneDropdown(TMP_Dropdown dropdown, RectTransform templateRt)
        {
            if (dropdown == null)
            {
                return;
            }

            // Falls back to a count of 1 when the option list is null.
            int count = dropdown.options != null ? dropdown.options.Count : 1;
            ArConUgUiDialogScaffold.ApplyDropdownLayout(dropdown, templateRt, count, dialogMetrics);
            if (templateRt != null)
            {
                Vector2 td = templateRt.sizeDelta;
                // The template height is set after the shared scaffold layout, and the value
                // computed for this dialog's option count takes effect.
                td.y = NumberSetConfiguratorLayout.DropdownTemplateHeight(dialogMetrics, count);
                templateRt.sizeDelta = td;
            }

            // A LayoutElement is added when missing so the vertical group gives each dropdown the
            // fixed metric height.
            LayoutElement le = dropdown.GetComponent<LayoutElement>();
            if (le == null)
            {
                le = dropdown.gameObject.AddComponent<LayoutElement>();
            }

            float height = NumberSetConfiguratorLayout.DropdownHeight(dialogMetrics);
            le.minHeight = height;
            le.preferredHeight = height;
        }

        private void RefreshPreview()
        {
            if (previewLabel == null)
            {
                return;
            }

            string code = BuildCode();
            // Example: code "Z5" shows "Z5 — " followed by the display name that
            // AllowedNumbers.FormatDisplayName returns for it.
            previewLabel.text = code + " — " + AllowedNumbers.FormatDisplayName(code);
        }

        private void OnKindChanged(int index)
        {
            Kind newKind = KindFromDropdownIndex(index);
            // Any non-integer kind needs the extended feature. On refusal the dropdown snaps back
            // to the current kind without notifying, and the state is unchanged.
            if (newKind != Kind.Integers && !FeatureGate.TryUse(Feature.NumberSetsExtended, null))
            {
                kindDropdown.SetValueWithoutNotify(DropdownIndexFromKind(kind));
                return;
            }

            kind = newKind;
            // Clamping comes before the refresh so the dropdown index arithmetic sees values in
            // range for the new kind.
            ClampParamsForKind();
            RefreshParamVisibility();
            RefreshPreview();
        }

        private void OnParam1Changed(int index)
        {
            // The meaning of param1's index depends on the kind; the default branch covers both
            // direct-sum kinds, which use moduli from 2.
            switch (kind)
            {
                case Kind.Integers:
                    integerIndex = index;
                    break;
                case Kind.Cyclic:
                    param1 = index + 2;
                    break;
                case Kind.Permutation:
                    param1 = index + 3;
                    break;
                default:
                    param1 = index + 2;
                    break;
            }

            RefreshPreview();
        }

        private void OnParam2Changed(int index)
        {
            // Only visible for direct sums; index + 2 gives the modulus, so index 3 means Z5.
            param2 = index + 2;
            RefreshPreview();
        }

        private void OnParam3Changed(int index)
        {
            param3 = index + 2;
            RefreshPreview();
        }

        private void OnApply()
        {
            string code = BuildCode();
            // Basic codes apply without the gate; other codes query it on every apply. On refusal
            // the dialog stays open and the callback is not invoked.
            if (!GameSettings.IsBasicNumberSetCode(code) && !FeatureGate.TryUse(Feature.NumberSetsExtended, null))
            {
                return;
            }

            // The callback runs before Hide, so the overlay is still active while the callback
            // executes.
            onApplied?.Invoke(code);
            Hide();
        }

        private static RectTransform FindCanvasRect(DispatcherScript dispatcher)
        {
            // Returns null when either the dispatcher or its upper menu controller is missing.
            if (dispatcher?.UpperMenuControllerGO == null)
            {
                return null;
            }

            // The true argument makes the search include inactive children; when no Canvas is
            // found, the controller's own RectTransform is used.
            Canvas c = dispatcher.UpperMenuControllerGO.GetComponentInChildren<Canvas>(true);
            return c != null ? c.GetComponent<RectTransform>() : dispatcher.UpperMenuControllerGO.GetComponent<RectTransform>();
        }
    }
}
