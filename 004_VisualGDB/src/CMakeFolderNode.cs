/*
 * Shows one folder of a CMake project in the solution tree and turns renames and drag-and-drop
 * onto it into CMake edits. Each edit is built as a change object and passed to the project's
 * Editor, so the CMake files change through that editor and not by direct file writes. A folder
 * only accepts drops, renames and edits when it has a build target behind it and the project has
 * no platform name set. Initialize picks the folder's path and its command handler before the node
 * is used.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MeldeTia.Tools;
using VisualGDB.CMakeClient;

class CMakeFolderNode : TreeItemWithUpdatedProperties<ProjectHost, CMakeImageIndex, CMakeProjectInfo.BuildTarget>, IEditableItem, IDropTarget, IOwnedItem
{
	public CMakeFolderNode(ProjectHost project, HierarchyBase<ProjectHost, CMakeImageIndex, CMakeProjectInfo.BuildTarget>.NodeArguments args, ServiceProvider serviceProvider) : base(project, args, serviceProvider, CMakeImageIndex.Folder_Normal_Closed, CMakeImageIndex.Folder_Normal_Open) 
	{
	}

	/// <summary>
	/// ItemKind, Label, Tag and the edit members are what the tree uses to treat this node as an
	/// editable folder.
	/// </summary>
	public ProjectItemType ItemKind { get { return ProjectItemType.Folder; } }
	public string Label { get { return Name; } }

	/// <summary>
	/// Only plain folder nodes of a project with no platform name can be edited, so a folder in any
	/// other mode stays read-only.
	/// </summary>
	public bool IsEditable { get { return Mode == ProjectMode.Folder && ParentProject.PlatformName == null; } }

	/// <summary>
	/// Expansion cannot be set through this interface; callers get NotSupportedException.
	/// </summary>
	public void SetExpanded(bool value) { throw new NotSupportedException(); }

	public void OnNameChanged(string value)
	{
	}

	/// <summary>
	/// Does nothing when the folder has no owning target. Otherwise it applies a subdirectory
	/// rename inside that same target, then updates the node's own path and caption. The trailing
	/// '/' is trimmed from the relative path first so the last path component is the folder name.
	/// </summary>
	public void Rename(string value)
	{
		var target = CMakeFolder.Target;
		if (target == null)
			return;

		string oldPath = CMakeFolder.RelativePath.TrimEnd('/');
		var change = new CMakeChanges.Edit.RenameSubdirectory(target, target, oldPath, PathHelper.ReplaceFileName(oldPath, value));
		ParentProject.Editor.ApplyChange(change);
		// The path is rebuilt from both its full and raw forms, and its absolute or relative kind
		// is kept.
		Path = new NullSettings(PathHelper.ReplaceFileName(Path.FullPath, value), PathHelper.ReplaceFileName(Path.RawPath, value), Path.Kind == PathKind.Absolute);
		UIDescription = value;
	}

	/// <summary>
	/// A drop is offered only when no platform name is set, at least one dragged item is a file or
	/// folder node, and this folder has a target.
	/// </summary>
	public ChildState GetDropEffect(IEnumerable<IOwnedItem> items)
	{
		if (ParentProject.PlatformName == null)
		{
			if (items.Any(item => item is HierarchyFileNode || item is CMakeFolderNode) && CMakeFolder.Target != null)
				return ChildState.Allowed;
		}
		return ChildState.None;
	}

	public void Drop(IEnumerable<IOwnedItem> items, ChildState dropEffect)
	{
		var target = CMakeFolder.Target;
		if (target == null)
			return;
		MoveItems(ParentProject, target, CMakeFolder.RelativePath, items);
	}

	/// <summary>
	/// Folder moves are applied one by one inside the loop. Source files are first grouped by their
	/// owning target and then moved in one change per target. Items that are neither a file with a
	/// source-file origin nor a folder with a target are skipped. If a folder check throws partway
	/// through, the folder moves already applied stay applied and no files are moved.
	/// </summary>
	public static void MoveItems(ProjectHost project, CMakeProjectInfo.BuildTarget target, string relativePath, IEnumerable<IOwnedItem> items)
	{
		var filesByTarget = new Dictionary<CMakeProjectInfo.BuildTarget, List<CMakeProjectInfo.SourceGroup.SourceFile>>();

		foreach (IOwnedItem item in items)
		{
			HierarchyFileNode fileNode = item as HierarchyFileNode;
			if (fileNode != null)
			{
				var sourceTarget = fileNode.Origin?.Owner as CMakeProjectInfo.BuildTarget;
				if (sourceTarget != null)
				{
					var sourceFile = fileNode.Origin.Item as CMakeProjectInfo.SourceGroup.SourceFile;
					if (sourceFile != null)
					{
						List<CMakeProjectInfo.SourceGroup.SourceFile> files;
						if (!filesByTarget.TryGetValue(sourceTarget, out files))
							filesByTarget[sourceTarget] = files = new List<CMakeProjectInfo.SourceGroup.SourceFile>();
						files.Add(sourceFile);
						// The continue stops a file node from also being tested as a folder.
						continue;
					}
				}
			}

			CMakeFolderNode folder = item as CMakeFolderNode;
			if (folder != null)
			{
				var folderTarget = folder.CMakeFolder.Target;
				if (folderTarget != null)
				{
					string folderPath = folder.CMakeFolder.FullPath;
					// The destination is the drop target's full path joined with relativePath. The
					// move is refused when IsSameOrNested reports it against the moved folder's
					// path, which stops a folder from being dropped into itself or into one of its
					// own subfolders.
					if (PathChecks.IsSameOrNested(System.IO.Path.Combine(target.FullPath, relativePath), folderPath))
						throw new Exception("Cannot move " + folderPath + " inside itself");

					// IsMove marks this as a move between targets, unlike Rename, which uses the
					// same target twice. The new relative path is the destination folder plus the
					// moved folder's own name.
					var move = new CMakeChanges.Edit.RenameSubdirectory(folderTarget, target, folder.CMakeFolder.RelativePath, PathUtilities.Combine(relativePath, PathUtilities.GetFileName(folder.CMakeFolder.FullPath), PathSemanticsFlags.Default)) { IsMove = true };
					project.Editor.ApplyChange(move);
				}
			}
		}

		// The prefix gets exactly one trailing '/'. For example, "src\" and "src//" both become
		// "src/". An empty or null path is passed through as it is, which means the target's root.
		string prefix = relativePath;
		if (!string.IsNullOrEmpty(prefix))
			prefix = prefix.TrimEnd('/', '\\') + "/";

		foreach (var kv in filesByTarget)
		{
			var move = new CMakeChanges.Edit.MoveSourceFiles(kv.Key, target, kv.Value, prefix);
			project.Editor.ApplyChange(move);
		}
	}

	/// <summary>
	/// Path is set first because the path-based handler below is built from it. A node with a
	/// target gets a target handler. A node without a target but with any build target among its
	/// items gets a path handler. Any other node has no command or context handler.
	/// </summary>
	protected override void Initialize(HierarchyBase<ProjectHost, CMakeImageIndex, CMakeProjectInfo.BuildTarget>.NodeArguments args)
	{
		Path = ParentProject.CreateFolderPath(args.RelativePath, args.Target, args.IsVirtual);
		if (args.Target != null)
		{
			var handler = new TargetCommandHandler<ProjectHost, CMakeProjectInfo.BuildTarget>(ParentProject, args.Target, args.Subdirectory);
			CommandHandler = handler;
			ContextHandler = handler;
			return;
		}

		if (args.Items.FirstOrDefault(item => item is CMakeProjectInfo.BuildTarget) != null)
		{
			var handler = new PathCommandHandler(ParentProject, Path);
			CommandHandler = handler;
			ContextHandler = handler;
			return;
		}

		CommandHandler = null;
		ContextHandler = null;
	}

	public object Tag { get { return null; } }

	/// <summary>
	/// Adding items is allowed exactly when the folder can be edited.
	/// </summary>
	public ChildState GetAddEffect(IEnumerable<IOwnedItem> items)
	{
		if (IsEditable)
			return ChildState.Allowed;
		return ChildState.None;
	}
}
