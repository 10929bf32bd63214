using System.Linq;
using Dravidor.GUI.Portable.FilesAndLists;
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

		/// <summary>
		/// Edits a typed list the same way, telling the user what each line holds (a variable line
		/// is NAME=VALUE). Returns null when the user cancels.
		/// </summary>
		public static string[] Run(string title, ListType type, string[] items, char separator)
		{
			string prompt = type == ListType.Variable ? "Enter one NAME=VALUE entry per line:" : "Enter one entry per line:";
			return MultiStringInputWindow.Run(title, prompt, items)?.Where(s => s != "").ToArray();
		}
	}
}
