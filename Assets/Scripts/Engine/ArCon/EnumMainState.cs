namespace Assets.Scripts.Scenes.ArCon {
    // Тип состояния игры.
    public enum MainStateType {
        // Состояние не установлено.
        None,

        // Игровой процесс.
        InGame,

        // Состояние экрана параметров игры после окончания игры (показ решения).
        OuterGame,

        // Сообщение о начале новой игры.
        NewGame,

        // Конец игры.
        End,
    }
}
