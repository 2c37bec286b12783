/*
 * Disable or Error, fixed as 0 and 1, for contradicting cells.
 */
namespace Assets.Scripts.Conf
{
    public enum ContradictingCellTreatment
    {
        Disable = 0,
        Error = 1
    }
}
