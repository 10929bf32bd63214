using System.Windows.Controls;

namespace VisualGDB.WPF.Wizards.Linux.KernelRelease
{
  /// <summary>
  /// Interaction logic for ImportBuiltKernelPage.xaml
  /// </summary>
  internal partial class ImportBuiltKernelPage : UserControl
  {
    /// <summary>
    /// Page that asks for the folder holding the genksyms output when the kernel gives no module
    /// symbols.
    /// </summary>
    public ImportBuiltKernelPage()
    {
      InitializeComponent();
    }
  }
}
