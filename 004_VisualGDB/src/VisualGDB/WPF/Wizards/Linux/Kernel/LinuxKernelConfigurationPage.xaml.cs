/*
 * Code-behind for a wizard page user control with two private handlers: one for a file selector's
 * path mapping and one routed click handler, GetHeaders_Click.
 */
using System.Windows;
using System.Windows.Controls;
using Dravidor.GUI.WPF.FilesAndLists;

namespace VisualGDB.WPF.Wizards.Linux.Kernel
{
    public partial class LinuxKernelConfigurationPage : UserControl
    {
        private void FileSelector_MapPath(object sender, MapPathEventArgs e)
        {
        }

        private void GetHeaders_Click(object sender, RoutedEventArgs e)
        {
        }
    }
}
