/*
 * Four actions for a received board, starting with None.
 */
namespace Assets.Scripts.Scenes.ArCon {
    public enum ReceivedBoardAction {
        None,
        ApplyState,
        ApplySolutionEditable,
        ShowSolutionReadOnly,
    }
}
