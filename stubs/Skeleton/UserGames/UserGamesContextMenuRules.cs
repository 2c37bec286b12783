// SKELETON (issue 10): compiles the callers; real behaviour pending.
using System.Collections.Generic;

namespace Assets.Scripts.Scenes.ArCon
{
    /// <summary>Which context-menu items a tapped row offers: root, folder or file.</summary>
    public static class UserGamesContextMenuRules
    {
        public static List<UserGamesContextMenuItem> ForPath(string path, bool isFolder)
        {
            return new List<UserGamesContextMenuItem>();
        }
    }
}
