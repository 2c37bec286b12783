namespace Assets.Scripts.Scenes.ArCon {
    // Тип события, вызванного действием пользователя.
    public enum UserEventType {
        /// <summary>
        /// NONE is 0, so an unset event type reads as NONE.
        /// </summary>
        NONE,

        // Клик на игровом поле.
        PLAY_FIELD_CLICKED,

        // Клик на поле выбора.
        CHOICE_FIELD_CLICKED,
    }
}
