/*
 * Declares the three save kinds and a plain struct of flags for the save-kind picker. The flags
 * say which options are visible and which can be selected, including current-game-only variants,
 * and whether a license lock applies.
 */
namespace Assets.Scripts.Scenes.ArCon
{
    public enum GameSaveKind
    {
        TaskOnly,
        WithSolution,
        WithState
    }

    public struct SaveKindUiState
    {
        public bool Visible;
        public bool ShowTask;
        public bool ShowSolution;
        public bool ShowState;
        public bool CanSelectTask;
        public bool CanSelectSolution;
        public bool CanSelectState;
        public bool CanSelectSolutionCurrentGame;
        public bool CanSelectStateCurrentGame;
        public bool ShowCurrentGameOnly;
        public bool DefaultCurrentGameOnly;
        public bool LockedByLicense;
    }
}
