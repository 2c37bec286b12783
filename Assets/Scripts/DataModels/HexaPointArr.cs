using UnityEngine;

namespace Assets.Scripts.DataModels
{
    /// <summary>
    /// The hexagonal grid: columns offset by half a cell, the even ones on the upper and the odd ones on the lower
    /// of halfRowCount half rows (so 5 half rows give columns of 3, 2, 3, ... cells).
    /// </summary>
    public class HexaPointArr<T> : PointArr<T>
    {
        // A hexagon's height over its width, as GameSettings scales the cells.
        private static readonly float HeightOverWidth = Mathf.Sqrt(0.75f);

        protected override int RowCountOf(int column, int halfRowCount)
        {
            // Example: 5 half rows give (5+1)/2 = 3 cells in even columns and 5/2 = 2 in odd ones;
            // 4 half rows give 2 and 2.
            return column % 2 == 0 ? (halfRowCount + 1) / 2 : halfRowCount / 2;
        }

        protected override Vector2 ExtentInCells(int columnCount, int halfRowCount)
        {
            // Columns overlap by a quarter width, so each adds 0.75 after the first. The height is
            // (halfRowCount + 1) half cell heights. Example: 5 half rows give 3 cell heights.
            return new Vector2(0.75f * (columnCount - 1) + 1f, (halfRowCount + 1) * HeightOverWidth / 2f);
        }

        protected override Vector2 CentreInCells(int column, int row)
        {
            // Odd columns sit half a cell lower. Example: column 1, row 0 has its centre one cell
            // height down.
            return new Vector2(0.75f * column + 0.5f, (2 * row + column % 2 + 1) * HeightOverWidth / 2f);
        }
    }
}
