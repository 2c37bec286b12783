/*
 * Four field session modes with fixed numeric values 0 to 3.
 */
namespace Assets.Scripts.Conf
{
    public enum FieldSessionMode
    {
        Edit = 0,
        GeneratedPlay = 1,
        OwnPlay = 2,
        CompetitionPlay = 3
    }
}
