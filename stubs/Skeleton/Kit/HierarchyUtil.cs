// SKELETON (issue 6): compiles the callers; real behaviour pending.
using UnityEngine;

namespace Assets.Scripts.Util
{
    /// <summary>Finds objects below a root by name, inactive ones included.</summary>
    public static class HierarchyUtil
    {
        /// <summary>Depth-first, the root itself excluded; null if no descendant has that name.</summary>
        public static GameObject FindByNameInHierarchy(GameObject root, string name)
        {
            if (root == null)
            {
                return null;
            }
            Transform parent = root.transform;
            for (int i = 0; i < parent.childCount; i++)
            {
                GameObject child = parent.GetChild(i).gameObject;
                if (child.name == name)
                {
                    return child;
                }
                GameObject found = FindByNameInHierarchy(child, name);
                if (found != null)
                {
                    return found;
                }
            }
            return null;
        }
    }
}
