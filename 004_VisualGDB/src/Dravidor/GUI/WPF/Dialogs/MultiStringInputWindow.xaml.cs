/*
 * Asks the user for a list of strings in a modal dialog. The initial values are shown one per
 * line, joined with CRLF. On OK the text is split on '\n' and any trailing '\r' is trimmed, so
 * CRLF and LF endings give the same entries. Any other result of ShowDialog returns null.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using MeldeTia.Tools;

namespace Dravidor.GUI.WPF.Dialogs
{
	/// <summary>
	/// Interaction logic for MultiStringInputWindow.xaml
	/// </summary>
	public partial class MultiStringInputWindow : Window
	{
		public MultiStringInputWindow()
		{
			InitializeComponent();
		}


		public static string[] Run(string title, string prompt, string[] initialValue = null)
		{
			var wnd = new MultiStringInputWindow { Title = title };
			wnd.txtPrompt.Text = prompt;
			wnd.txtValue.Text = string.Join("\r\n", initialValue ?? new string[0]);

			if (wnd.ShowDialog() == true)
				return (wnd.txtValue.Text ?? "").Split('\n').ArraySelect(s => s.TrimEnd('\r'));
			return null;
		}
	}
}
