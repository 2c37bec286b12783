// SKELETON (issue 6): compiles the callers; real behaviour pending.
using TMPro;
using UnityEngine;

namespace Assets.Scripts.Scenes.ArCon.Ui
{
    /// <summary>Widgets shared by the full-screen overlays.</summary>
    public static class ArConOverlayWidgets
    {
        public static TextMeshProUGUI CreateScrollableBody(Transform parent, DialogLayoutMetrics metrics, ArConDialogInputScope inputScope)
        {
            var go = new GameObject("Body", typeof(RectTransform));
            go.transform.SetParent(parent, false);
            return go.AddComponent<TextMeshProUGUI>();
        }

        public static void RefreshScrollableBody(TextMeshProUGUI body, bool rebuildLayout)
        {
        }
    }
}
