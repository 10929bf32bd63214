/*
 * User control for choosing a kernel release, with click handlers for editing releases, adding a
 * release and getting symbols. The accompanying template selector holds four data templates: empty
 * and valid releases, each in a normal and a small form.
 */
using System.Windows;
using System.Windows.Controls;
using BSPEngine;
using ZalmeZa.Commands;
using AlviVia;
using VisualGDB.LinuxKernel;

namespace VisualGDB.Common_GUI.WPF
{
  /// <summary>
  /// Interaction logic for KernelReleaseSelector.xaml
  /// </summary>
  public partial class KernelReleaseSelector : UserControl
  {
    public KernelReleaseSelector()
    {
      InitializeComponent();
    }

    void EditReleases_Click(object sender, RoutedEventArgs e)
    {
    }


    void AddNewRelease_Click(object sender, RoutedEventArgs e)
    {
    }

    void GetSymbols_Click(object sender, RoutedEventArgs e)
    {
    }
  }

  /// <summary>
  /// The templates are plain settable properties, so markup can assign each one by name.
  /// </summary>
  public class KernelReleaseTemplateSelector : DataTemplateSelector
  {
    public DataTemplate EmptyRelease { get; set; }
    public DataTemplate ValidRelease { get; set; }
    public DataTemplate EmptyReleaseSmall { get; set; }
    public DataTemplate ValidReleaseSmall { get; set; }
   
  }
}
