/*
 * Gets and sets a default directory string for each WPF FrameworkElement.
 */
using System.Windows;

namespace Dravidor.GUI.WPF.FilesAndLists
{
    public interface IPersistentDirectoriesManager
    {
        string TryGetDefaultDirectory(FrameworkElement element);
        void SetDefaultDirectory(FrameworkElement element, string dir);
    }
}
