// SKELETON (issue 5): compiles the callers; real behaviour pending.
namespace Assets.Scripts.Auth
{
    /// <summary>The remembered login of "stay logged in".</summary>
    public static class StayLoggedInStorage
    {
        public static bool TryLoad(out string login, out string password)
        {
            login = null;
            password = null;
            return false;
        }

        public static void Save(string login, string password)
        {
        }

        public static void Clear()
        {
        }
    }
}
