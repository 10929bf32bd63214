/*
 * The two directions for mapping a path between browse and text box.
 */
namespace Dravidor.GUI.WPF.FilesAndLists
{
    public enum PathMapDirection
    {
        BrowseToTextBox,
        TextBoxToBrowse,
    }
}
