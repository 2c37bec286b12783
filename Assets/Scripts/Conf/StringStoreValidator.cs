/*
 * Checks a StringStore tree for cycles, path depth and total node count. Validate walks
 * recursively from the root, building path strings and tracking the nodes on the current
 * root-to-node chain, and fills a Report. EnsureLoadableOrThrow runs the same walk in throwing
 * mode and is used by the JSON loader. Path-depth and subtree-depth helpers let StringStoreOps
 * refuse CreateFolder and Move calls that would nest too deep.
 */
using System;
using System.Collections.Generic;

namespace Assets.Scripts.Conf
{
    public static class StringStoreValidator
    {
        /// <summary>
        /// In throwing mode, Walk throws at the first problem with the path included; the flag
        /// checks below cover any case that gets back here.
        /// </summary>
        public static void EnsureLoadableOrThrow(StringStore store)
        {
            Report report = Validate(store, StringStoreLimits.MaxPathDepth, true);
            if (report.HasCycle)
            {
                throw new StringStoreLoadException("USER_GAMES tree cycle detected at '" + report.CyclePath + "'.");
            }

            if (report.ExceedsDepthLimit)
            {
                throw new StringStoreLoadException(
                    "USER_GAMES tree nesting depth " + report.MaxDepth + " exceeds limit " + StringStoreLimits.MaxPathDepth + ".");
            }

            if (report.ExceedsVisitLimit)
            {
                throw new StringStoreLoadException(
                    "USER_GAMES tree walk exceeded visit limit " + StringStoreLimits.MaxTreeVisitCount + ".");
            }
        }

        /// <summary>
        /// This mode does not throw: it keeps descending past depth problems, and stops only at a
        /// cycle or once the visit limit is reached.
        /// </summary>
        public static Report Validate(StringStore store, int maxAllowedDepth = StringStoreLimits.MaxPathDepth)
        {
            return Validate(store, maxAllowedDepth, false);
        }

        private static Report Validate(StringStore store, int maxAllowedDepth, bool throwOnLimit)
        {
            var report = new Report();
            if (store == null || store.Root == null)
            {
                return report;
            }

            // visiting holds only the nodes on the current chain and removes each on exit, so a
            // node reached through two different parents is not a cycle; only a node that is its
            // own ancestor is.
            var visiting = new HashSet<StringStoreNode>();
            Walk(store.Root, "", visiting, report, maxAllowedDepth, throwOnLimit);
            return report;
        }

        /// <summary>
        /// Counts non-empty segments: "a/b" gives 2, and "" gives 0.
        /// </summary>
        public static int GetPathDepth(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return 0;
            }

            return path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries).Length;
        }

        public static bool IsWithinDepthLimit(string path, int maxDepth = StringStoreLimits.MaxPathDepth)
        {
            return GetPathDepth(path) <= maxDepth;
        }

        /// <summary>
        /// Counts nodes on the longest downward chain including this node, so a lone file gives 1
        /// and a folder holding a file gives 2. It throws on a cycle.
        /// </summary>
        public static int GetSubtreeDepth(StringStoreNode node)
        {
            var visiting = new HashSet<StringStoreNode>();
            return GetSubtreeDepth(node, visiting);
        }

        private static int GetSubtreeDepth(StringStoreNode node, HashSet<StringStoreNode> visiting)
        {
            if (node == null)
            {
                return 0;
            }

            if (!visiting.Add(node))
            {
                throw new StringStoreLoadException("USER_GAMES subtree depth walk detected a cycle.");
            }

            int maxChildDepth = 0;
            foreach (StringStoreNode child in node.Children)
            {
                int childDepth = GetSubtreeDepth(child, visiting);
                if (childDepth > maxChildDepth)
                {
                    maxChildDepth = childDepth;
                }
            }

            visiting.Remove(node);
            return maxChildDepth + 1;
        }

        public static void EnsureWithinDepthLimit(string path)
        {
            if (!IsWithinDepthLimit(path, StringStoreLimits.MaxPathDepth))
            {
                throw new InvalidOperationException(
                    "Path exceeds maximum nesting depth of " + StringStoreLimits.MaxPathDepth + ": " + path);
            }
        }

        /// <summary>
        /// Example: moving folder x, which holds file y, into "a/b" would give "a/b/x/y", so 2 + 2
        /// = 4 is compared with maxDepth.
        /// </summary>
        public static bool WouldExceedDepthAfterMove(string destFolderPath, StringStoreNode source, int maxDepth = StringStoreLimits.MaxPathDepth)
        {
            if (source == null)
            {
                return false;
            }

            int destParentDepth = GetPathDepth(destFolderPath);
            int subtreeDepth = GetSubtreeDepth(source);
            return destParentDepth + subtreeDepth > maxDepth;
        }

        private static void Walk(
            StringStoreNode node,
            string path,
            HashSet<StringStoreNode> visiting,
            Report report,
            int maxAllowedDepth,
            bool throwOnLimit)
        {
            if (node == null)
            {
                return;
            }

            // Counting happens before the cycle check, so revisits also count toward the limit,
            // and each call after the limit returns at once.
            report.NodeCount++;
            if (report.NodeCount > StringStoreLimits.MaxTreeVisitCount)
            {
                report.ExceedsVisitLimit = true;
                string message = "USER_GAMES tree walk exceeded visit limit " + StringStoreLimits.MaxTreeVisitCount + " at path '" + path + "'.";
                if (throwOnLimit)
                {
                    throw new StringStoreLoadException(message);
                }

                return;
            }

            if (!visiting.Add(node))
            {
                report.HasCycle = true;
                report.CyclePath = path;
                if (throwOnLimit)
                {
                    throw new StringStoreLoadException("USER_GAMES tree cycle detected at '" + path + "'.");
                }

                return;
            }

            // Depth comes from the path: the root's "" is 0, and a top-level child is 1.
            int depth = GetPathDepth(path);
            if (depth > report.MaxDepth)
            {
                report.MaxDepth = depth;
            }

            // Without throwing, the walk continues into children past the limit so that MaxDepth
            // records the full depth.
            if (depth > maxAllowedDepth)
            {
                report.ExceedsDepthLimit = true;
                if (throwOnLimit)
                {
                    throw new StringStoreLoadException(
                        "USER_GAMES tree nesting depth " + depth + " exceeds limit " + maxAllowedDepth + " at path '" + path + "'.");
                }
            }

            if (!node.IsFolder)
            {
                report.FileCount++;
            }

            foreach (StringStoreNode child in node.Children)
            {
                // Child paths start without a leading slash, so a top-level child's path is just
                // its name.
                string childPath = string.IsNullOrEmpty(path) ? child.Name : path + "/" + child.Name;
                Walk(child, childPath, visiting, report, maxAllowedDepth, throwOnLimit);
            }

            visiting.Remove(node);
        }

        public sealed class Report
        {
            public int MaxDepth;
            public int NodeCount;
            public int FileCount;
            public bool HasCycle;
            public string CyclePath;
            public bool ExceedsDepthLimit;
            public bool ExceedsVisitLimit;
            /// <summary>
            /// Healthy means none of the three flags is set; the counts do not affect it.
            /// </summary>
            public bool IsHealthy
            {
                get { return !HasCycle && !ExceedsDepthLimit && !ExceedsVisitLimit; }
            }
        }
    }
}
