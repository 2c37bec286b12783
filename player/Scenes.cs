using UnityEngine;

namespace ArCoTet.Player
{
    /// <summary>Builds a scene as Unity would load it: the objects with their components, then their messages.</summary>
    public static class Scenes
    {
        public const string Main = "main";

        public static readonly string[] Available = { "end", "test" };

        /// <summary>Builds the named scene; false if there is no such scene.</summary>
        public static bool Build(string sceneName)
        {
            switch (sceneName)
            {
                case "end":
                    new GameObject("EndScreen").AddComponent<EndScreenController>();
                    return true;
                case "test":
                    BuildTest();
                    return true;
                // case Main: the main scene (DispatcherScript and its named children) comes with the main-scene issue.
                default:
                    return false;
            }
        }

        /// <summary>The legacy test scene: a main camera, and TestScript with the four corner markers.</summary>
        private static void BuildTest()
        {
            var cameraObject = new GameObject("Main Camera") { tag = "MainCamera" };
            cameraObject.transform.position = new Vector3(0, 0, -10);
            cameraObject.AddComponent<Camera>().orthographic = true;

            var root = new GameObject("Test");
            foreach (string marker in new[] { "LeftBottom", "LeftTop", "RightBottom", "RightTop" })
            {
                new GameObject(marker).transform.SetParent(root.transform, false);
            }
            root.AddComponent<TestScript>();
        }
    }
}
