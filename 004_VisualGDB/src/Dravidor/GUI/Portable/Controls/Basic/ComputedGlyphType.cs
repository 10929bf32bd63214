/*
 * Names five glyph shapes: an arrow, two triangles, a plus and a close.
 */
namespace Dravidor.GUI.Portable.Controls.Basic
{
    public enum ComputedGlyphType
    {
        HollowLeftArrow,
        DownTriangle,
        RightTriangle,
        Plus,
        Close,
    }
}
