// SKELETON (issue 4): compiles the callers; real behaviour pending.
namespace Assets.Scripts.Conf
{
    /// <summary>Node ids of the saved-games tree.</summary>
    public static class StringStoreIds
    {
        public static string NewId()
        {
            return "";
        }

        public static void EnsureIds(StringStore store)
        {
        }

        public static string PathNodeId(string path)
        {
            return "";
        }

        public static string ForNewFolder(StringStore store, string path)
        {
            return "";
        }
    }
}
