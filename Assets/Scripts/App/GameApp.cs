/*
 * Holds this build's fixed logic choice, its schema and storage identifiers, and the current game
 * logic that IsSquare, DiagonalProduct and ChoiceFieldKey derive from; because TrySetCurrent
 * accepts only Tet, the current logic always stays Tet.
 */
using Assets.Scripts.Conf;

namespace Assets.Scripts.App
{
    public static class GameApp
    {
        // ArCoTet is a single-logic build: only Tet can be selected as the current logic.
        public const bool SupportsMultipleLogics = false;
        public const GameLogicKind CompiledLogic = GameLogicKind.Tet;
        public const string AppCode = "arcotet";
        public const string GameSchema = "arcotet.game";
        public const string PayloadSchema = "arcotet.payload";
        public const string GameListSchema = "arcotet.gamelist";
        public const string PayloadAppId = "IXRETRO.ARCOTET";
        public const string SavedGamesRoot = "TetCreator";

        /// <summary>
        /// Starts at CompiledLogic and changes only through TrySetCurrent and ResetCurrent, both of
        /// which can only store Tet.
        /// </summary>
        private static GameLogicKind current = CompiledLogic;

        public static GameLogicKind Current
        {
            get { return current; }
        }

        public static bool IsSquare
        {
            get { return GameLogicKindInfo.IsSquare(current); }
        }

        public static bool DiagonalProduct
        {
            get { return GameLogicKindInfo.DiagonalProduct(current); }
        }

        /// <summary>
        /// For Hex, Ring or any other value this returns false and leaves the current logic
        /// unchanged.
        /// </summary>
        public static bool TrySetCurrent(GameLogicKind kind)
        {
            if (kind != GameLogicKind.Tet)
            {
                return false;
            }

            current = kind;
            return true;
        }

        public static void ResetCurrent()
        {
            current = GameLogicKind.Tet;
        }

        /// <summary>
        /// Picks a choice-field key from the board shape, the mode and base 16; with Tet current
        /// the square branch runs, so play-like mode without base 16 gives TETPLAYER.
        /// </summary>
        public static string ChoiceFieldKey(bool isPlayLikeMode, bool base16)
        {
            if (IsSquare)
            {
                if (isPlayLikeMode)
                {
                    return base16 ? "TETPLAYER_BASE16" : "TETPLAYER";
                }

                return base16 ? "TETCREATOR_BASE16" : "TETCREATOR";
            }

            if (isPlayLikeMode)
            {
                return base16 ? "HEXPLAYER_BASE16" : "HEXPLAYER";
            }

            return base16 ? "HEXCREATOR_BASE16" : "HEXCREATOR";
        }
    }
}
