/*
 * Entry kinds and context menu items for the user games browser.
 */
namespace Assets.Scripts.Scenes.ArCon
{
    public enum UserGamesEntryKind
    {
        Folder,
        Game,
        GameList
    }

    public enum UserGamesContextMenuItem
    {
        CreateFolder,
        Rename,
        Delete,
        CreateListFromFolder
    }
}
