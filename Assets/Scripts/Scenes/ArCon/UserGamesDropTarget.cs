/*
 * Reports hover and drops on a row or zone to the drag host and paints its graphic while the host
 * marks it as a target.
 */
using Assets.Scripts.Scenes.ArCon.Ui;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Assets.Scripts.Scenes.ArCon
{
    /// <summary>A place of the manage-games panel that takes a drop: a folder row, a file row, sharing, QR or the field.</summary>
    public class UserGamesDropTarget : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IDropHandler
    {
        public UserGamesTransferTargetKind TargetKind;
        public IUserGamesDragHost Host;
        public Image TargetGraphic;
        public string FolderPath;

        /// <summary>
        /// The graphic's color before highlighting, put back when the highlight ends.
        /// </summary>
        private Color restColor;
        private bool highlighted;

        public void SetHighlighted(bool highlighted)
        {
            // Without the same-state guard, a second highlight would save the highlight color as
            // the resting color and the row would never return to normal.
            if (TargetGraphic == null || this.highlighted == highlighted)
            {
                return;
            }
            if (highlighted)
            {
                restColor = TargetGraphic.color;
            }
            TargetGraphic.color = highlighted ? ArConUiTheme.DragArmedBackground : restColor;
            this.highlighted = highlighted;
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            Host?.SetDropHover(this, true);
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            Host?.SetDropHover(this, false);
        }

        public void OnDrop(PointerEventData eventData)
        {
            // The path goes along for file rows too; the tree view sets it to the row's full path
            // whether the row is a folder or a file.
            Host?.CompleteDrop(TargetKind, FolderPath);
        }
    }
}
