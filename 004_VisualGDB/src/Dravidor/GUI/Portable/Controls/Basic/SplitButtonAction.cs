/*
 * What a split button does: nothing, show a popup, or toggle checked.
 */
namespace Dravidor.GUI.Portable.Controls.Basic
{
    public enum SplitButtonAction
    {
        None,
        ShowPopup,
        ToggleChecked,
    }
}
