/*
 * Shows a translucent frame around a selectable while the event system has it selected, and hides
 * it on deselect or when the component is disabled. The frame is built on the first select and
 * then reused by switching it on and off. Ensure adds the component to a selectable only if it has
 * none yet.
 */
namespace Assets.Scripts.Scenes.ArCon.Ui
{
    using UnityEngine;
    using UnityEngine.EventSystems;
    using UnityEngine.UI;

    /// <summary>
    /// Keyboard focus marker: a translucent frame ("FocusRing") over a selectable while it is selected.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class ArConSelectableFocusRing : MonoBehaviour, ISelectHandler, IDeselectHandler
    {
        /// <summary>
        /// How far the frame reaches past the selectable's rect on each side, in canvas units.
        /// </summary>
        private const float Width = 4f;

        private GameObject ring;

        public static void Ensure(Selectable selectable)
        {
            if (selectable.GetComponent<ArConSelectableFocusRing>() == null)
                selectable.gameObject.AddComponent<ArConSelectableFocusRing>();
        }

        public void OnSelect(BaseEventData eventData)
        {
            // Built on first selection only; later selections just reactivate the same child
            // object.
            if (ring == null)
            {
                ring = new GameObject("FocusRing", typeof(RectTransform));
                RectTransform rt = ring.GetComponent<RectTransform>();
                rt.SetParent(transform, false);
                rt.anchorMin = Vector2.zero;
                rt.anchorMax = Vector2.one;
                // Negative min and positive max offsets push the edges outward: with Width 4, a
                // 200 x 80 button gets a 208 x 88 frame.
                rt.offsetMin = new Vector2(-Width, -Width);
                rt.offsetMax = new Vector2(Width, Width);
                // Keeps a layout group on the selectable from sizing or placing the frame as one
                // of its children.
                ring.AddComponent<LayoutElement>().ignoreLayout = true;
                Image frame = ring.AddComponent<Image>();
                Color color = ArConUiTheme.ButtonBackgroundHover;
                frame.color = new Color(color.r, color.g, color.b, 0.35f);
                // Taps pass through the frame to the selectable under it.
                frame.raycastTarget = false;
            }
            ring.SetActive(true);
        }

        public void OnDeselect(BaseEventData eventData)
        {
            if (ring != null)
                ring.SetActive(false);
        }

        /// <summary>
        /// Deactivating here keeps the frame from showing again when the object is re-enabled
        /// without being selected.
        /// </summary>
        private void OnDisable()
        {
            if (ring != null)
                ring.SetActive(false);
        }
    }
}
