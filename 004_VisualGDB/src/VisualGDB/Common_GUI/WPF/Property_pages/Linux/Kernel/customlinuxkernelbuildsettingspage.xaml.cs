/*
 * Code-behind for a WPF user control with kernel build settings. It declares click handlers for
 * building the kernel, for installing it with or without modules, for downloading the image or
 * everything, and for installing to an embedded target.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using Dravidor;
using ZalmeZa.Commands;
using VisualGDB.LinuxKernel;

namespace VisualGDB.Common_GUI.WPF.Property_pages.Linux.Kernel
{
  /// <summary>
  /// Interaction logic for CustomLinuxKernelBuildSettingsPage.xaml
  /// </summary>
  public partial class CustomLinuxKernelBuildSettingsPage : UserControl
  {
    public CustomLinuxKernelBuildSettingsPage()
    {
    }

    private void BuildKernel_Click(object sender, RoutedEventArgs e)
    {
    }

    private void InstallWithoutModules_Click(object sender, RoutedEventArgs e)
    {
    }

    private void InstallWithModules_Click(object sender, RoutedEventArgs e)
    {
    }

    private void DownloadImage_Click(object sender, RoutedEventArgs e)
    {
    }

    private void DownloadAll_Click(object sender, RoutedEventArgs e)
    {
    }

    private void InstallEmbedded_Click(object sender, RoutedEventArgs e)
    {
    }
  }
}
