namespace VisualGDB.Backend.AdvancedProjectHelpers
{
	/// <summary>
	/// A folder of the tree that a target's CMake source groups make (source_group): unlike the
	/// virtual folders kept in the settings, it knows its parent, so its full group name can be
	/// written back to the CMake files. The root has no name.
	/// </summary>
	public class SourceGroupFolder : VirtualSourceFolder
	{
		public readonly SourceGroupFolder Parent;

		public SourceGroupFolder(SourceGroupFolder parent)
		{
			Parent = parent;
		}

		/// <summary>
		/// The group's name as CMake knows it: the names from the top group down, separated by
		/// '\'; null for the root.
		/// </summary>
		public string FullName => Parent?.FullName == null ? Name : Parent.FullName + "\\" + Name;

		protected override VirtualSourceFolder CreateSubfolder(string name) => new SourceGroupFolder(this) { Name = name };

		internal override CMakeProjectModel.FolderMode Mode => CMakeProjectModel.FolderMode.SourceGroups;
	}
}
