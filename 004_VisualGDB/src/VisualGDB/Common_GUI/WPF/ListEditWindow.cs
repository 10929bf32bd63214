using System.Linq;
using Dravidor.GUI.WPF.Dialogs;

namespace VisualGDB.Common_GUI.WPF
{
	/// <summary>
	/// Lets the user edit a list of strings, one entry per line.
	/// </summary>
	public static class ListEditWindow
	{
		/// <summary>
		/// Returns the edited entries without empty lines, or null when the user cancels. The
		/// separator is the one the caller joins the entries with; the editor shows one entry
		/// per line, so it does not appear here.
		/// </summary>
		public static string[] RunForSimpleList(string title, string[] items, char separator)
		{
			var result = MultiStringInputWindow.Run(title, "Enter one entry per line:", items);
			return result?.Where(s => s != "").ToArray();
		}
	}
}
