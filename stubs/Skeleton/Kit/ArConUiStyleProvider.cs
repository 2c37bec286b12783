// SKELETON (issue 6): compiles the callers; real behaviour pending.
using System;
using Assets.Scripts.Conf;
using UnityEngine;

namespace Assets.Scripts.Scenes.ArCon.Ui
{
    /// <summary>The theme chosen in the settings; tells the screens when it changes.</summary>
    public static class ArConUiStyleProvider
    {
        /// <summary>The colours of the current theme that the screens read through the provider.</summary>
        public sealed class Palette
        {
            public Color ButtonBackground;
            public Color ButtonText;
            public Color WarningText;
        }

        public static event Action ThemeChanged
        {
            add { }
            remove { }
        }

        public static Palette Current
        {
            get { return new Palette(); }
        }

        public static void ApplyFromGameSettings(GameSettings settings)
        {
        }

        public static void ApplyAndRefresh()
        {
        }
    }
}
