/*
 * Minimal dialog whose OK and Cancel buttons only set DialogResult to true or false, which closes
 * a window shown with ShowDialog.
 */
using System.Windows;

namespace SmarTTY.GUI
{
	/// <summary>
	/// Interaction logic for QuickConnectionWindow.xaml
	/// </summary>
	public partial class QuickConnectionWindow : Window
	{
		public QuickConnectionWindow()
		{
			InitializeComponent();
		}

		private void OK_Click(object sender, RoutedEventArgs e)
		{
			DialogResult = true;
		}

		private void Cancel_Click(object sender, RoutedEventArgs e)
		{
			DialogResult = false;
		}
	}
}
