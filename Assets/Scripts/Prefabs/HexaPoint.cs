namespace Prefabs
{
    /// <summary>Where a cell of a field grid sits: its column and row, and its centre in the field's local world units.</summary>
    public class HexaPoint
    {
        /// <summary>
        /// As a reference type, every holder of this point sees changes to these fields.
        /// </summary>
        public int Column;
        public int Row;
        public float WorldX;
        public float WorldY;
    }
}
