// Stand-in for Unity: GameObject, Component and Behaviour. A GameObject holds an ordered component list whose
// first entry is its Transform (a RectTransform for UI objects); MonoBehaviour messages follow activation.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal readonly List<Component> ComponentList = new List<Component>();
        private bool activeSelfValue = true;

        public GameObject(string name) : this(name, Type.EmptyTypes) { }

        public GameObject(string name, params Type[] components) : this(name, false)
        {
            foreach (Type type in components)
            {
                AddComponent(type);
            }
        }

        /// <summary>An asset (a loaded prefab) sits outside the scene: it gets no messages until instantiated.</summary>
        internal GameObject(string name, bool isAsset)
        {
            this.name = name;
            IsAsset = isAsset;
            SetTransform(new Transform());
            if (!isAsset)
            {
                SceneRoots.Roots.Add(this);
            }
        }

        internal bool IsAsset { get; }

        /// <summary>The components in order, the Transform first (for the UI stand-in and the player's dump).</summary>
        public IReadOnlyList<Component> Components => ComponentList;

        public Transform transform { get; private set; }
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        public bool activeSelf => activeSelfValue;

        public bool activeInHierarchy =>
            !IsDestroyed && !IsAsset && activeSelfValue && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (value == activeSelfValue || IsDestroyed)
            {
                return;
            }
            activeSelfValue = value;
            MonoBehaviour.RefreshTree(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        internal Component AddComponent(Type type)
        {
            if (typeof(Transform).IsAssignableFrom(type))
            {
                if (type == typeof(RectTransform) && !(transform is RectTransform))
                {
                    var rect = new RectTransform();
                    rect.TakeOver(transform);
                    SetTransform(rect);
                }
                return transform;
            }
            // Only the first type named by each RequireComponent is added in this stub, whereas
            // Unity's RequireComponent can name up to three types (m_Type0 to m_Type2) and adds
            // every one that is missing.
            foreach (RequireComponent required in type.GetCustomAttributes<RequireComponent>(true))
            {
                if (GetComponent(required.m_Type0) == null)
                {
                    AddComponent(required.m_Type0);
                }
            }
            if (type.GetCustomAttribute<DisallowMultipleComponent>() != null && GetComponent(type) != null)
            {
                Debug.LogWarning("Can't add component '" + type.Name + "' to " + name + " because it already has one.");
                return null;
            }
            var component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            ComponentList.Add(component);
            if (component is MonoBehaviour behaviour)
            {
                behaviour.Refresh();
            }
            return component;
        }

        private void SetTransform(Transform t)
        {
            t.gameObject = this;
            if (transform != null)
            {
                transform.IsDestroyed = true;
                ComponentList[0] = t;
            }
            else
            {
                ComponentList.Insert(0, t);
            }
            transform = t;
        }

        public T GetComponent<T>() => GetComponent(typeof(T)) is T t ? t : default;

        internal Component GetComponent(Type type)
        {
            foreach (Component c in ComponentList)
            {
                if (type.IsInstanceOfType(c) && !c.IsDestroyed)
                {
                    return c;
                }
            }
            return null;
        }

        public T[] GetComponents<T>()
        {
            var found = new List<T>();
            Collect(this, typeof(T), found, false, true);
            return found.ToArray();
        }

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Collect(this, typeof(T), found, true, includeInactive, firstOnly: true);
            return found.Count > 0 ? found[0] : default;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Collect(this, typeof(T), found, true, includeInactive);
            return found.ToArray();
        }

        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                if (includeInactive || t.gameObject.activeInHierarchy)
                {
                    T found = t.gameObject.GetComponent<T>();
                    if (found != null)
                    {
                        return found;
                    }
                }
            }
            return default;
        }

        private static bool Collect<T>(GameObject go, Type type, List<T> found, bool children, bool includeInactive, bool firstOnly = false)
        {
            if (!includeInactive && !go.activeInHierarchy)
            {
                return false;
            }
            foreach (Component c in go.ComponentList)
            {
                if (type.IsInstanceOfType(c) && !c.IsDestroyed)
                {
                    found.Add((T)(object)c);
                    if (firstOnly)
                    {
                        return true;
                    }
                }
            }
            if (children)
            {
                foreach (Transform child in go.transform.Children)
                {
                    if (Collect(child.gameObject, type, found, true, includeInactive, firstOnly) && firstOnly)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        internal void DestroyNow()
        {
            if (IsDestroyed)
            {
                return;
            }
            foreach (Transform child in transform.Children.ToArray())
            {
                child.gameObject.DestroyNow();
            }
            for (int i = ComponentList.Count - 1; i > 0; i--)
            {
                ComponentList[i].DestroyNow();
            }
            transform.Detach();
            transform.IsDestroyed = true;
            IsDestroyed = true;
        }

        /// <summary>Copies a prefab's tree for Instantiate, each component member by member (prefabs are plain
        /// objects whose components refer to no objects); messages start once the copy is whole.</summary>
        internal static GameObject CloneTree(GameObject source, Transform parent)
        {
            GameObject clone = CloneNode(source);
            clone.name = source.name + "(Clone)";
            clone.transform.SetParent(parent, false);
            MonoBehaviour.RefreshTree(clone);
            return clone;
        }

        private static GameObject CloneNode(GameObject source)
        {
            var copy = new GameObject(source.name, false) { layer = source.layer, tag = source.tag };
            copy.activeSelfValue = source.activeSelfValue;
            copy.transform.CopyLocalFrom(source.transform);
            for (int i = 1; i < source.ComponentList.Count; i++)
            {
                copy.ComponentList.Add(source.ComponentList[i].CloneFor(copy));
            }
            foreach (Transform child in source.transform.Children)
            {
                CloneNode(child.gameObject).transform.SetParentQuiet(copy.transform);
            }
            return copy;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public override string name
        {
            get => gameObject != null ? gameObject.name : base.name;
            set { if (gameObject != null) gameObject.name = value; else base.name = value; }
        }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => gameObject.GetComponentInParent<T>(includeInactive);

        internal virtual Component CloneFor(GameObject owner)
        {
            // MemberwiseClone copies fields shallowly, so a cloned component shares any list,
            // array or other reference-type field with the prefab's component, whereas Unity's
            // Instantiate gives the copy its own copies of serialized lists and arrays.
            var copy = (Component)MemberwiseClone();
            copy.gameObject = owner;
            return copy;
        }

        internal virtual void DestroyNow()
        {
            gameObject.ComponentList.Remove(this);
            IsDestroyed = true;
        }
    }

    public class Behaviour : Component
    {
        private bool enabledValue = true;

        public bool enabled
        {
            get => enabledValue;
            set
            {
                if (enabledValue == value)
                {
                    return;
                }
                enabledValue = value;
                (this as MonoBehaviour)?.Refresh();
            }
        }

        public bool isActiveAndEnabled => enabledValue && gameObject != null && gameObject.activeInHierarchy;
    }
}
