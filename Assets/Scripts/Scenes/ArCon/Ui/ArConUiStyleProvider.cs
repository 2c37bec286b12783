namespace Assets.Scripts.Scenes.ArCon.Ui
{
    using System;
    using Assets.Scripts.Conf;

    /// <summary>
    /// The UI style in force: chosen from <see cref="GameSettings.UiStyleCode"/>; screens restyle themselves on
    /// <see cref="ThemeChanged"/>.
    /// </summary>
    public static class ArConUiStyleProvider
    {
        /// <summary>
        /// Static event: subscribers stay referenced until they unsubscribe.
        /// </summary>
        public static event Action ThemeChanged;

        public static ArConUiTheme.Palette Current { get; private set; } = ArConUiTheme.Classic;

        /// <summary>Selects the style of the settings (an unknown code gives the fallback style).</summary>
        public static void ApplyFromGameSettings(GameSettings settings)
        {
            // Only "dark" and "dynamic" pick their palettes; any other code gives Classic. No
            // event is raised here, so call ApplyAndRefresh afterwards.
            string code = GameSettings.NormalizeUiStyleCode(settings?.UiStyleCode);
            Current = code == "dark" ? ArConUiTheme.Dark
                : code == "dynamic" ? ArConUiTheme.Dynamic
                : ArConUiTheme.Classic;
        }

        /// <summary>Tells every screen to restyle itself with the current style.</summary>
        public static void ApplyAndRefresh()
        {
            ThemeChanged?.Invoke();
        }
    }
}
