/*
 * The features the license can gate, each looked up by its FeatureCodes string code in the
 * Features dictionary of LicenseState, where a nonzero value enables it.
 */
namespace Assets.Scripts.App
{
    // Gated features. Numeric values are stable — never reorder or reuse.
    public enum Feature
    {
        NumberSetsExtended = 0,
        OfflinePlay = 1,
        Editor = 2,
        SavingArea = 3,
        ShareClipboard = 4,
        ShareWithSolution = 5,
        QrCode = 6,
        ShareLinkFormat = 7,
        TargetingModes = 8,
        MultipleTargets = 9,
        ValueLimits = 10,
        Competitions = 11,
        GameLists = 12,
        ShowSolution = 13,
        TournamentCreate = 14,
        PrizeImageUpload = 15
    }
}
