// Stand-in for Unity: the one loaded scene; its root objects in order.
namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        /// <summary>
        /// Any Scene value, default included, gives the loaded roots here; Unity throws an
        /// ArgumentException for a scene that is not loaded.
        /// </summary>
        public GameObject[] GetRootGameObjects() => SceneRoots.Snapshot();
    }

    public static class SceneManager
    {
        public static Scene GetActiveScene() => default;
    }
}
