/*
 * Builds and edits the source tree of an app target. AppSourcesFolder computes a folder's children
 * by merging its existing child nodes with out-of-tree sources and linked resources, then applies
 * the renames, deletions and added resources queued in the app's pending changes. AppFileNode and
 * AddItemsCommand send user edits to one of two places: the project file for linked resources,
 * followed by reloading out-of-tree sources, or the pending-changes record for in-tree files.
 * After each edit the root node refreshes or reloads the project tree, and that runs LoadChildren
 * again on the updated state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using VisualGDB.Common_GUI.WPF;
using VisualGDB.ExternalProjectSubsystems;
using VisualGDB.ExternalProjectSubsystems.Embedded.Xilinx;
using VisualGDB.ExternalProjectSubsystems.Embedded.Xilinx.Backend;
using MeldeTia.Tools;
using System.IO;
using Dravidor;
using VisualGDB.Backend;
using ParsedVitisWorkspace = VisualGDB.ExternalProjectSubsystems.Embedded.Xilinx.Backend.ParsedVitisWorkspace;

class AppSourcesFolder : BackendFolderNode<BackendContext, ImageCatalog.ImageIndex, ParsedVitisWorkspace.ParsedTarget>
{
	public AppSourcesFolder(BackendContext root, BackendItemFactory factory, FolderItem folder) : base(root, factory, folder, ImageCatalog.ImageIndex.Folder_Normal_Open, ImageCatalog.ImageIndex.Folder_Normal_Closed)
	{
		AddImpl = new AddItemsCommand(this);
	}

	/// <summary>
	/// When the payload is not a parsed app, the siblings' nodes are returned unchanged, with null
	/// becoming an empty array. Otherwise the result lists subfolders first, then files, then any
	/// other nodes, with the first two groups sorted by relative path using Windows path
	/// comparison.
	/// </summary>
	protected override ChildNode[] LoadChildren(BackendTreeBase<BackendContext, ImageCatalog.ImageIndex, ParsedVitisWorkspace.ParsedTarget>.FolderNodeBase siblings)
	{
		var app = siblings.Payload as ParsedVitisWorkspace.ParsedApp;

		if (app == null)
			return siblings.AllNodes ?? new ChildNode[0];

		var expected = new List<BackendTreeBase<BackendContext, ImageCatalog.ImageIndex, ParsedVitisWorkspace.ParsedTarget>.TargetNode>();
		var existing = new List<BackendTreeBase<BackendContext, ImageCatalog.ImageIndex, ParsedVitisWorkspace.ParsedTarget>.FolderNodeBase>();
		var unmatched = new List<ChildNode>();

		// Existing folder nodes are kept as subfolders. Existing file nodes join the expected
		// list, so pending renames and deletions below also apply to them. Any other node is
		// passed through unchanged at the end.
		foreach (var ch in siblings.AllNodes.EnsureNotNull())
		{
			if (ch is BackendTreeBase<BackendContext, ImageCatalog.ImageIndex, ParsedVitisWorkspace.ParsedTarget>.FolderNodeBase folder)
				existing.Add(folder);
			else if (ch is BackendTreeBase<BackendContext, ImageCatalog.ImageIndex, ParsedVitisWorkspace.ParsedTarget>.TargetNode item)
				expected.Add(item);
			else
				unmatched.Add(ch);
		}

		string targetProjectDir = Path.GetFullPath(siblings.Descriptor.FullPath);

		// Holds the first-level subfolder names implied by sources that lie deeper below this
		// folder. Because the comparison ignores case, "Src" and "src" give a single folder.
		HashSet<string> foundRelativeSources = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);

		var pd = new ItemOwner(app.BaseDirectory, PathComparison.Windows);

		// Pending linked resources are wrapped with only a Name, so their RelativePath is null and
		// they take the plain-file branch below.
		foreach (var src in app.OutOfTreeSources.Concat(app.PendingChanges.LinkedResources.Select(x => new EclipseResource { Name = x })))
		{
			// A source whose path cannot be resolved is skipped, so the remaining entries are
			// still listed.
			try
			{
				string fullName = Path.GetFullPath(Path.Combine(app.BaseDirectory, src.Name));
				// Only sources under this folder that the filter accepts are used, and a missing
				// filter accepts every source. Example: folder C:\w\app\src and source
				// "src\drv\a.c" give relative path "drv\a.c", which splits to Key "drv", so only
				// subfolder "drv" is recorded. Source "src\a.c" has no separator, so Key is the
				// null default and it becomes a file node.
				if (FilesystemHelper.PathStartsWith(fullName, targetProjectDir) && (siblings.FilteringLogic?.Invoke(siblings, Path.GetFileName(src.Name), false) ?? true))
				{
					var r = FilesystemHelper.GetRelativePath(targetProjectDir, fullName, false).SplitAtFirstOccurenceOf('\\', null, null);
					if (r.Key == null)
					{
						// Entries without RelativePath use the folder's own image.
						if (src.RelativePath == null)
							expected.Add(new BackendTreeBase<BackendContext, ImageCatalog.ImageIndex, ParsedVitisWorkspace.ParsedTarget>.TargetNode(pd.GetLongWindowsPath(src.Name), app, ItemPolicy.DirectlyEnumerable) { ImageIndex = (int)siblings.Image.Value });
						else
						{
							// Linked resources are shown under their RelativePath. The icon comes
							// from the filter when it is a FileGroupSource and is the generic file
							// icon otherwise. ExtraInfo carries the full path and the resource,
							// and AppFileNode relies on it to edit the project file instead of the
							// pending changes.
							var resourceIcon = (siblings.FilteringLogic as FileGroupSource)?.Icon ?? ImageCatalog.ImageIndex.File_Generic;
							expected.Add(new BackendTreeBase<BackendContext, ImageCatalog.ImageIndex, ParsedVitisWorkspace.ParsedTarget>.TargetNode(pd.GetLongWindowsPath(src.RelativePath), app, ItemPolicy.DirectlyEnumerable) { ImageIndex = (int)resourceIcon, ExtraInfo = new LinkedResourceInfo { FullPath = fullName, EclipseResource = src } });
						}
					}
					else
						foundRelativeSources.Add(r.Key);
				}
			}
			catch (Exception)
			{
			}
		}

		{
			var changes = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);

			for (int i = 0; i < expected.Count; i++)
			{
				bool wasDeleted = false;

				// Follows a chain of renames: each rename changes the node's path, and the loop
				// looks up the new path again, so A→B plus B→C ends at C. A null target means
				// deletion: the node is removed and i steps back so the next element is not
				// skipped.
				while (app.PendingChanges.OtherChanges.TryGetValue(expected[i].Descriptor.FullPath, out var newName))
				{
					if (newName == null)
					{
						expected.RemoveAt(i--);
						wasDeleted = true;
						break;
					}
					else
					{
						expected[i].RenameSourceFile(newName, false);
					}
				}

				if (!wasDeleted)
					changes.Add(expected[i].Descriptor.RelativePath);
			}

			foreach (var pendingResource in app.PendingChanges.AddedResources)
			{
				// Added resources under this folder contribute only their first path segment. For
				// example, C:\w\app\src\drv\x.c under C:\w\app\src gives rel "drv\x.c" and Key
				// "drv".
				if (pendingResource.StartsWith(targetProjectDir + "\\", StringComparison.InvariantCultureIgnoreCase))
				{
					var rel = pendingResource.Substring(targetProjectDir.Length + 1).TrimStart('\\');
					var rp = rel.SplitAtFirstOccurenceOf('\\', rel, null);
					var relativeRootFolder = rp.Key;

					if (!string.IsNullOrEmpty(relativeRootFolder))
						foundRelativeSources.Add(relativeRootFolder);
				}
			}

			// Names that already exist as folder nodes are dropped, so each subfolder appears
			// once. The remaining names become new folder nodes cloned from siblings.
			foreach (var ex in existing)
				foundRelativeSources.Remove(ex.Descriptor.RelativePath);

			foreach (var relativeRootChild in foundRelativeSources)
				existing.Add(siblings.CloneWithName(relativeRootChild));

			existing.Sort((c, b) => StringPathComparer.Windows.Compare(c.Descriptor.RelativePath, b.Descriptor.RelativePath));
			expected.Sort((c, b) => StringPathComparer.Windows.Compare(c.Descriptor.RelativePath, b.Descriptor.RelativePath));

			return existing.Cast<ChildNode>().Concat(expected.Cast<ChildNode>()).Concat(unmatched).ToArray();
		}
	}

	public override CheckStatus ItemStatus
	{
		get
		{
			// A folder backed by a resource-directory reference reports Disconnect. Checking or
			// unchecking it removes that reference in SetChecked.
			if ((Folder as FolderItem)?.FolderReference != null)
				return CheckStatus.Disconnect;

			return base.ItemStatus;
		}
	}

	public override void SetChecked(bool value)
	{
		bool appChanged = false;
		// The reference is removed from settings and saved. The base toggle runs only if the
		// directory exists on disk. The applications are reloaded when the folder belongs to an
		// app or a reference was removed, so the tree shows the change.
		var folder = (Folder as FolderItem)?.FolderReference;

		if (folder != null)
		{
			appChanged = true;
			RootNode.Settings.ProjectModeSettings.ResourceDirectories.Remove(folder);
			((ProjectContext)RootNode).SaveSettings();
		}

		if (Directory.Exists(Folder.Descriptor.FullPath))
			base.SetChecked(value);

		if ((Folder.Payload is ParsedVitisWorkspace.ParsedApp) || appChanged)
			RootNode.LoadProjectTree(BackendContext.LoadTreeFlags.LoadApplications);
	}

	public override void RenameItem(string newFilePath)
	{
		// Renaming an app's folder reloads the applications, so child nodes are rebuilt under the
		// new path.
		base.RenameItem(newFilePath);

		if (Folder.Payload is ParsedVitisWorkspace.ParsedApp)
			RootNode.LoadProjectTree(BackendContext.LoadTreeFlags.LoadApplications);
	}

	/// <summary>
	/// Add-item command for app folders. CanAddItems enables it only when the folder's payload is a
	/// parsed app.
	/// </summary>
	public class AddItemsCommand : AddItem
	{
		public AddItemsCommand(AppSourcesFolder owner) : base(owner)
		{
			this.owner = owner;
		}

		protected override string PromptNewItemPath(out string action)
		{
			List<AddNewProjectItemWindow.Item> extraItems = new List<AddNewProjectItemWindow.Item>();
			owner.RootNode.AddExtraItems(null, extraItems);

			var result = AddNewProjectItemWindow.Run(extraItems.ToArray(), owner.Folder.Descriptor.FullPath, new GuiHooks<BackendContext>(owner.RootNode));
			// The action comes from the chosen item's Tag, or is empty when the Tag is not a
			// string. The new path is registered with the pending changes before it is returned;
			// this does nothing when the payload is not an app.
			action = result.Item.Tag as string ?? "";

			var filePath = Path.Combine(result.Location, result.FinalName);

			var app = owner.Folder.Payload as ParsedVitisWorkspace.ParsedApp;
			app?.PendingChanges?.IncludeFileIfNeeded(filePath);

			return filePath;
		}

		protected override void AddExistingFiles()
		{
			var app = owner.Folder.Payload as ParsedVitisWorkspace.ParsedApp ?? throw new Exception("Failed to locate the app object");

			var dialog = new Microsoft.Win32.OpenFileDialog { Title = "Add Files to Target", Filter = "Sources and Headers|*.c;*.cpp;*.S;*.h;*.hpp;*.ld", Multiselect = true };

			if (dialog.ShowDialog() != true)
				return;

			var appDir = app.BaseDirectory;
			var bspRoot = owner.Folder.Descriptor.FullPath;

			foreach (var f in dialog.FileNames)
			{
				var inTree = FilesystemHelper.GetRelativePath(appDir, f, false);
				// A file outside the app directory has a relative path that climbs up with "..\"
				// or stays rooted, for example on another drive. Such a file is added as a linked
				// resource named after the file under this folder and pointing back at the
				// original. In-tree files are only included through the pending changes.
				if (inTree.StartsWith("..\\") || Path.IsPathRooted(inTree))
				{
					var bspDir = Path.Combine(bspRoot, Path.GetFileName(f));
					EclipseProjectFileTools.AddResource(app.EclipseProjectFile, new EclipseResource { Name = FilesystemHelper.GetRelativePath(appDir, bspDir, false), Type = "1", RelativePath = inTree });
					app.LoadOutOfTreeSources();
				}
				else
					app.PendingChanges?.IncludeFileIfNeeded(f);
			}

			ApplyAddedFiles(IncludeOutcome.Default, dialog.FileNames.ArraySelect(Path.GetFileName));
		}

		protected override void ApplyAddedFiles(IncludeOutcome outcome, params string[] paths)
		{
			var app = owner.Folder.Payload as ParsedVitisWorkspace.ParsedApp;

			// Only the Created outcome excludes each path from the app under this folder. The tree
			// is refreshed for every outcome.
			if (outcome == IncludeOutcome.Created && app != null)
			{
				foreach (var p in paths)
					app.PendingChanges.ExcludeFromApp(owner.Folder.Descriptor.FullPath, p);
			}

			owner.RootNode.RefreshProjectTree();
		}

		protected override bool CanAddItems => owner.Folder?.Payload is ParsedVitisWorkspace.ParsedApp;
	}
}

class AppFileNode : BackendFileNode<BackendContext, ImageCatalog.ImageIndex, ParsedVitisWorkspace.ParsedTarget>
{
	public AppFileNode(BackendContext root, BackendTreeBase<BackendContext, ImageCatalog.ImageIndex, ParsedVitisWorkspace.ParsedTarget>.TargetNode source, BackendItemFactory factory) : base(root, source, factory)
	{
	}

	protected override bool HasParsedApp => SourceItem?.Payload is ParsedVitisWorkspace.ParsedApp;

	public override CheckStatus FileStatus
	{
		get
		{
			// Reports Disconnect_Disabled without an app, Disconnect for a linked resource, and
			// Include for an in-tree file.
			if (!(SourceItem?.Payload is ParsedVitisWorkspace.ParsedApp))
				return CheckStatus.Disconnect_Disabled;

			if (SourceItem.ExtraInfo is LinkedResourceInfo)
				return CheckStatus.Disconnect;
			else
				return CheckStatus.Include;
		}
	}

	protected override VisualTreeOperationProgress RemoveFile(BackendTreeBase<BackendContext, ImageCatalog.ImageIndex, ParsedVitisWorkspace.ParsedTarget>.TargetNode item, bool connect)
	{
		// The tree ID is looked up before the change. A linked resource is removed by renaming its
		// project-file entry to null. An in-tree file gets a change to null, which LoadChildren
		// reads as a deletion and drops the node.
		var app = SourceItem?.Payload as ParsedVitisWorkspace.ParsedApp ?? throw new Exception("Failed to locate the app");
		VisualTreeOperationProgress result = new VisualTreeOperationProgress { SourceTreeID = RootNode.LookupItemTreeID(item.FullPath) };
		if (item.ExtraInfo is LinkedResourceInfo resource)
		{
			EclipseProjectFileTools.RenameResource(app.EclipseProjectFile, resource.EclipseResource.Name, null);
			app.LoadOutOfTreeSources();
		}
		else
		{
			string fullName = Path.GetFullPath(item.FullPath);
			app.PendingChanges.RecordChange(fullName, null);
		}

		RootNode.RefreshProjectTree();
		return result;
	}

	protected override VisualTreeOperationProgress RenameFile(BackendTreeBase<BackendContext, ImageCatalog.ImageIndex, ParsedVitisWorkspace.ParsedTarget>.TargetNode item, string newName)
	{
		var app = SourceItem?.Payload as ParsedVitisWorkspace.ParsedApp ?? throw new Exception("Failed to locate the app");
		ItemDescriptor newDescriptor = item.Descriptor.WithName(newName);
		// Tree IDs for the old and new paths are taken before the change. An in-tree rename is
		// only recorded in pending changes and later applied by LoadChildren. The node itself is
		// renamed after the refresh.
		VisualTreeOperationProgress result = new VisualTreeOperationProgress { SourceTreeID = RootNode.LookupItemTreeID(item.FullPath), DestTreeID = RootNode.LookupItemTreeID(newDescriptor.FullPath) };

		if (item.ExtraInfo is LinkedResourceInfo resource)
		{
			EclipseProjectFileTools.RenameResource(app.EclipseProjectFile, resource.EclipseResource.Name, newName);
			app.LoadOutOfTreeSources();
		}
		else
		{
			string fullName = Path.GetFullPath(item.FullPath);
			app.PendingChanges.RecordChange(fullName, newName);
		}

		RootNode.RefreshProjectTree();
		item.RenameSourceFile(newName, false);
		return result;
	}
}
