/*
 * Five move sound outcomes, starting with None for no outcome.
 */
namespace Assets.Scripts.Scenes.ArCon {
    public enum MoveSoundOutcome {
        None,
        CellDeleted,
        WrongMove,
        UnconnectedMove,
        GoodMove,
    }
}
