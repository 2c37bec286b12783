namespace Assets.Scripts.Scenes.ArCon.Ui
{
    using TMPro;
    using UnityEngine;
    using UnityEngine.UI;

    /// <summary>Widgets shared by the start-up overlays.</summary>
    public static class ArConOverlayWidgets
    {
        /// <summary>
        /// A long wrapped text ("Body") in a scroll area that takes the free height of the overlay's vertical layout.
        /// </summary>
        public static TextMeshProUGUI CreateScrollableBody(Transform parent, DialogLayoutMetrics metrics, ArConDialogInputScope scope)
        {
            GameObject host = new GameObject("BodyScroll", typeof(RectTransform));
            host.transform.SetParent(parent, false);
            LayoutElement hostLayout = host.AddComponent<LayoutElement>();
            // At least three label rows high; flexibleHeight takes the rest of the overlay's
            // height.
            hostLayout.minHeight = metrics.LabelRowHeight * 3f;
            hostLayout.flexibleHeight = 1f;
            ArConUgUiDialogScaffold.ScrollAreaResult scroll = ArConUgUiDialogScaffold.CreateScrollArea(
                host.transform, metrics, "Scroll", false, scope);
            // Drops the scroll area's default panel padding so the text lines up with the
            // overlay's own padding.
            scroll.Content.GetComponent<VerticalLayoutGroup>().padding = new RectOffset();

            TextMeshProUGUI body = ArConUgUiDialogScaffold.CreateLabel(
                scroll.Content, "Body", metrics, alignment: TextAlignmentOptions.TopLeft);
            ArConUgUiStyles.SetWordWrapping(body, true);
            return body;
        }

        /// <summary>After a text change: lays the body's scroll content out again now (else at the next frame).</summary>
        public static void RefreshScrollableBody(TMP_Text body, bool rebuildLayout = false)
        {
            ScrollRect scrollRect = body != null ? body.GetComponentInParent<ScrollRect>() : null;
            if (scrollRect == null)
                return;
            // An immediate rebuild lets the caller read the new content size in the same frame.
            if (rebuildLayout)
                LayoutRebuilder.ForceRebuildLayoutImmediate(scrollRect.content);
            else
                LayoutRebuilder.MarkLayoutForRebuild(scrollRect.content);
        }
    }
}
