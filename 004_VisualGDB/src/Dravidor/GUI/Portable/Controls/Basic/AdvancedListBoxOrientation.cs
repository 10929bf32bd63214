/*
 * Picks vertical, horizontal or tabular layout for an advanced list box.
 */
namespace Dravidor.GUI.Portable.Controls.Basic
{
    public enum AdvancedListBoxOrientation
    {
        Vertical,
        Horizontal,
        Tabular
    }
}
