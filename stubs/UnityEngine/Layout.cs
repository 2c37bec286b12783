// Stand-in for Unity: the UI auto-layout (LayoutElement, Horizontal/VerticalLayoutGroup, ContentSizeFitter,
// LayoutRebuilder). A plain version of Unity's layout pass runs at the start of each frame (before Update) over every
// root canvas, and on Canvas.ForceUpdateCanvases / LayoutRebuilder.ForceRebuildLayoutImmediate: first widths, then
// heights, parents before children. Sizes come from LayoutElement values, texts (estimated from length and font
// size), image sprites and nested groups, with Unity's rules for priority, min/preferred/flexible sizes, padding,
// spacing and alignment.
using System;
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    /// <summary>What a component tells the layout about its object; -1 means "no value".</summary>
    internal interface ILayoutSource
    {
        int LayoutPriority { get; }
        float MinSize(int axis);
        float PreferredSize(int axis);
        float FlexibleSize(int axis);
    }

    public class LayoutElement : UIBehaviour, ILayoutSource
    {
        public bool ignoreLayout { get; set; }
        public float minWidth { get; set; } = -1f;
        public float minHeight { get; set; } = -1f;
        public float preferredWidth { get; set; } = -1f;
        public float preferredHeight { get; set; } = -1f;
        public float flexibleWidth { get; set; } = -1f;
        public float flexibleHeight { get; set; } = -1f;

        /// <summary>
        /// Unity's LayoutElement has a settable layoutPriority that defaults to 1, while this stub
        /// always reports 1.
        /// </summary>
        int ILayoutSource.LayoutPriority => 1;
        float ILayoutSource.MinSize(int axis) => axis == 0 ? minWidth : minHeight;
        float ILayoutSource.PreferredSize(int axis) => axis == 0 ? preferredWidth : preferredHeight;
        float ILayoutSource.FlexibleSize(int axis) => axis == 0 ? flexibleWidth : flexibleHeight;
    }

    [RequireComponent(typeof(RectTransform))]
    public abstract class LayoutGroup : UIBehaviour, ILayoutSource
    {
        public RectOffset padding { get; set; } = new RectOffset();
        public TextAnchor childAlignment { get; set; }

        int ILayoutSource.LayoutPriority => 0;
        float ILayoutSource.MinSize(int axis) => Calc(axis).min;
        float ILayoutSource.PreferredSize(int axis) => Calc(axis).preferred;
        float ILayoutSource.FlexibleSize(int axis) => Calc(axis).flexible;

        internal abstract (float min, float preferred, float flexible) Calc(int axis);
        internal abstract void SetChildrenAlongAxis(int axis);

        /// <summary>The active child rects that take part in the layout.</summary>
        protected List<RectTransform> LayoutChildren()
        {
            var children = new List<RectTransform>();
            foreach (Transform child in transform)
            {
                LayoutElement element = child.GetComponent<LayoutElement>();
                if (child is RectTransform rect && child.gameObject.activeInHierarchy
                    && !(element != null && element.isActiveAndEnabled && element.ignoreLayout))
                {
                    children.Add(rect);
                }
            }
            return children;
        }

        protected float PaddingAlong(int axis) => axis == 0 ? padding.horizontal : padding.vertical;

        protected float AlignmentOnAxis(int axis) => axis == 0 ? (int)childAlignment % 3 * 0.5f : (int)childAlignment / 3 * 0.5f;

        protected float GetStartOffset(int axis, float requiredSpaceWithoutPadding)
        {
            float surplus = ((RectTransform)transform).rect.size[axis] - (requiredSpaceWithoutPadding + PaddingAlong(axis));
            return (axis == 0 ? padding.left : padding.top) + surplus * AlignmentOnAxis(axis);
        }

        /// <summary>Places a child from the top-left corner of this rect (and sizes it when a size is given).</summary>
        protected static void SetChildAlongAxis(RectTransform child, int axis, float pos, float? size = null)
        {
            child.anchorMin = new Vector2(0f, 1f);
            child.anchorMax = new Vector2(0f, 1f);
            Vector2 sizeDelta = child.sizeDelta;
            if (size.HasValue)
            {
                sizeDelta[axis] = size.Value;
                child.sizeDelta = sizeDelta;
            }
            Vector2 anchored = child.anchoredPosition;
            anchored[axis] = axis == 0
                ? pos + sizeDelta[axis] * child.pivot[axis]
                : -pos - sizeDelta[axis] * (1f - child.pivot[axis]);
            child.anchoredPosition = anchored;
        }
    }

    public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        public float spacing { get; set; }
        public bool childForceExpandWidth { get; set; } = true;
        public bool childForceExpandHeight { get; set; } = true;
        public bool childControlWidth { get; set; } = true;
        public bool childControlHeight { get; set; } = true;
        public bool reverseArrangement { get; set; }

        internal abstract bool IsVertical { get; }

        private bool Controls(int axis) => axis == 0 ? childControlWidth : childControlHeight;
        private bool Expands(int axis) => axis == 0 ? childForceExpandWidth : childForceExpandHeight;

        /// <summary>
        /// Child scale plays no part here, because Unity's childScaleWidth and childScaleHeight
        /// options are absent, so children are laid out as Unity does with both left false and
        /// their localScale ignored.
        /// </summary>
        private (float min, float preferred, float flexible) ChildSizes(RectTransform child, int axis)
        {
            float min, preferred, flexible;
            if (Controls(axis))
            {
                (min, preferred, flexible) = UiLayout.Sizes(child, axis);
            }
            else
            {
                min = preferred = child.sizeDelta[axis];
                flexible = 0f;
            }
            return (min, preferred, Expands(axis) ? Math.Max(flexible, 1f) : flexible);
        }

        internal override (float min, float preferred, float flexible) Calc(int axis)
        {
            float pad = PaddingAlong(axis);
            float totalMin = pad, totalPreferred = pad, totalFlexible = 0f;
            bool alongMain = (axis == 1) == IsVertical;
            List<RectTransform> children = LayoutChildren();
            foreach (RectTransform child in children)
            {
                (float min, float preferred, float flexible) = ChildSizes(child, axis);
                if (alongMain)
                {
                    totalMin += min + spacing;
                    totalPreferred += preferred + spacing;
                    totalFlexible += flexible;
                }
                else
                {
                    totalMin = Math.Max(min + pad, totalMin);
                    totalPreferred = Math.Max(preferred + pad, totalPreferred);
                    totalFlexible = Math.Max(flexible, totalFlexible);
                }
            }
            if (alongMain && children.Count > 0)
            {
                totalMin -= spacing;
                totalPreferred -= spacing;
            }
            return (totalMin, Math.Max(totalMin, totalPreferred), totalFlexible);
        }

        internal override void SetChildrenAlongAxis(int axis)
        {
            float size = ((RectTransform)transform).rect.size[axis];
            float alignment = AlignmentOnAxis(axis);
            List<RectTransform> children = LayoutChildren();
            if ((axis == 1) != IsVertical)
            {
                float innerSize = size - PaddingAlong(axis);
                foreach (RectTransform child in children)
                {
                    (float min, float preferred, float flexible) = ChildSizes(child, axis);
                    float required = Mathf.Clamp(innerSize, min, flexible > 0f ? size : preferred);
                    float start = GetStartOffset(axis, required);
                    if (Controls(axis))
                    {
                        SetChildAlongAxis(child, axis, start, required);
                    }
                    else
                    {
                        SetChildAlongAxis(child, axis, start + (required - child.sizeDelta[axis]) * alignment);
                    }
                }
                return;
            }
            if (reverseArrangement)
            {
                children.Reverse();
            }
            (float totalMin, float totalPreferred, float totalFlexible) = Calc(axis);
            float pos = axis == 0 ? padding.left : padding.top;
            float flexibleMultiplier = 0f;
            float surplus = size - totalPreferred;
            if (surplus > 0f)
            {
                if (totalFlexible == 0f)
                {
                    pos = GetStartOffset(axis, totalPreferred - PaddingAlong(axis));
                }
                else
                {
                    flexibleMultiplier = surplus / totalFlexible;
                }
            }
            float minMaxLerp = totalMin != totalPreferred ? Mathf.Clamp01((size - totalMin) / (totalPreferred - totalMin)) : 0f;
            foreach (RectTransform child in children)
            {
                (float min, float preferred, float flexible) = ChildSizes(child, axis);
                float childSize = Mathf.Lerp(min, preferred, minMaxLerp) + flexible * flexibleMultiplier;
                if (Controls(axis))
                {
                    SetChildAlongAxis(child, axis, pos, childSize);
                }
                else
                {
                    SetChildAlongAxis(child, axis, pos + (childSize - child.sizeDelta[axis]) * alignment);
                }
                pos += childSize + spacing;
            }
        }
    }

    public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
        internal override bool IsVertical => false;
    }

    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
        internal override bool IsVertical => true;
    }

    [RequireComponent(typeof(RectTransform))]
    public class ContentSizeFitter : UIBehaviour
    {
        public enum FitMode
        {
            Unconstrained = 0,
            PreferredSize = 2
        }

        public FitMode horizontalFit { get; set; }
        public FitMode verticalFit { get; set; }
    }

    public static class LayoutRebuilder
    {
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot) => UiLayout.Rebuild(layoutRoot);

        /// <summary>The next frame's layout pass lays it out.</summary>
        public static void MarkLayoutForRebuild(RectTransform rect)
        {
        }
    }

    internal static class UiLayout
    {
        /// <summary>Spreads every root canvas over the screen, then lays out its tree.</summary>
        internal static void UpdateAll()
        {
            foreach (GameObject root in SceneRoots.Snapshot())
            {
                foreach (Canvas canvas in root.GetComponentsInChildren<Canvas>())
                {
                    if (canvas.isRootCanvas && canvas.renderMode != RenderMode.WorldSpace && canvas.transform is RectTransform rect)
                    {
                        rect.anchorMin = Vector2.zero;
                        rect.anchorMax = Vector2.one;
                        rect.anchoredPosition = Vector2.zero;
                        rect.sizeDelta = Vector2.zero;
                        Rebuild(rect);
                    }
                }
            }
        }

        /// <summary>Sizes found in the current axis pass: as in Unity, each object's sizes are computed once, before
        /// anything is placed along that axis.</summary>
        private static Dictionary<(RectTransform, int), (float, float, float)> sizes;

        internal static void Rebuild(RectTransform root)
        {
            if (root == null)
            {
                return;
            }
            for (int axis = 0; axis < 2; axis++)
            {
                sizes = new Dictionary<(RectTransform, int), (float, float, float)>();
                Visit(root, axis);
            }
            sizes = null;
        }

        /// <summary>Sizes a fitted object, places a group's children, then goes down the tree.</summary>
        private static void Visit(Transform t, int axis)
        {
            if (!t.gameObject.activeInHierarchy)
            {
                return;
            }
            if (t is RectTransform rect)
            {
                ContentSizeFitter fitter = t.GetComponent<ContentSizeFitter>();
                ContentSizeFitter.FitMode fit = fitter == null || !fitter.enabled
                    ? ContentSizeFitter.FitMode.Unconstrained
                    : axis == 0 ? fitter.horizontalFit : fitter.verticalFit;
                if (fit == ContentSizeFitter.FitMode.PreferredSize)
                {
                    rect.SetSizeWithCurrentAnchors((RectTransform.Axis)axis, Sizes(rect, axis).preferred);
                }
                LayoutGroup group = t.GetComponent<LayoutGroup>();
                if (group != null && group.enabled)
                {
                    group.SetChildrenAlongAxis(axis);
                }
            }
            foreach (Transform child in t)
            {
                Visit(child, axis);
            }
        }

        /// <summary>The object's min, preferred (at least min) and flexible size along an axis.</summary>
        internal static (float min, float preferred, float flexible) Sizes(RectTransform rect, int axis)
        {
            if (sizes != null && sizes.TryGetValue((rect, axis), out (float, float, float) known))
            {
                return known;
            }
            float min = Property(rect, s => s.MinSize(axis), 0f);
            (float, float, float) found = (min, Math.Max(min, Property(rect, s => s.PreferredSize(axis), 0f)), Property(rect, s => s.FlexibleSize(axis), 0f));
            if (sizes != null)
            {
                sizes[(rect, axis)] = found;
            }
            return found;
        }

        /// <summary>Unity's rule: among the enabled sources with a value (not negative), the highest priority wins,
        /// and the largest value among equals.</summary>
        private static float Property(RectTransform rect, Func<ILayoutSource, float> value, float fallback)
        {
            int bestPriority = int.MinValue;
            float result = fallback;
            foreach (Component c in rect.gameObject.Components)
            {
                if (!(c is ILayoutSource source) || !(c is Behaviour b) || !b.enabled)
                {
                    continue;
                }
                float v = value(source);
                if (v < 0f)
                {
                    continue;
                }
                if (source.LayoutPriority > bestPriority)
                {
                    bestPriority = source.LayoutPriority;
                    result = v;
                }
                else if (source.LayoutPriority == bestPriority && v > result)
                {
                    result = v;
                }
            }
            return result;
        }
    }
}
