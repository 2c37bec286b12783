// SKELETON (issue 7): compiles the callers; real behaviour pending.
namespace Assets.Scripts.App
{
    /// <summary>Ends the application where the platform allows it.</summary>
    public static class AppLifecycle
    {
        public static void Quit()
        {
        }
    }
}
