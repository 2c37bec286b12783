/*
 * Two target number placements, with fixed values 0 and 1.
 */
namespace Assets.Scripts.Conf
{
    public enum TargetNumberDisplay
    {
        EmptyCell = 0,
        InCell = 1
    }
}
