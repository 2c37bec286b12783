namespace Assets.Scripts.Scenes.ArCon {
    // Типы игровых событий.
    public enum GameEventType {
        // Изменение значения в ячейке.
        VALUE_CHANGED,

        // Любое другое изменение игрового состояния.
        STATE_CHANGED,
    }
}
