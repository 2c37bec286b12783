/*
 * Allow, Disable or Error, fixed as 0 to 2, for baseless cells.
 */
namespace Assets.Scripts.Conf
{
    public enum BaselessCellTreatment
    {
        Allow = 0,
        Disable = 1,
        Error = 2
    }
}
