/*
 * How to scroll to a selection: not at all, simply, or centered.
 */
namespace Dravidor.GUI.WPF.AttachedProperties
{
    public enum SelectionScrollingMode
    {
        None,
        Simple,
        CenterView,
    }
}
