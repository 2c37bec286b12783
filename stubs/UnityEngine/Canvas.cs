// Stand-in for Unity: canvases and what sits on them (Canvas, CanvasGroup, CanvasRenderer, CanvasScaler,
// GraphicRaycaster, RectTransformUtility, TextAnchor, RectOffset). Nothing is scaled: a root canvas spans the screen,
// one UI unit is one screen pixel (origin bottom-left), and there is no camera.
using System;
using UnityEngine.EventSystems;

namespace UnityEngine
{
    public enum RenderMode
    {
        ScreenSpaceOverlay = 0,
        WorldSpace = 2
    }

    [Flags]
    public enum AdditionalCanvasShaderChannels
    {
        TexCoord1 = 1,
        Normal = 8,
        Tangent = 16
    }

    public enum TextAnchor
    {
        UpperLeft = 0,
        UpperCenter = 1,
        UpperRight = 2,
        MiddleLeft = 3,
        MiddleCenter = 4,
        MiddleRight = 5,
        LowerLeft = 6,
        LowerCenter = 7,
        LowerRight = 8
    }

    public class RectOffset
    {
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }

        public int left { get; set; }
        public int right { get; set; }
        public int top { get; set; }
        public int bottom { get; set; }
        public int horizontal => left + right;
        public int vertical => top + bottom;
    }

    /// <summary>A root canvas (no canvas above it) that is not world-space is laid over the whole screen each frame.
    /// A disabled canvas hides its objects: they get no clicks and the player's dump leaves them out.</summary>
    [RequireComponent(typeof(RectTransform))]
    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
        public bool overrideSorting { get; set; }
        public AdditionalCanvasShaderChannels additionalShaderChannels { get; set; }

        /// <summary>Always 1: the stand-in does not scale canvases.</summary>
        public float scaleFactor => 1f;

        internal bool isRootCanvas => transform.parent == null || transform.parent.GetComponentInParent<Canvas>(true) == null;

        /// <summary>Lays out every canvas now (as Unity does before rendering).</summary>
        public static void ForceUpdateCanvases() => UI.UiLayout.UpdateAll();

        /// <summary>The sorting order that governs an object: that of the nearest canvas above it that is a root
        /// canvas or overrides sorting.</summary>
        internal static int SortingOrderOf(Transform t)
        {
            for (; t != null; t = t.parent)
            {
                Canvas canvas = t.GetComponent<Canvas>();
                if (canvas != null && (canvas.overrideSorting || canvas.isRootCanvas))
                {
                    return canvas.sortingOrder;
                }
            }
            return 0;
        }

        /// <summary>False when a disabled canvas sits on the object or above it.</summary>
        internal static bool IsShown(Transform t)
        {
            for (; t != null; t = t.parent)
            {
                Canvas canvas = t.GetComponent<Canvas>();
                if (canvas != null && !canvas.enabled)
                {
                    return false;
                }
            }
            return true;
        }
    }

    /// <summary>The game only sets its alpha: it blocks no clicks.</summary>
    public sealed class CanvasGroup : Behaviour, IDescribable
    {
        public float alpha { get; set; } = 1f;

        public string Describe() => alpha < 1f ? "alpha " + alpha.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) : "";
    }

    public sealed class CanvasRenderer : Component
    {
    }

    public static class RectTransformUtility
    {
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam) =>
            rect.worldRect.Contains(screenPoint);

        /// <summary>The screen point relative to the rect's pivot.</summary>
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            localPoint = screenPoint - (Vector2)rect.position;
            return true;
        }

        /// <summary>The bounds of the child's rect and its active descendants' rects, relative to the root's pivot.</summary>
        public static Bounds CalculateRelativeRectTransformBounds(Transform root, Transform child)
        {
            RectTransform[] rects = child.GetComponentsInChildren<RectTransform>();
            if (rects.Length == 0)
            {
                return new Bounds(Vector3.zero, Vector3.zero);
            }
            Vector3 origin = root.position;
            var corners = new Vector3[4];
            rects[0].GetWorldCorners(corners);
            var bounds = new Bounds(corners[0] - origin, Vector3.zero);
            foreach (RectTransform rect in rects)
            {
                rect.GetWorldCorners(corners);
                foreach (Vector3 corner in corners)
                {
                    bounds.Encapsulate(corner - origin);
                }
            }
            return bounds;
        }
    }
}

namespace UnityEngine.UI
{
    public class CanvasScaler : UIBehaviour
    {
        public enum ScaleMode
        {
            ScaleWithScreenSize = 1
        }

        public ScaleMode uiScaleMode { get; set; }
        public Vector2 referenceResolution { get; set; }
        public float matchWidthOrHeight { get; set; }
    }

    /// <summary>Kept for the game's set-up; the event system hit-tests every canvas (see EventSystem.RaycastAll).</summary>
    public class GraphicRaycaster : UIBehaviour
    {
    }
}
