/*
 * Chooses between an open dialog and a save dialog for files.
 */
namespace Dravidor.GUI.Portable.Services
{
    public enum FileDialogType
    {
        Open,
        Save,
    }
}
