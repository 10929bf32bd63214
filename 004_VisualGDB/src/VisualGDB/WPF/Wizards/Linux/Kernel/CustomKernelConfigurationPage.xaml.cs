/*
 * Code-behind for a wizard page user control with a FileSelector_MapPath handler that takes the
 * file selector's MapPathEventArgs when a path is mapped.
 */
using Dravidor.GUI.WPF.FilesAndLists;
using System.Windows;
using System.Windows.Controls;

namespace VisualGDB.WPF.Wizards.Linux.Kernel
{
    /// <summary>
    /// Interaction logic for CustomKernelConfigurationPage.xaml
    /// </summary>
    public partial class CustomKernelConfigurationPage : UserControl
    {
        private void FileSelector_MapPath(object sender, MapPathEventArgs e)
        {
        }
    }
}
