using System.IO;
using Dravidor.GUI.Portable.Services;
using VisualGDB.Common_GUI.WPF;

namespace GardaTec.Dialogs
{
	/// <summary>
	/// The new-project window's callbacks for a location on this computer: a project name that no
	/// file or folder in the location has yet, and a folder picker of the GUI service.
	/// </summary>
	public class SimpleLocalProjectItemWindowCallbacks : AddNewProjectItemWindow.INewProjectWindowItemCallbacks
	{
		readonly PortableGUIService _Service;

		public SimpleLocalProjectItemWindowCallbacks(PortableGUIService service)
		{
			_Service = service;
		}

		/// <summary>
		/// The name itself when the location has nothing under it, else the name with 2, 3, ...
		/// appended ("Project", "Project2").
		/// </summary>
		public string GetUniqueItemName(string location, string nameBase)
		{
			if (string.IsNullOrEmpty(location) || string.IsNullOrEmpty(nameBase))
				return nameBase;
			string candidate = nameBase;
			for (int i = 2; File.Exists(Path.Combine(location, candidate)) || Directory.Exists(Path.Combine(location, candidate)); i++)
				candidate = nameBase + i;
			return candidate;
		}

		/// <summary>
		/// The folder picked, or null when the picker was cancelled.
		/// </summary>
		public string BrowseForFolder(string location) => _Service.CommonDialogs.ShowOpenFolderDialog("Select a folder", location);
	}
}
