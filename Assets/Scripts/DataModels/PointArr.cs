/*
 * Lays out a grid of cells inside a rectangle and keeps, for each column, the cells' world
 * positions and one object per cell. The subclass gives the shape in cell units: rows per column,
 * extent and cell centres. Init scales the whole shape by one factor, CommonMult, so the grid
 * fits, and the multipliers stretch x and y separately. Init must run before any getter, because
 * the arrays stay null until then.
 */
using Assets.Scripts.Util.HexagonUtil;
using Prefabs;
using UnityEngine;

namespace Assets.Scripts.DataModels
{
    /// <summary>A cell grid whose shape (rows per column, cell centres, extent in cells) the subclass gives.</summary>
    public abstract class PointArr<T> : ICellGrid<T>
    {
        /// <summary>
        /// Jagged arrays indexed [column][row], because hexagonal columns can differ in length.
        /// </summary>
        private HexaPoint[][] points;
        private T[][] objs;

        public float CommonMult { get; private set; }
        public float leftBorderX { get; private set; }
        public float rightBorderX { get; private set; }
        public float bottomBorderY { get; private set; }
        public float topBorderY { get; private set; }

        protected abstract int RowCountOf(int column, int halfRowCount);

        /// <summary>Width and height of the grid in cells.</summary>
        protected abstract Vector2 ExtentInCells(int columnCount, int halfRowCount);

        /// <summary>A cell's centre in cells from the grid's top-left corner.</summary>
        protected abstract Vector2 CentreInCells(int column, int row);

        public void Init(HexagonUtil.Rectangle inner, int columnCount, int halfRowCount, int xMultiplier, int yMultiplier)
        {
            Vector2 extent = ExtentInCells(columnCount, halfRowCount);
            // The tighter of the two axes sets the scale. Example: extent 4×3 cells, multipliers
            // 1, rectangle 8×3 gives min(8/4, 3/3) = 1, so height limits and the grid is 4 wide,
            // leaving 2 units free on each side.
            CommonMult = Mathf.Min(inner.Width() / (extent.x * xMultiplier), inner.Height() / (extent.y * yMultiplier));
            float width = extent.x * xMultiplier * CommonMult;
            float height = extent.y * yMultiplier * CommonMult;
            leftBorderX = inner.MiddleX() - width / 2f;
            rightBorderX = leftBorderX + width;
            // World y grows upward: the top border is above the middle and cell centres are
            // subtracted from it, so row 0 is drawn at the top.
            topBorderY = inner.MiddleY() + height / 2f;
            bottomBorderY = topBorderY - height;
            // The objects survive only if the column count and every column's row count match. The
            // && short-circuit means objs[column] is read only while the lengths still agree.
            bool keepObjs = objs != null && objs.Length == columnCount;
            points = new HexaPoint[columnCount][];
            for (int column = 0; column < columnCount; column++)
            {
                int rows = RowCountOf(column, halfRowCount);
                keepObjs = keepObjs && objs[column].Length == rows;
                points[column] = new HexaPoint[rows];
                for (int row = 0; row < rows; row++)
                {
                    Vector2 centre = CentreInCells(column, row);
                    points[column][row] = new HexaPoint
                    {
                        Column = column,
                        Row = row,
                        WorldX = leftBorderX + centre.x * xMultiplier * CommonMult,
                        WorldY = topBorderY - centre.y * yMultiplier * CommonMult
                    };
                }
            }
            if (!keepObjs)
            {
                // Otherwise every column starts with default entries, which drops any object set
                // before.
                objs = new T[columnCount][];
                for (int column = 0; column < columnCount; column++)
                {
                    objs[column] = new T[points[column].Length];
                }
            }
        }

        public int GetColumnCount()
        {
            // These getters index the arrays directly: a bad column or row throws, and so does any
            // call before Init.
            return points.Length;
        }

        public int GetRowCount(int column)
        {
            return points[column].Length;
        }

        public HexaPoint GetPoint(int column, int row)
        {
            return points[column][row];
        }

        public T GetObj(int column, int row)
        {
            return objs[column][row];
        }

        public void SetObjByIdx(T obj, int column, int row)
        {
            objs[column][row] = obj;
        }
    }
}
