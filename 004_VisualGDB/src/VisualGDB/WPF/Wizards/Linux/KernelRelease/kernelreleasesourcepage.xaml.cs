using System.Windows.Controls;

namespace VisualGDB.WPF.Wizards.Linux.KernelRelease
{
  /// <summary>
  /// Interaction logic for KernelReleaseSourcePage.xaml
  /// </summary>
  internal partial class KernelReleaseSourcePage : UserControl
  {
    /// <summary>
    /// Page that asks for kernel type headers when the load address cannot be found in the symbol
    /// maps.
    /// </summary>
    public KernelReleaseSourcePage()
    {
      InitializeComponent();
    }
  }
}
