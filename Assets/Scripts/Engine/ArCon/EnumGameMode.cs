namespace Assets.Scripts.Scenes.ArCon {
  // тип игрового режима
  public enum GameModeType {
    // игровой режим - "Игрок"
    Hexplayer = 0,
    // игровой режим - "Конструктор"
    Hexcreator,
    // игровой режим - "Обучение"
    Tutorial,
  }
}
