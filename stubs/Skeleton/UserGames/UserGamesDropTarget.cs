// SKELETON (issue 10): compiles the callers; real behaviour pending.
using UnityEngine;
using UnityEngine.UI;

namespace Assets.Scripts.Scenes.ArCon
{
    /// <summary>A place of the manage-games panel that takes a drop: a folder row, a file row, sharing, QR or the field.</summary>
    public class UserGamesDropTarget : MonoBehaviour
    {
        public UserGamesTransferTargetKind TargetKind;
        public IUserGamesDragHost Host;
        public Image TargetGraphic;
        public string FolderPath;

        public void SetHighlighted(bool highlighted)
        {
        }
    }
}
