using Assets.Scripts.Util.HexagonUtil;
using Prefabs;

namespace Assets.Scripts.DataModels
{
    /// <summary>The cells of a field by column and row, laid out inside a rectangle.</summary>
    public interface ICellGrid<T>
    {
        /// <summary>The cell size in world units (a cell's width; its height for hexagons is scaled by the settings).</summary>
        float CommonMult { get; }
        /// <summary>
        /// The grid's world borders, set by Init. Top has the larger y.
        /// </summary>
        float leftBorderX { get; }
        float rightBorderX { get; }
        float bottomBorderY { get; }
        float topBorderY { get; }

        /// <summary>Lays the grid out as large as fits, centred in the rectangle; the multipliers stretch the step
        /// between columns and between rows. The objects stay when the counts are unchanged.</summary>
        void Init(HexagonUtil.Rectangle inner, int columnCount, int halfRowCount, int xMultiplier, int yMultiplier);
        int GetColumnCount();
        /// <summary>
        /// The row count can differ by column; hexagonal columns alternate.
        /// </summary>
        int GetRowCount(int column);
        HexaPoint GetPoint(int column, int row);
        T GetObj(int column, int row);
        void SetObjByIdx(T obj, int column, int row);
    }
}
