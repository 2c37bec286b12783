namespace Assets.Scripts.Scenes.ArCon {
    // Тип поля.
    public enum FieldType {
        // Игровое поле.
        PlayField,

        // Поле выбора.
        ChooseField,
    }
}
