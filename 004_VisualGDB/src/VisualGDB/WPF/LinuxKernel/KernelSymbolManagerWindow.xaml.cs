/*
 * Code-behind for a window whose private methods take routed click signatures. They are named for
 * importing a kernel, for deleting, repairing and rescanning releases, for clearing incomplete
 * ones, and for opening or configuring the local cache. The window also has a list editor's
 * edit-value callback and a list box key preview handler.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using VisualGDBExtensibility;
using System.Windows.Threading;
using Dravidor;
using Microsoft.Win32;
using Dravidor.GUI.WPF.FilesAndLists;
using VisualGDB.Common_GUI;

namespace VisualGDB.WPF.LinuxKernel
{
    public partial class KernelSymbolManagerWindow : Window
    {
        private void BasicListEditor_EditValue(object sender, Dravidor.GUI.Portable.FilesAndLists.EditListEventArgs e)
        {
        }

        private void ImportNewKernel_Click(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// PreviewKeyDown is a tunneling event, so this runs before the list box's own key handling
        /// and can mark a key as handled to stop it.
        /// </summary>
        private void ListBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
        }

        private void ConfigureCacheDirectory(object sender, RoutedEventArgs e)
        {
        }

        private void OpenLocalCache_Click(object sender, RoutedEventArgs e)
        {
        }

        private void DeleteRelease_Click(object sender, RoutedEventArgs e)
        {
        }

        private void RepairRelease_Click(object sender, RoutedEventArgs e)
        {
        }

        private void DeleteIncompleteReleases_Click(object sender, RoutedEventArgs e)
        {
        }

        private void RescanRelease_Click(object sender, RoutedEventArgs e)
        {
        }
    }
}
