// Stand-in for Unity: Transform (hierarchy, sibling order, positions; no rotation) and RectTransform (anchors,
// offsets, pivot; its rect follows from the parent's rect, and a RectTransform with no RectTransform parent
// spans the screen). World units of UI objects are screen pixels, origin bottom-left.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> Children = new List<Transform>();
        private Transform parentTransform;
        private Vector3 localPositionValue;

        public Transform parent => parentTransform;
        public int childCount => Children.Count;
        public Transform GetChild(int index) => Children[index];

        public virtual Vector3 localPosition
        {
            get => localPositionValue;
            set => localPositionValue = value;
        }

        public Vector3 localScale { get; set; } = Vector3.one;

        public Vector3 lossyScale => parentTransform == null ? localScale : Vector3.Scale(parentTransform.lossyScale, localScale);

        public virtual Vector3 position
        {
            get => parentTransform == null ? localPosition : parentTransform.position + Vector3.Scale(parentTransform.lossyScale, localPosition);
            set
            {
                if (parentTransform == null)
                {
                    localPosition = value;
                    return;
                }
                Vector3 scale = parentTransform.lossyScale;
                Vector3 delta = value - parentTransform.position;
                localPosition = new Vector3(Divide(delta.x, scale.x), Divide(delta.y, scale.y), Divide(delta.z, scale.z));
            }
        }

        private static float Divide(float a, float b) => b == 0 ? 0 : a / b;

        /// <summary>Finds a child by name, or a descendant by a path of names such as "a/b".</summary>
        public Transform Find(string path)
        {
            Transform current = this;
            foreach (string part in path.Split('/'))
            {
                Transform next = null;
                foreach (Transform child in current.Children)
                {
                    if (child.name == part)
                    {
                        next = child;
                        break;
                    }
                }
                if (next == null)
                {
                    return null;
                }
                current = next;
            }
            return current;
        }

        public bool IsChildOf(Transform candidate)
        {
            for (Transform t = this; t != null; t = t.parentTransform)
            {
                if (t == candidate)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>The game always keeps the local position (worldPositionStays false).</summary>
        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            // The worldPositionStays argument is ignored, so the local position is always kept,
            // unlike Unity, which with true recomputes the local position so that the world
            // position stays the same.
            SetParentQuiet(newParent);
            MonoBehaviour.RefreshTree(gameObject);
        }

        internal void SetParentQuiet(Transform newParent)
        {
            Detach();
            parentTransform = newParent;
            Siblings()?.Add(SiblingKey);
        }

        internal void Detach()
        {
            if (parentTransform != null)
            {
                parentTransform.Children.Remove(this);
            }
            else
            {
                SceneRoots.Roots.Remove(gameObject);
            }
            parentTransform = null;
        }

        private IList Siblings()
        {
            if (parentTransform != null)
            {
                return parentTransform.Children;
            }
            return gameObject.IsAsset ? null : SceneRoots.Roots;
        }

        private object SiblingKey => parentTransform != null ? this : gameObject;

        public int GetSiblingIndex() => Siblings()?.IndexOf(SiblingKey) ?? 0;

        public void SetAsLastSibling()
        {
            IList siblings = Siblings();
            siblings.Remove(SiblingKey);
            siblings.Add(SiblingKey);
        }

        public IEnumerator GetEnumerator() => Children.ToArray().GetEnumerator();

        internal void CopyLocalFrom(Transform source)
        {
            localPositionValue = source.localPositionValue;
            localScale = source.localScale;
        }

        /// <summary>A RectTransform added to a plain object takes the old Transform's place and family.</summary>
        internal void TakeOver(Transform old)
        {
            CopyLocalFrom(old);
            parentTransform = old.parentTransform;
            if (parentTransform != null)
            {
                parentTransform.Children[parentTransform.Children.IndexOf(old)] = this;
            }
            Children.AddRange(old.Children);
            foreach (Transform child in Children)
            {
                child.parentTransform = this;
            }
            old.Children.Clear();
        }

        internal override void DestroyNow()
        {
            Debug.LogError("Can't destroy Transform component of '" + name + "'. Destroy the GameObject instead.");
        }
    }

    public sealed class RectTransform : Transform
    {
        public enum Axis
        {
            Horizontal = 0,
            Vertical = 1
        }

        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);

        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set
            {
                Vector2 offset = value - offsetMin;
                sizeDelta -= offset;
                anchoredPosition += Vector2.Scale(offset, Vector2.one - pivot);
            }
        }

        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set
            {
                Vector2 offset = value - offsetMax;
                sizeDelta += offset;
                anchoredPosition += Vector2.Scale(offset, pivot);
            }
        }

        /// <summary>The rect of the parent in screen pixels: the parent RectTransform's, or the whole screen.</summary>
        private Rect ParentWorldRect =>
            parent is RectTransform p ? p.worldRect : new Rect(0, 0, Screen.width, Screen.height);

        /// <summary>This rect in screen pixels (origin bottom-left), from the parent's rect, anchors and offsets.</summary>
        public Rect worldRect
        {
            get
            {
                // Neither this object's localScale nor any ancestor's enters the rect, unlike
                // Unity, where a scaled object's world rect, corners and position shrink or grow
                // with its lossyScale.
                Rect p = ParentWorldRect;
                Vector2 min = p.position + Vector2.Scale(p.size, anchorMin) + offsetMin;
                Vector2 max = p.position + Vector2.Scale(p.size, anchorMax) + offsetMax;
                return new Rect(min, max - min);
            }
        }

        /// <summary>The rect in local space, relative to the pivot, as Unity gives it.</summary>
        public Rect rect
        {
            get
            {
                Rect w = worldRect;
                return new Rect(-pivot.x * w.width, -pivot.y * w.height, w.width, w.height);
            }
        }

        public override Vector3 position
        {
            get
            {
                Rect w = worldRect;
                return new Vector3(w.x + w.width * pivot.x, w.y + w.height * pivot.y, base.localPosition.z);
            }
            set
            {
                Vector3 delta = value - position;
                anchoredPosition += new Vector2(delta.x, delta.y);
                base.localPosition = new Vector3(0, 0, value.z);
            }
        }

        public override Vector3 localPosition
        {
            get
            {
                // The world difference from the parent's position is not divided by the parent's
                // scale, unlike Unity, whose localPosition is in the parent's scaled space. The
                // two agree only when every ancestor's scale is one.
                Vector3 origin = parent != null ? parent.position : Vector3.zero;
                Vector3 world = position;
                return new Vector3(world.x - origin.x, world.y - origin.y, base.localPosition.z);
            }
            set
            {
                Vector3 origin = parent != null ? parent.position : Vector3.zero;
                position = origin + value;
            }
        }

        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            int i = (int)axis;
            Vector2 parentSize = ParentWorldRect.size;
            Vector2 delta = sizeDelta;
            delta[i] = size - parentSize[i] * (anchorMax[i] - anchorMin[i]);
            sizeDelta = delta;
        }

        /// <summary>Fills the four corners in world (screen) space: bottom-left, top-left, top-right, bottom-right.</summary>
        public void GetWorldCorners(Vector3[] corners)
        {
            Rect w = worldRect;
            // The corners here always have z 0, whereas Unity gives them the object's world z.
            corners[0] = new Vector3(w.xMin, w.yMin, 0);
            corners[1] = new Vector3(w.xMin, w.yMax, 0);
            corners[2] = new Vector3(w.xMax, w.yMax, 0);
            corners[3] = new Vector3(w.xMax, w.yMin, 0);
        }
    }
}

