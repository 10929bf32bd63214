/*
 * Code-behind for a kernel debug settings page. Its two methods match the Func signatures of
 * KernelSessionSettingsControl's ProvideDeployTarget and ProvideKernelModuleList events. As
 * written, both return null.
 */
using System.Windows;
using System.Windows.Controls;
using VisualGDB.Common_GUI.WPF;
using VisualGDB.LinuxKernel;
using ZalmeZa.Commands;

namespace VisualGDB.Common_GUI.WPF.Property_pages.Linux.Kernel
{
  /// <summary>
  /// Interaction logic for LinuxKernelDebugSettingsPage.xaml
  /// </summary>
  public partial class LinuxKernelDebugSettingsPage : UserControl
  {
    public LinuxKernelDebugSettingsPage()
    {
    }
    RemoteHostSettings KernelSessionSettingsControl_ProvideDeployTarget()
    {
      return null;
    }
    public InTreeKernelModule[] ProvideKernelModuleList()
    {
      return null;
    }
  }
}
