/*
 * Holds a cell's x and y position, a value and a move number, and prints itself as [x, y, value]
 * without the move number.
 */
namespace Assets.Scripts.Scenes.ArCon
{
	public class PrimitiveCell
	{
		public int x;
		public int y;
		public int value;
		public int moveNr;

		public PrimitiveCell(int x, int y, int value, int moveNr)
		{
			this.x = x;
			this.y = y;
			this.value = value;
			this.moveNr = moveNr;
		}

		public override string ToString()
		{
			return "[" + x + ", " + y + ", " + value + "]";
		}
	}
}
