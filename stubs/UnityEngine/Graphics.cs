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

        internal int SortingOrder => Canvas.SortingOrderOf(transform);

        /// <summary>The point is inside this rect and inside every Mask/RectMask2D above, and no canvas above is
        /// disabled.</summary>
        internal bool IsRaycastHit(Vector2 point)
        {
            if (!rectTransform.worldRect.Contains(point) || !Canvas.IsShown(transform))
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
            return true;
        }
    }

    public abstract class MaskableGraphic : Graphic
    {
    }

    public class Image : MaskableGraphic, ILayoutSource
    {
        public enum Type
        {
            Simple = 0
        }

        public Sprite sprite { get; set; }
        public Type type { get; set; }
        public bool preserveAspect { get; set; }

        int ILayoutSource.LayoutPriority => 0;
        float ILayoutSource.MinSize(int axis) => 0f;
        float ILayoutSource.PreferredSize(int axis) => sprite != null ? sprite.rect.size[axis] : 0f;
        float ILayoutSource.FlexibleSize(int axis) => -1f;
    }

    public class RawImage : MaskableGraphic, IDescribable
    {
        public Texture texture { get; set; }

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
