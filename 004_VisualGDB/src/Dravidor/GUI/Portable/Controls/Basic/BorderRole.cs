/*
 * Lists six border roles, with None as the default zero value.
 */
namespace Dravidor.GUI.Portable.Controls.Basic
{
    public enum BorderRole
    {
        None,
        BottomBar,
        HighlightableElement,
        IndentedContents,
        SideBar,
        ThemedOverlay,
    }
}
