using Assets.Scripts.Scenes.ArCon;
using UnityEngine;

namespace ArCoTet.Player
{
    /// <summary>Builds a scene as Unity would load it: the objects with their components, then their messages.</summary>
    public static class Scenes
    {
        public const string Main = "main";

        public static readonly string[] Available = { Main, "end", "test" };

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
                case Main:
                    BuildMain();
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// The main scene: the main camera (the play fields are world objects), the root "Dispatcher" with
        /// DispatcherScript and the named children that its Awake looks for, each with its controller. As in a loaded
        /// scene, every object exists before the first Awake runs; the menu, settings and account screens start
        /// inactive, since their OnEnable needs the Init that DispatcherScript.Awake gives them (they show when
        /// something activates them).
        /// </summary>
        private static void BuildMain()
        {
            AddMainCamera();
            var root = new GameObject("Dispatcher");
            root.SetActive(false);
            AddChild<UpperMenuControllerScript>(root, "UpperMenuController");
            AddChild<GameControllerScript>(root, "GameController");
            AddChild<MenuControllerScript>(root, "MenuController").SetActive(false);
            AddChild<SettingsControllerScript>(root, "SettingsController").SetActive(false);
            AddChild<LoginProfileControllerScript>(root, "LoginProfileController").SetActive(false);
            root.AddComponent<DispatcherScript>();
            root.SetActive(true);
        }

        private static GameObject AddChild<T>(GameObject parent, string name) where T : Component
        {
            var child = new GameObject(name);
            child.transform.SetParent(parent.transform, false);
            child.AddComponent<T>();
            return child;
        }

        private static void AddMainCamera()
        {
            var cameraObject = new GameObject("Main Camera") { tag = "MainCamera" };
            cameraObject.transform.position = new Vector3(0, 0, -10);
            cameraObject.AddComponent<Camera>().orthographic = true;
        }

        /// <summary>The legacy test scene: a main camera, and TestScript with the four corner markers.</summary>
        private static void BuildTest()
        {
            AddMainCamera();
            var root = new GameObject("Test");
            foreach (string marker in new[] { "LeftBottom", "LeftTop", "RightBottom", "RightTop" })
            {
                new GameObject(marker).transform.SetParent(root.transform, false);
            }
            root.AddComponent<TestScript>();
        }
    }
}
