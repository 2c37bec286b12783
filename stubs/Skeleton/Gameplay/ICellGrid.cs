// SKELETON (issue 9): compiles the callers; real behaviour pending.
using Assets.Scripts.Util.HexagonUtil;
using Prefabs;

namespace Assets.Scripts.DataModels
{
    /// <summary>The cells of a field by column and row, laid out inside a rectangle.</summary>
    public interface ICellGrid<T>
    {
        float CommonMult { get; }
        float leftBorderX { get; }
        float rightBorderX { get; }
        float bottomBorderY { get; }
        float topBorderY { get; }

        void Init(HexagonUtil.Rectangle inner, int columnCount, int halfRowCount, int xMultiplier, int yMultiplier);
        int GetColumnCount();
        int GetRowCount(int column);
        HexaPoint GetPoint(int column, int row);
        T GetObj(int column, int row);
        void SetObjByIdx(T obj, int column, int row);
    }
}
