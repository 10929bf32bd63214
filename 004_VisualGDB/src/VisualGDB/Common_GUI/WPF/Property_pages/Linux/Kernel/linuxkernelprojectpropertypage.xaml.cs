/*
 * Hosts a Linux kernel project property page. The constructor loads the XAML and then creates one
 * controller, which serves as the page's binding source and also hands the page back through
 * WPFControl.
 */
using System.Windows.Controls;
using Dravidor;
using Dravidor.GUI.WPF.Basics;


namespace VisualGDB.Common_GUI.WPF.Property_pages.Linux.Kernel
{
  /// <summary>
  /// Interaction logic for LinuxKernelProjectPropertyPage.xaml
  /// </summary>
  internal partial class LinuxKernelProjectPropertyPage : UserControl
  {
    public LinuxKernelProjectPropertyPage()
    {
      InitializeComponent();
      // The same instance becomes both Controller and DataContext, so bindings and code callers
      // share one state.
      DataContext = Controller = new ControllerImpl(this);
    }

    public ControllerImpl Controller { get; private set; }

    /// <summary>
    /// WPFControl returns the page given to the constructor, which fulfils that member of the
    /// IPropertyPageController interface.
    /// </summary>
    public class ControllerImpl : NotifyPropertyChangedImpl, Common.IPropertyPageController
    {
      public System.Windows.UIElement WPFControl { get; private set; }

      public ControllerImpl(LinuxKernelProjectPropertyPage control)
      {
        WPFControl = control;
      }
    }
  }
}
