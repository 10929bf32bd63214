/*
 * Code-behind for a custom kernel release wizard page; it declares only a handler for a file
 * selector's MapPath event.
 */
using System.Windows.Controls;
using Dravidor;
using Dravidor.GUI.WPF.FilesAndLists;
using VisualGDB.WPF.Wizards.Linux.KernelRelease;

namespace VisualGDB.WPF.Wizards.Linux.KernelRelease
{
  /// <summary>
  /// Interaction logic for CustomKernelReleasePage.xaml
  /// </summary>
  internal partial class CustomKernelReleasePage : UserControl
  {
    private void FileSelector_MapPath(object sender, MapPathEventArgs e)
    {
    }
  }
}
