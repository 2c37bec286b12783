// SKELETON (issue 4): compiles the callers; real behaviour pending.
namespace Assets.Scripts.Conf
{
    /// <summary>The saved-games tree: folders and files under one root, addressed by slash paths.</summary>
    public class StringStore
    {
        public StringStoreNode Root { get; set; }

        public void Save(string path, string content)
        {
        }

        public string Load(string path)
        {
            return null;
        }
    }
}
