/*
 * Keys a grid column can sort by, with None as the zero value.
 */
namespace Dravidor.GUI.Portable.Controls.HyperGrid
{
    public enum CommonColumnSortKey
    {
        None,
        Name,
        Location,
        Timestamp,
        Count,
        Symbol,
        Level,
    }
}
