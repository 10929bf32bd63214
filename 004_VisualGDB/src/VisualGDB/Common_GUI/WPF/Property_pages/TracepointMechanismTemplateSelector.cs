/*
 * Chooses a data template for tracepoint mechanism items by delegating to the property page
 * controller, passing this selector along with its settable Syscalls template.
 */
namespace VisualGDB.Common_GUI.WPF.Property_pages
{
	public class TracepointMechanismTemplateSelector : System.Windows.Controls.DataTemplateSelector
	{
		public System.Windows.DataTemplate Syscalls { get; set; }

		public override System.Windows.DataTemplate SelectTemplate (object item, System.Windows.DependencyObject container)
		{
			return EmbeddedTracingPropertyPage.ControllerImpl.SelectMechanismTemplate (item, this);
		}
	}
}
