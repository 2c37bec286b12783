/*
 * Turns a folder tree from a StringStore into a flat, depth-tagged list of rows that a scrolling
 * list can draw. Build starts from a fixed root folder and AppendNode walks it depth first, adding
 * each node's row before the rows of its children, so rows appear in display order. A folder's
 * children are added only when the folder is expanded and has at least one listed child. Expansion
 * is read from the caller's set of full paths, and HasChildren decides whether a row can be
 * expanded at all.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Assets.Scripts.Conf;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Assets.Scripts.Scenes.ArCon
{
    /// <summary>
    /// Flattened tree row for storage browser navigation.
    /// </summary>
    public sealed class TreeFlatRow
    {
        public NodeInfo Node { get; }
        public int Depth { get; }
        public bool CanExpand { get; }
        /// <summary>
        /// This value is passed in as given, so an empty folder can report true here while
        /// CanExpand is false.
        /// </summary>
        public bool IsExpanded { get; }

        public TreeFlatRow(NodeInfo node, int depth, bool canExpand, bool isExpanded)
        {
            Node = node;
            Depth = depth;
            CanExpand = canExpand;
            IsExpanded = isExpanded;
        }
    }

    /// <summary>
    /// Builds flattened rows from a <see cref="StringStore"/> for scrollable tree UI.
    /// </summary>
    public static class UserGamesTreeFlatRows
    {
        public static List<TreeFlatRow> Build(StringStore store, ISet<string> expandedFolders)
        {
            var rows = new List<TreeFlatRow>();
            // A null store gives an empty list rather than a root-only tree.
            if (store == null)
            {
                return rows;
            }

            var protectedRoot = new NodeInfo("TetCreator", true, "TetCreator");
            // A null set expands only the root, because children need a non-null set that contains
            // their path.
            var isExpanded = expandedFolders == null || expandedFolders.Contains("TetCreator");
            AppendNode(store, protectedRoot, depth: 0, expandedFolders, isExpanded, rows);
            return rows;
        }

        private static void AppendNode(
            StringStore store,
            NodeInfo node,
            int depth,
            ISet<string> expandedFolders,
            bool isExpanded,
            List<TreeFlatRow> rows)
        {
            // Lists the folder once here to test for children and again below to walk them.
            var canExpand = node.IsFolder && HasChildren(store, node.FullPath);
            rows.Add(new TreeFlatRow(node, depth, canExpand, isExpanded));

            // Files, collapsed folders and childless folders stop here. For example, an expanded
            // root holding expanded folder A (with file b) and file c gives rows root depth 0, A
            // 1, b 2, c 1.
            if (!node.IsFolder || !isExpanded || !canExpand)
            {
                return;
            }

            foreach (var child in StringStoreOps.List(store, node.FullPath))
            {
                var childExpanded = expandedFolders != null && expandedFolders.Contains(child.FullPath);
                AppendNode(store, child, depth + 1, expandedFolders, childExpanded, rows);
            }
        }

        private static bool HasChildren(StringStore store, string folderPath)
        {
            // Stops at the first item, so only one child is read.
            foreach (var _ in StringStoreOps.List(store, folderPath))
            {
                return true;
            }

            return false;
        }
    }
}
