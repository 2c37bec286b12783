// SKELETON (issue 10): compiles the callers; real behaviour pending.
using System;
using Assets.Scripts.Conf;
using Assets.Scripts.Scenes.ArCon.Ui;
using UnityEngine;
using UnityEngine.UI;

namespace Assets.Scripts.Scenes.ArCon
{
    /// <summary>The rows of the saved-games tree in a scroll list: expand, select, keys, drag rows.</summary>
    public class UserGamesTreeListView
    {
        public IUserGamesDragHost DragHost { get; set; }

        public event Action<NodeInfo> SelectionChanged
        {
            add { }
            remove { }
        }

        public event Action<NodeInfo> ExpandToggled
        {
            add { }
            remove { }
        }

        public UserGamesTreeListView(RectTransform content, ScrollRect scrollRect)
        {
        }

        public void SetLayoutMetrics(DialogLayoutMetrics metrics)
        {
        }

        public bool TryHandleDirectionalKey(KeyCode key)
        {
            return false;
        }

        public void SetSelectedPath(string path)
        {
        }

        public void EnsureRootExpanded()
        {
        }

        public void Rebuild(StringStore store)
        {
        }
    }
}
