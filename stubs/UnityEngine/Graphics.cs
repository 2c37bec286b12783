// Stand-in for Unity: the UI graphics (Graphic, Image, RawImage) and the masks. Nothing is drawn: a graphic keeps
// its colour, sprite or texture, and its rect is what the event system hit-tests.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform))]
    public abstract class Graphic : UIBehaviour
    {
        public virtual Color color { get; set; } = Color.white;
        public virtual bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => transform as RectTransform;
        public Canvas canvas => GetComponentInParent<Canvas>(true);

        internal int SortingOrder => Canvas.SortingOrderOf(transform);

        /// <summary>The point is inside this rect, inside every Mask/RectMask2D above, no CanvasGroup above blocks
        /// raycasts and no canvas above is disabled.</summary>
        internal bool IsRaycastHit(Vector2 point)
        {
            if (rectTransform == null || !rectTransform.worldRect.Contains(point) || !Canvas.IsShown(transform))
            {
                return false;
            }
            for (Transform t = transform.parent; t != null; t = t.parent)
            {
                UIBehaviour mask = (UIBehaviour)t.GetComponent<Mask>() ?? t.GetComponent<RectMask2D>();
                if (mask != null && mask.isActiveAndEnabled && t is RectTransform r && !r.worldRect.Contains(point))
                {
                    return false;
                }
            }
            return CanvasGroup.Allows(transform, g => g.blocksRaycasts);
        }
    }

    public abstract class MaskableGraphic : Graphic
    {
    }

    public class Image : MaskableGraphic, ILayoutSource
    {
        public enum Type
        {
            Simple = 0,
            Sliced = 1,
            Tiled = 2,
            Filled = 3
        }

        private float fillAmountValue = 1f;

        public Sprite sprite { get; set; }
        public Type type { get; set; }
        public bool preserveAspect { get; set; }

        public float fillAmount
        {
            get => fillAmountValue;
            set => fillAmountValue = Mathf.Clamp01(value);
        }

        int ILayoutSource.LayoutPriority => 0;
        float ILayoutSource.MinSize(int axis) => 0f;
        float ILayoutSource.PreferredSize(int axis) => sprite != null ? sprite.rect.size[axis] : 0f;
        float ILayoutSource.FlexibleSize(int axis) => -1f;
    }

    public class RawImage : MaskableGraphic, IDescribable
    {
        public Texture texture { get; set; }
        public Rect uvRect { get; set; } = new Rect(0f, 0f, 1f, 1f);

        public string Describe() => texture != null ? "texture " + texture.width + "x" + texture.height : null;
    }

    [RequireComponent(typeof(RectTransform))]
    public class Mask : UIBehaviour
    {
    }

    [RequireComponent(typeof(RectTransform))]
    public class RectMask2D : UIBehaviour
    {
    }
}
