// SKELETON (issue 7): compiles the callers; real behaviour pending.
using UnityEngine;

namespace Assets.Scripts.Scenes.ArCon
{
    /// <summary>The upper bar: level, user, online state and the Menu, GameManager, Settings, Login and Mailbox buttons.</summary>
    public class UpperMenuControllerScript : MonoBehaviour
    {
        public void Init(DispatcherScript disp)
        {
        }

        public void RefreshLevelInfo()
        {
        }

        public void RefreshOnlineStatusIcon()
        {
        }

        public void RefreshMailboxIcon()
        {
        }
    }
}
