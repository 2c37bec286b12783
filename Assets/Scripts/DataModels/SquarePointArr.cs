using UnityEngine;

namespace Assets.Scripts.DataModels
{
    /// <summary>The square grid: every column has halfRowCount rows; row 0 is the top one.</summary>
    public class SquarePointArr<T> : PointArr<T>
    {
        protected override int RowCountOf(int column, int halfRowCount)
        {
            return halfRowCount;
        }

        protected override Vector2 ExtentInCells(int columnCount, int halfRowCount)
        {
            return new Vector2(columnCount, halfRowCount);
        }

        protected override Vector2 CentreInCells(int column, int row)
        {
            // Example: column 2, row 0 has its centre at (2.5, 0.5) cells.
            return new Vector2(column + 0.5f, row + 0.5f);
        }
    }
}
