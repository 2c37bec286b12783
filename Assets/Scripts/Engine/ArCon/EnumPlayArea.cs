namespace Assets.Scripts.Scenes.ArCon {
    // Тип области.
    public enum PlayArea {
        /// <summary>
        /// Тип поля не определен.
        /// </summary>
        NONE = 0,

        /// <summary>
        /// Игровое поле.
        /// </summary>
        PLAY_FIELD = 1,

        /// <summary>
        /// Поле выбора.
        /// </summary>
        CHOISE_FIELD = 2,
    }
}
