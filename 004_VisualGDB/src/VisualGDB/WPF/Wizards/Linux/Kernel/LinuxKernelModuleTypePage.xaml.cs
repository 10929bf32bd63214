using System.Windows;
using System.Windows.Controls;

namespace VisualGDB.WPF.Wizards.Linux.Kernel
{
    /// <summary>
    /// Interaction logic for LinuxKernelModuleTypePage.xaml
    /// </summary>
    internal partial class LinuxKernelModuleTypePage : UserControl
    {
    }
}
