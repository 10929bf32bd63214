using System;
using System.Linq;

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

		/// <summary>
		/// Replays the edits of the target's source groups that the build has not reported yet, in
		/// the order they were made: added files join their group, removed files leave it, a created
		/// group is made under its parent, a renamed group takes its new name and one renamed to
		/// null goes with its subgroups.
		/// </summary>
		internal void ApplyModifications(ProjectModel2.ModificationList modifications)
		{
			foreach (ProjectModel2.Modification modification in modifications.Items)
			{
				switch (modification.Type)
				{
					case ProjectModel2.ModificationType.AddedFiles:
						CreateFolderRecursively(modification.Group).Files.AddRange(modification.Files ?? new string[0]);
						break;
					case ProjectModel2.ModificationType.RemovedFiles:
						FindFolder(modification.Group)?.Files.RemoveAll(f => modification.Files?.Contains(f, PathComparer.Instance) == true);
						break;
					case ProjectModel2.ModificationType.CreatedGroup:
						CreateFolderRecursively(modification.Group).CreateFolderRecursively(modification.NewName);
						break;
					case ProjectModel2.ModificationType.RenamedGroup:
						int split = modification.Group.LastIndexOfAny(new[] { '\\', '/' });
						VirtualSourceFolder parent = split < 0 ? this : FindFolder(modification.Group.Substring(0, split));
						VirtualSourceFolder folder = parent?.Subfolders.FirstOrDefault(f => f.Name == modification.Group.Substring(split + 1));
						if (folder == null)
							break;
						if (modification.NewName == null)
							parent.Subfolders.Remove(folder);
						else
							folder.Name = modification.NewName;
						break;
				}
			}
		}

		VirtualSourceFolder FindFolder(string path)
		{
			VirtualSourceFolder folder = this;
			foreach (string name in (path ?? "").Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries))
				if ((folder = folder.Subfolders.FirstOrDefault(f => f.Name == name)) == null)
					break;
			return folder;
		}

		internal override CMakeProjectModel.FolderMode Mode => CMakeProjectModel.FolderMode.SourceGroups;
	}
}
