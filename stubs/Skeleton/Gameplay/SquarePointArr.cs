// SKELETON (issue 9): compiles the callers; real behaviour pending.
using Assets.Scripts.Util.HexagonUtil;
using Prefabs;

namespace Assets.Scripts.DataModels
{
    /// <summary>The square grid: every column has halfRowCount rows.</summary>
    public class SquarePointArr<T> : ICellGrid<T>
    {
        public float CommonMult { get { return 0f; } }
        public float leftBorderX { get { return 0f; } }
        public float rightBorderX { get { return 0f; } }
        public float bottomBorderY { get { return 0f; } }
        public float topBorderY { get { return 0f; } }

        public void Init(HexagonUtil.Rectangle inner, int columnCount, int halfRowCount, int xMultiplier, int yMultiplier)
        {
        }

        public int GetColumnCount()
        {
            return 0;
        }

        public int GetRowCount(int column)
        {
            return 0;
        }

        public HexaPoint GetPoint(int column, int row)
        {
            return null;
        }

        public T GetObj(int column, int row)
        {
            return default;
        }

        public void SetObjByIdx(T obj, int column, int row)
        {
        }
    }
}
