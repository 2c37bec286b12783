/*
 * Holds a plain rectangle in world units. Its four edges are fixed at construction, and width,
 * height and centre are computed from them on each call.
 */
namespace Assets.Scripts.Util.HexagonUtil
{
    /// <summary>Geometry of the play fields.</summary>
    public static class HexagonUtil
    {
        /// <summary>An axis-aligned rectangle in world units.</summary>
        public class Rectangle
        {
            public readonly float Left;
            public readonly float Bottom;
            public readonly float Right;
            public readonly float Top;

            public Rectangle(float left, float bottom, float right, float top)
            {
                Left = left;
                Bottom = bottom;
                Right = right;
                Top = top;
            }

            /// <summary>
            /// No ordering of the edges is enforced, so left 3 and right 1 give a width of -2;
            /// likewise left 1 and right 5 give middle 3.
            /// </summary>
            public float Width()
            {
                return Right - Left;
            }

            public float Height()
            {
                return Top - Bottom;
            }

            public float MiddleX()
            {
                return (Left + Right) / 2f;
            }

            public float MiddleY()
            {
                return (Bottom + Top) / 2f;
            }
        }
    }
}
