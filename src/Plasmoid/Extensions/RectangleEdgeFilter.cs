/*
 * Bit values naming rectangle corners, combinable with bitwise OR; All sets all four.
 */
namespace Plasmoid.Extensions
{
    public enum RectangleEdgeFilter
    {
        None = 0,
        TopLeft = 0x01,
        TopRight = 0x02,
        BottomLeft = 0x4,
        BottomRight = 0x08,
        All = TopLeft | TopRight | BottomLeft | BottomRight
    }
}
