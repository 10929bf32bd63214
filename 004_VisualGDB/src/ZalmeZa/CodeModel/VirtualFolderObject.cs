using System.Collections.Generic;
using System.Linq;
using VisualGDB.Backend.Subsystems.Build.CMake;

namespace ZalmeZa.CodeModel
{
	/// <summary>
	/// A virtual folder of the project tree as the code model shows it: the saved folder, its
	/// subfolders, and the model items (targets) that the folder's Contents list names.
	/// </summary>
	public class VirtualFolderObject : IIdentifiable
	{
		public readonly CMakeBuildSubsystemSettings.VirtualProjectItemFolder Folder;
		public readonly VirtualFolderObject Parent;
		public readonly List<VirtualFolderObject> SubfolderObjects = new List<VirtualFolderObject>();
		public readonly List<IIdentifiable> MatchedItems = new List<IIdentifiable>();

		public VirtualFolderObject(CMakeBuildSubsystemSettings.VirtualProjectItemFolder folder, VirtualFolderObject parent)
		{
			Folder = folder;
			Parent = parent;
		}

		/// <summary>
		/// The folder's path from the root of the virtual folders, e.g. "vfolder://Libs/Drivers".
		/// </summary>
		public string URL => Parent == null ? "vfolder://" + Folder.Name : Parent.URL + "/" + Folder.Name;

		public string UniqueID => URL;

		/// <summary>
		/// The subfolders first, then the matched items.
		/// </summary>
		public IEnumerable<IIdentifiable> Contents => SubfolderObjects.Cast<IIdentifiable>().Concat(MatchedItems);
	}
}
