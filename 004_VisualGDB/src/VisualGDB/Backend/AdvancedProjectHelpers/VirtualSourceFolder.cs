using System;
using System.Collections.Generic;
using System.Linq;

namespace VisualGDB.Backend.AdvancedProjectHelpers
{
	/// <summary>
	/// A folder of the project tree that exists only in the project settings: it groups source
	/// files (paths relative to the target) under a name, and may hold further folders.
	/// </summary>
	public class VirtualSourceFolder
	{
		public string Name;
		public List<string> Files = new List<string>();
		public List<VirtualSourceFolder> Subfolders = new List<VirtualSourceFolder>();

		/// <summary>
		/// The folder at the path below this one (its names separated by '\\' or '/', as CMake's
		/// source groups name them), made where it is missing. An empty path gives this folder.
		/// </summary>
		public VirtualSourceFolder CreateFolderRecursively(string path)
		{
			VirtualSourceFolder folder = this;
			foreach (string name in (path ?? "").Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries))
			{
				VirtualSourceFolder subfolder = folder.Subfolders.FirstOrDefault(f => f.Name == name);
				if (subfolder == null)
					folder.Subfolders.Add(subfolder = folder.CreateSubfolder(name));
				folder = subfolder;
			}
			return folder;
		}

		protected virtual VirtualSourceFolder CreateSubfolder(string name) => new VirtualSourceFolder { Name = name };

		/// <summary>
		/// The grouping that the folder belongs to: a folder kept in the project's settings is a
		/// virtual folder.
		/// </summary>
		internal virtual CMakeProjectModel.FolderMode Mode => CMakeProjectModel.FolderMode.VirtualFolders;

		/// <summary>
		/// Makes the tree nodes of this folder and its subfolders for a target: each folder takes
		/// the file nodes that it lists (by their paths relative to the target) out of files; the
		/// nodes that no folder lists stay there. The folders' IDs start with category (the filter
		/// the tree shows them under).
		/// </summary>
		internal BackendObject<_ProjectType, _IconIndexType, _TargetType> CreateBackendObjectRecursively<_ProjectType, _IconIndexType, _TargetType>(_ProjectType project, _TargetType target, Dictionary<string, SourceNodeBase<_ProjectType, _IconIndexType, _TargetType>.FileNode> files, string category)
			where _ProjectType : CMakeProjectModel
			where _IconIndexType : Enum
			where _TargetType : BuildTarget
		{
			return CreateBackendObject(project, target, files, null, "vfolder:" + category);
		}

		BackendObject<_ProjectType, _IconIndexType, _TargetType> CreateBackendObject<_ProjectType, _IconIndexType, _TargetType>(_ProjectType project, _TargetType target, Dictionary<string, SourceNodeBase<_ProjectType, _IconIndexType, _TargetType>.FileNode> files, BackendObject<_ProjectType, _IconIndexType, _TargetType> parent, string uniqueID)
			where _ProjectType : CMakeProjectModel
			where _IconIndexType : Enum
			where _TargetType : BuildTarget
		{
			var result = new BackendObject<_ProjectType, _IconIndexType, _TargetType>(this, parent, project, target, uniqueID);
			result.Subfolders = Subfolders.Select(f => f.CreateBackendObject(project, target, files, result, uniqueID + "/" + f.Name)).ToArray();
			var children = new List<IIdentifiable>(result.Subfolders);
			foreach (string file in Files)
			{
				if (files.TryGetValue(file, out var node))
				{
					children.Add(node);
					files.Remove(file);
				}
			}
			result.Children = children.ToArray();
			return result;
		}

		/// <summary>
		/// Renames the file in this folder and its subfolders (the new name replaces the last part
		/// of its path), or removes it when newName is empty.
		/// </summary>
		public void RemoveOrRenameAllReferencesToFileRecursively(string fileName, string newName)
		{
			for (int i = Files.Count - 1; i >= 0; i--)
			{
				if (!PathComparer.Instance.Equals(Files[i], fileName))
					continue;
				if (string.IsNullOrEmpty(newName))
					Files.RemoveAt(i);
				else
				{
					int slash = Files[i].LastIndexOfAny(new[] { '/', '\\' });
					Files[i] = Files[i].Substring(0, slash + 1) + newName;
				}
			}

			foreach (var subfolder in Subfolders)
				subfolder.RemoveOrRenameAllReferencesToFileRecursively(fileName, newName);
		}

		/// <summary>
		/// A folder of the tree as it is shown for one target: its subfolders and the file nodes
		/// that it lists.
		/// </summary>
		internal class BackendObject<_ProjectType, _IconIndexType, _TargetType> : IIdentifiable
			where _ProjectType : CMakeProjectModel
			where _IconIndexType : Enum
			where _TargetType : BuildTarget
		{
			public readonly VirtualSourceFolder Folder;
			public readonly BackendObject<_ProjectType, _IconIndexType, _TargetType> Parent;
			public readonly _ProjectType Project;
			public readonly _TargetType Target;

			public BackendObject<_ProjectType, _IconIndexType, _TargetType>[] Subfolders;

			/// <summary>
			/// The subfolders, then the file nodes of the folder.
			/// </summary>
			public IIdentifiable[] Children;

			public BackendObject(VirtualSourceFolder folder, BackendObject<_ProjectType, _IconIndexType, _TargetType> parent, _ProjectType project, _TargetType target, string uniqueID)
			{
				Folder = folder;
				Parent = parent;
				Project = project;
				Target = target;
				UniqueID = uniqueID;
			}

			public string UniqueID { get; }

			public BackendObject<_ProjectType, _IconIndexType, _TargetType> RootFolder => Parent?.RootFolder ?? this;
		}

		/// <summary>
		/// Compares paths as the Windows file system does: case does not matter, and '/' and '\'
		/// count as the same separator.
		/// </summary>
		public class PathComparer : IEqualityComparer<string>
		{
			public static readonly PathComparer Instance = new PathComparer();

			static string Normalize(string path) => path?.Replace('\\', '/');

			public bool Equals(string x, string y) => StringComparer.OrdinalIgnoreCase.Equals(Normalize(x), Normalize(y));

			public int GetHashCode(string obj) => obj == null ? 0 : StringComparer.OrdinalIgnoreCase.GetHashCode(Normalize(obj));
		}
	}
}
