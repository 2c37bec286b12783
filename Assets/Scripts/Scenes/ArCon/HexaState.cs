namespace Assets.Scripts.Scenes.ArCon
{
    /// <summary>The state of a cell: what it holds and how it is shown (colors from GameSettings.HexaTypesColors).</summary>
    public enum HexaState
    {
        None,
        SetAndGrounded,
        SetAndUngrounded,
        Set,
        Conflict,
        Source,
        Target,
        TargetMutable,
        FutureTarget,
        TargetAchieved,
        Disabled,
        Activ,
        Changing,
        Error,
        /// <summary>
        /// Choice is the resting state of a choice-field cell, and None that of a play-field cell
        /// (see HexaScript.Init).
        /// </summary>
        Choice,
        ChoiceAssignment,
    }
}
