/*
 * Shows a colorized log in a modal window: Run creates the window, reveals the caption label only
 * when a label is given, binds the log to the log box through its DataContext and blocks until the
 * window closes.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using Dravidor.GUI.Portable.Text;
using Dravidor.GUI.WPF.Controls.Specialized;

namespace Dravidor.GUI.WPF.Dialogs
{
	/// <summary>
	/// Interaction logic for LogViewWindow.xaml
	/// </summary>
	public partial class LogViewWindow : Window
	{
		public LogViewWindow()
		{
			InitializeComponent();
		}

		public static void Run(FastColorizedLog log, string label = null)
		{
			var wnd = new LogViewWindow();
			if (label != null)
			{
				wnd.label.Content = label;
				wnd.label.Visibility = Visibility.Visible;
			}
			wnd.logBox.DataContext = log;
			wnd.ShowDialog();
		}
	}
}
