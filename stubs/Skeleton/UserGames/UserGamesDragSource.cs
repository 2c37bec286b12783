// SKELETON (issue 10): compiles the callers; real behaviour pending.
using UnityEngine;
using UnityEngine.UI;

namespace Assets.Scripts.Scenes.ArCon
{
    /// <summary>A zone of the manage-games panel (sharing, field) that starts a drag after a long press.</summary>
    public class UserGamesDragSource : MonoBehaviour
    {
        public UserGamesTransferSourceKind SourceKind;
        public IUserGamesDragHost Host;
        public Image Highlight;
    }
}
