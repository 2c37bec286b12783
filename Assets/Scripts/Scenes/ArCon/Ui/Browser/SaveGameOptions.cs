using System;

namespace Assets.Scripts.Scenes.ArCon
{
    /// <summary>What the save form offers: the save-kind tabs shown, the preselected kind, and which kinds can be
    /// chosen for the whole list and for the current game only.</summary>
    public sealed class SaveGameOptions
    {
        public bool showTaskOnly = true;
        public bool showWithSolution = true;
        public bool showWithState = true;
        public GameSaveKind defaultKind = GameSaveKind.TaskOnly;
        /// <summary>
        /// Left null unless a caller sets them; canSelect applies to the whole list and
        /// canSelectCurrentGame to the current game only.
        /// </summary>
        public Func<GameSaveKind, bool> canSelect;
        public Func<GameSaveKind, bool> canSelectCurrentGame;

        /// <summary>Only the given kind is shown and chosen.</summary>
        public static SaveGameOptions ForcedKind(GameSaveKind kind)
        {
            // Exactly one tab shows. Both predicates accept only that kind, so whole-list and
            // current-game saves are limited alike.
            return new SaveGameOptions
            {
                showTaskOnly = kind == GameSaveKind.TaskOnly,
                showWithSolution = kind == GameSaveKind.WithSolution,
                showWithState = kind == GameSaveKind.WithState,
                defaultKind = kind,
                canSelect = k => k == kind,
                canSelectCurrentGame = k => k == kind
            };
        }
    }
}
