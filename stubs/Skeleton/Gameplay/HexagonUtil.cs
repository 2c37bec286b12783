// SKELETON (issue 9): compiles the callers; real behaviour pending.
namespace Assets.Scripts.Util.HexagonUtil
{
    /// <summary>Geometry of the play fields.</summary>
    public static class HexagonUtil
    {
        /// <summary>An axis-aligned rectangle in world units.</summary>
        public class Rectangle
        {
            public float Width()
            {
                return 0f;
            }

            public float Height()
            {
                return 0f;
            }

            public float MiddleX()
            {
                return 0f;
            }

            public float MiddleY()
            {
                return 0f;
            }
        }
    }
}
