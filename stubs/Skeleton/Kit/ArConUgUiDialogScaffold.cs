// SKELETON (issue 6): compiles the callers; real behaviour pending.
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Assets.Scripts.Scenes.ArCon.Ui
{
    /// <summary>Builds the game's dialogs with uGUI: overlay canvas, panel, scroll area, titles, labels, buttons, fields.</summary>
    public static class ArConUgUiDialogScaffold
    {
        public sealed class ScrollAreaResult
        {
            public RectTransform ScrollRoot;
            public ScrollRect ScrollRect;
            public RectTransform Content;
        }

        public sealed class InsetScrollListResult
        {
            public RectTransform Root;
            public ScrollRect ScrollRect;
            public RectTransform Content;
        }

        public sealed class RadioRowResult
        {
            public Toggle Toggle;
            public TextMeshProUGUI Label;
        }

        public static void EnsureOverlayCanvas(MonoBehaviour host, int sortingOrder)
        {
            if (host.GetComponent<Canvas>() == null)
            {
                host.gameObject.AddComponent<Canvas>();
            }
        }

        public static RectTransform CreatePanelRoot(Transform parent, string name)
        {
            return EmptyChild(parent, name);
        }

        public static ArConDialogInputScope EnsureInputScope(RectTransform root)
        {
            return ArConDialogInputScope.Attach(root);
        }

        public static ScrollAreaResult CreateScrollArea(RectTransform parent, DialogLayoutMetrics metrics, string name, bool setupInputModule, ArConDialogInputScope inputScope)
        {
            RectTransform root = EmptyChild(parent, name);
            return new ScrollAreaResult { ScrollRoot = root, ScrollRect = root.gameObject.AddComponent<ScrollRect>(), Content = EmptyChild(root, "Content") };
        }

        public static InsetScrollListResult CreateInsetScrollList(Transform parent, string name, DialogLayoutMetrics metrics, ArConDialogInputScope inputScope)
        {
            RectTransform root = EmptyChild(parent, name);
            return new InsetScrollListResult { Root = root, ScrollRect = root.gameObject.AddComponent<ScrollRect>(), Content = EmptyChild(root, "Content") };
        }

        public static void SetInsetScrollListHeight(InsetScrollListResult list, float height)
        {
        }

        public static void ApplyDialogMetrics(RectTransform content, DialogLayoutMetrics metrics)
        {
        }

        public static void ApplyOverlayPanelMetrics(RectTransform panel, DialogLayoutMetrics metrics)
        {
        }

        public static TextMeshProUGUI CreateTitle(Transform parent, string name, string text, DialogLayoutMetrics metrics)
        {
            return EmptyChild(parent, name).gameObject.AddComponent<TextMeshProUGUI>();
        }

        public static TextMeshProUGUI CreateLabel(Transform parent, string name, DialogLayoutMetrics metrics, FontStyles fontStyle = FontStyles.Normal, TextAlignmentOptions alignment = TextAlignmentOptions.Left)
        {
            return EmptyChild(parent, name).gameObject.AddComponent<TextMeshProUGUI>();
        }

        public static TextMeshProUGUI CreateDimLabel(Transform parent, string name, string text, DialogLayoutMetrics metrics)
        {
            return EmptyChild(parent, name).gameObject.AddComponent<TextMeshProUGUI>();
        }

        public static GameObject CreateVerticalSection(Transform parent, string name, DialogLayoutMetrics metrics, TextAnchor alignment)
        {
            return EmptyChild(parent, name).gameObject;
        }

        public static RectTransform CreateHorizontalRow(Transform parent, string name, DialogLayoutMetrics metrics)
        {
            return EmptyChild(parent, name);
        }

        public static Button CreateActionButton(Transform parent, string name, Action onClick, DialogLayoutMetrics metrics, ArConDialogInputScope inputScope)
        {
            return EmptyButton(parent, name);
        }

        public static Button CreateActionButton(Transform parent, string name, string label, Action onClick, DialogLayoutMetrics metrics, ArConDialogInputScope inputScope)
        {
            return EmptyButton(parent, name);
        }

        public static void SetButtonLabel(Button button, string label)
        {
        }

        public static void RegisterFocusable(ArConDialogInputScope inputScope, Selectable selectable)
        {
        }

        public static TMP_InputField CreateTextFieldRow(Transform parent, string name, DialogLayoutMetrics metrics, ArConDialogInputScope inputScope)
        {
            return EmptyChild(parent, name).gameObject.AddComponent<TMP_InputField>();
        }

        public static (TextMeshProUGUI label, TMP_InputField field) CreateIntegerField(Transform parent, string name, DialogLayoutMetrics metrics, Action<string> onEndEdit, ArConDialogInputScope inputScope)
        {
            return (EmptyChild(parent, name + "Label").gameObject.AddComponent<TextMeshProUGUI>(),
                EmptyChild(parent, name).gameObject.AddComponent<TMP_InputField>());
        }

        public static (TextMeshProUGUI label, Slider slider, TextMeshProUGUI valueLabel) CreatePercentSlider(Transform parent, string name, DialogLayoutMetrics metrics, Action<float> onChanged, ArConDialogInputScope inputScope)
        {
            return (EmptyChild(parent, name + "Label").gameObject.AddComponent<TextMeshProUGUI>(),
                EmptyChild(parent, name).gameObject.AddComponent<Slider>(),
                EmptyChild(parent, name + "Value").gameObject.AddComponent<TextMeshProUGUI>());
        }

        public static TMP_Dropdown CreateDropdown(Transform parent, string name, DialogLayoutMetrics metrics, Action<int> onChanged, out RectTransform template, ArConDialogInputScope inputScope)
        {
            template = null;
            return EmptyChild(parent, name).gameObject.AddComponent<TMP_Dropdown>();
        }

        public static void ApplyDropdownLayout(TMP_Dropdown dropdown, RectTransform template, int visibleRows, DialogLayoutMetrics metrics)
        {
        }

        public static RadioRowResult CreateRadioRow(RectTransform row, string name, string label, ToggleGroup group, DialogLayoutMetrics metrics, ArConDialogInputScope inputScope)
        {
            return new RadioRowResult
            {
                Toggle = EmptyChild(row, name).gameObject.AddComponent<Toggle>(),
                Label = EmptyChild(row, name + "Label").gameObject.AddComponent<TextMeshProUGUI>()
            };
        }

        /// <summary>A button with its layout element and nothing else, standing in until the kit is written.</summary>
        private static Button EmptyButton(Transform parent, string name)
        {
            GameObject go = EmptyChild(parent, name).gameObject;
            go.AddComponent<LayoutElement>();
            return go.AddComponent<Button>();
        }

        /// <summary>An empty UI object under the parent, standing in for the built element until the kit is written.</summary>
        private static RectTransform EmptyChild(Transform parent, string name)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            return (RectTransform)go.transform;
        }
    }
}
