using System;
using UnityEngine.SceneManagement;

namespace ArCoTet.Player
{
    public static class Program
    {
        /// <summary>player [scene]: builds the scene ("main" when none is named) and runs it on stdin's commands.</summary>
        public static int Main(string[] args)
        {
            string scene = args.Length > 0 ? args[0] : Scenes.Main;
            if (!Scenes.Build(scene))
            {
                Console.Error.WriteLine("Scene '" + scene + "' is not available. Scenes: " + string.Join(", ", Scenes.Available));
                return 1;
            }
            Commands.Run(Console.In, Console.Out);
            return 0;
        }
    }
}
