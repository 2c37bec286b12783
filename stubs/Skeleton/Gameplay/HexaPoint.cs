// SKELETON (issue 9): compiles the callers; real behaviour pending.
namespace Prefabs
{
    /// <summary>Where a cell of a field grid sits, in the field's local world units.</summary>
    public class HexaPoint
    {
        public float WorldX;
        public float WorldY;
    }
}
