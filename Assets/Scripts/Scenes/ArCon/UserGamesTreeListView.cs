/*
 * Turns the saved-games store into a flat list of row objects under the scroll content. Rebuild
 * destroys the old rows and asks UserGamesTreeFlatRows for the rows visible under the current
 * expanded set. BuildRow then gives each row an indent, an expand slot, a label styled by entry
 * kind, and the tap and drop components wired to the drag host. Selection is kept as a path, not a
 * row, so it survives rebuilds, and SetSelectedPath repaints every row's background. Expanding
 * only changes the expanded set and raises ExpandToggled; rows change on the next Rebuild.
 */
using System;
using System.Collections.Generic;
using Assets.Scripts.Conf;
using Assets.Scripts.Scenes.ArCon.Ui;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Assets.Scripts.Scenes.ArCon
{
    /// <summary>
    /// The rows of the saved-games tree in a scroll list. Each row is named by its path and takes taps, long-press drags
    /// and drops (through the drag host); a folder with entries has an expand button ("Expand:" + path). The arrow keys
    /// move the selection and expand or collapse the selected folder.
    /// </summary>
    public class UserGamesTreeListView
    {
        public const string ExpandButtonPrefix = "Expand:";

        private readonly RectTransform content;
        /// <summary>
        /// Full paths of expanded folders. This set is kept across rebuilds and passed to the
        /// flat-row builder.
        /// </summary>
        private readonly HashSet<string> expandedFolders = new HashSet<string>();
        private readonly List<TreeFlatRow> rows = new List<TreeFlatRow>();
        /// <summary>
        /// Row backgrounds by full path, refilled on each Rebuild and used to paint the selection.
        /// </summary>
        private readonly Dictionary<string, Image> rowImages = new Dictionary<string, Image>();
        private DialogLayoutMetrics metrics;
        private string selectedPath;

        public IUserGamesDragHost DragHost { get; set; }

        public event Action<NodeInfo> SelectionChanged;

        public event Action<NodeInfo> ExpandToggled;

        public UserGamesTreeListView(RectTransform content, ScrollRect scrollRect)
        {
            this.content = content;
        }

        public void SetLayoutMetrics(DialogLayoutMetrics metrics)
        {
            this.metrics = metrics;
        }

        public bool TryHandleDirectionalKey(KeyCode key)
        {
            // -1 when nothing is selected or the selected path has no row.
            int index = rows.FindIndex(r => r.Node.FullPath == selectedPath);
            if (key == KeyCode.UpArrow || key == KeyCode.DownArrow)
            {
                if (rows.Count == 0)
                {
                    return false;
                }
                // Clamped at both ends. With 3 rows, Down from the last row stays on it, and Up
                // with nothing selected (-1 - 1) selects the first row.
                index = Mathf.Clamp(index + (key == KeyCode.UpArrow ? -1 : 1), 0, rows.Count - 1);
                SetSelectedPath(rows[index].Node.FullPath);
                SelectionChanged?.Invoke(rows[index].Node);
                return true;
            }
            // Right acts only on a collapsed folder and Left only on an expanded one, so keys that
            // change nothing return false and stay available to the caller.
            if ((key == KeyCode.RightArrow || key == KeyCode.LeftArrow) && index >= 0
                && rows[index].CanExpand && rows[index].IsExpanded != (key == KeyCode.RightArrow))
            {
                ToggleExpanded(rows[index].Node);
                return true;
            }
            return false;
        }

        public void SetSelectedPath(string path)
        {
            selectedPath = path;
            // Every row is repainted, so the previous selection loses its color. A path with no
            // row leaves all rows unselected.
            foreach (KeyValuePair<string, Image> row in rowImages)
            {
                ArConUgUiStyles.ApplySolidFill(row.Value, row.Key == path ? ArConUiTheme.ButtonBackgroundHover : ArConUiTheme.FieldBackground);
            }
        }

        public void EnsureRootExpanded()
        {
            // Only adds the root to the set; it shows expanded on the next Rebuild, and adding it
            // twice changes nothing.
            expandedFolders.Add(StringStoreOps.PROTECTED_ROOT);
        }

        public void Rebuild(StringStore store)
        {
            // Deactivated before the deferred Destroy so the old rows leave the layout in this
            // frame.
            foreach (Transform old in content)
            {
                old.gameObject.SetActive(false);
                UnityEngine.Object.Destroy(old.gameObject);
            }
            rowImages.Clear();
            rows.Clear();
            rows.AddRange(UserGamesTreeFlatRows.Build(store, expandedFolders));
            foreach (TreeFlatRow row in rows)
            {
                BuildRow(row, store);
            }
            // Repaints the new backgrounds for the kept selection, because the old images were
            // destroyed.
            SetSelectedPath(selectedPath);
        }

        private void ToggleExpanded(NodeInfo node)
        {
            // Remove returns false when the path wasn't expanded, so one call flips the state
            // either way.
            if (!expandedFolders.Remove(node.FullPath))
            {
                expandedFolders.Add(node.FullPath);
            }
            ExpandToggled?.Invoke(node);
        }

        private void BuildRow(TreeFlatRow row, StringStore store)
        {
            NodeInfo node = row.Node;
            float height = metrics.InputFieldHeight;
            // Row objects are named by the full path, which lets a row be found by its path.
            var go = new GameObject(node.FullPath, typeof(RectTransform));
            go.transform.SetParent(content, false);
            LayoutElement size = go.AddComponent<LayoutElement>();
            size.minHeight = height;
            size.preferredHeight = height;
            HorizontalLayoutGroup layout = go.AddComponent<HorizontalLayoutGroup>();
            // Indent grows by two spacings per depth level: with a spacing of 5, a row at depth 3
            // is padded 30 units.
            layout.padding = new RectOffset(Mathf.RoundToInt(metrics.Spacing * 2f * row.Depth), 0, 0, 0);
            layout.childAlignment = TextAnchor.MiddleLeft;
            layout.childControlWidth = true;
            layout.childControlHeight = true;
            layout.childForceExpandWidth = false;
            Image background = go.AddComponent<Image>();
            background.raycastTarget = true;
            rowImages[node.FullPath] = background;

            // Every row gets a square slot as wide as the row is high, so labels line up whether
            // or not the row can expand.
            RectTransform expandSlot = new GameObject(ExpandButtonPrefix + node.FullPath, typeof(RectTransform)).GetComponent<RectTransform>();
            expandSlot.SetParent(go.transform, false);
            LayoutElement expandSize = expandSlot.gameObject.AddComponent<LayoutElement>();
            expandSize.minWidth = height;
            expandSize.preferredWidth = height;
            if (row.CanExpand)
            {
                Button expand = expandSlot.gameObject.AddComponent<Button>();
                expand.targetGraphic = expandSlot.gameObject.AddComponent<Image>();
                // A fully transparent image gives the button something to hit without showing a
                // box.
                expand.targetGraphic.color = new Color(1f, 1f, 1f, 0f);
                expand.onClick.AddListener(() => ToggleExpanded(node));
                AddLabel(expandSlot, row.IsExpanded ? "▾" : "▸", FontStyles.Bold);
            }

            // Only file rows read their stored text, to classify the entry and count the games in
            // a list; folders pass null.
            string raw = node.IsFolder ? null : store.Load(node.FullPath);
            UserGamesEntryKind kind = UserGamesEntryDisplay.Classify(node.IsFolder, raw);
            TextMeshProUGUI label = AddLabel(go.transform, UserGamesEntryDisplay.FormatRowLabel(
                node.Name, kind, kind == UserGamesEntryKind.GameList ? UserGamesEntryDisplay.TryCountGamesInList(raw) : 0),
                UserGamesEntryDisplay.IsFolderBold(kind) ? FontStyles.Bold : FontStyles.Normal);
            label.fontSize = UserGamesEntryDisplay.FontSizeForKind(metrics.BodyFontSize, kind);
            label.gameObject.AddComponent<LayoutElement>().flexibleWidth = 1f;

            UserGamesTreeRowInteraction interaction = go.AddComponent<UserGamesTreeRowInteraction>();
            interaction.Node = node;
            interaction.Host = DragHost;
            UserGamesDropTarget drop = go.AddComponent<UserGamesDropTarget>();
            drop.TargetKind = node.IsFolder ? UserGamesTransferTargetKind.Folder : UserGamesTransferTargetKind.StorageFile;
            // File rows also carry their own path here, so the host knows which entry a drop
            // landed on.
            drop.FolderPath = node.FullPath;
            drop.Host = DragHost;
            drop.TargetGraphic = background;
        }

        private TextMeshProUGUI AddLabel(Transform parent, string text, FontStyles style)
        {
            var go = new GameObject("Label", typeof(RectTransform));
            go.transform.SetParent(parent, false);
            RectTransform rt = go.GetComponent<RectTransform>();
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
            TextMeshProUGUI label = go.AddComponent<TextMeshProUGUI>();
            label.text = text;
            label.fontStyle = style;
            label.fontSize = metrics.BodyFontSize;
            label.alignment = TextAlignmentOptions.MidlineLeft;
            // The label ignores raycasts, so taps and drops reach the row's background image and
            // its handlers.
            label.raycastTarget = false;
            ArConUgUiStyles.SetWordWrapping(label, false);
            ArConUgUiStyles.ApplyBodyLabel(label);
            return label;
        }
    }
}
