/*
 * A modal dialog that asks the user for one string, built and shown by the static Run method.
 */
namespace VisualGDB.Common_GUI.WPF {
	using System.Windows;
	using System.Windows.Controls;
	using System.Windows.Documents;
	using VisualGDB.GUI.WPF;

	/// <summary>
	/// Interaction logic for StringInputWindow.xaml
	/// </summary>
	public partial class StringInputWindow : Window {
		public StringInputWindow() {
			InitializeComponent();
			AdvancedMessageBox.FixWindowParent(this);
		}

		public static string Run(string title, string prompt, string label, string initialValue = "") {
			var dialog = new StringInputWindow() {
				Title = title,
			};

			dialog.txtLabel.Text = label;
			dialog.txtPrompt.Text = prompt;
			dialog.txtValue.Text = initialValue;

			// Only a true result returns the text; false or null give null, so callers can tell a
			// cancel from an empty entry.
			if (DialogService.ShowDialog(dialog) == true)
				return dialog.txtValue.Text;
			return null;
		}
	}
}
