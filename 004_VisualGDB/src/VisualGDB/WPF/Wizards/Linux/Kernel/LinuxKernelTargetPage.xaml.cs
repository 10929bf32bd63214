using System.Windows;
using System.Windows.Controls;
using VisualGDB.Common_GUI.WPF;

namespace VisualGDB.WPF.Wizards.Linux.Kernel
{
    /// <summary>
    /// Interaction logic for LinuxKernelTargetPage.xaml
    /// </summary>
    internal partial class LinuxKernelTargetPage : UserControl
    {
    }
}
