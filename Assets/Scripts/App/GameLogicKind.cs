namespace Assets.Scripts.App
{
    // Kind of the game being played/edited.
    public enum GameLogicKind
    {
        /// <summary>
        /// GameLogicKindInfo maps each kind to a mask bit and a protocol code.
        /// </summary>
        Hex = 0,
        Tet = 1,
        Ring = 2
    }
}
