using UnityEngine;

namespace Assets.Scripts.Util
{
    public static class HierarchyUtil
    {
        /// <summary>The object itself or its first descendant (depth first) of that name, active or not; or null.</summary>
        public static GameObject FindByNameInHierarchy(GameObject root, string name)
        {
            // The comparison is exact and case-sensitive. A matching root is returned before any
            // child is searched, and a null root throws.
            if (root.name == name)
                return root;
            foreach (Transform child in root.transform)
            {
                GameObject found = FindByNameInHierarchy(child.gameObject, name);
                if (found != null)
                    return found;
            }
            return null;
        }
    }
}
