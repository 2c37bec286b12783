using System.Collections.Generic;
using Assets.Scripts.Conf;

namespace Assets.Scripts.Scenes.ArCon
{
    /// <summary>Which context-menu items a tapped row offers: the protected root cannot be renamed or deleted, a file
    /// holds no folder or list.</summary>
    public static class UserGamesContextMenuRules
    {
        public static List<UserGamesContextMenuItem> ForPath(string path, bool isFolder)
        {
            var items = new List<UserGamesContextMenuItem>();
            // Items come in a fixed order: CreateFolder, Rename, Delete, CreateListFromFolder. A
            // non-root file gets only Rename and Delete, and a root file gets an empty list.
            bool root = StringStoreOps.IsProtectedRoot(path);
            if (isFolder)
            {
                items.Add(UserGamesContextMenuItem.CreateFolder);
            }
            if (!root)
            {
                items.Add(UserGamesContextMenuItem.Rename);
                items.Add(UserGamesContextMenuItem.Delete);
            }
            if (isFolder)
            {
                items.Add(UserGamesContextMenuItem.CreateListFromFolder);
            }
            return items;
        }
    }
}
