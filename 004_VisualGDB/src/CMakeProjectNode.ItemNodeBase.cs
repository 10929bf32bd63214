/*
 * Builds the root node of a CMake project in the solution tree from a CMakeProjectInfo and routes
 * project-level commands to the ProjectHost. ConfigureDisplay runs in the constructor and again on
 * each later refresh. It maps files to user-defined virtual folders, records which virtual folder
 * each target came from, and then fills the node's children. The children are the virtual folders,
 * then the targets, then the host's dynamic meta items. Subclasses can change the loaded target
 * list through OnItemsLoaded and supply their own command handler through CreateCommandHandler.
 * Dropping virtual-folder entries on the node moves them to the root, saves and reloads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZalmeZa.Building;
using VisualGDB.CMakeClient;
using MeldeTia.Tools;
using ZalmeZa.CodeModel;

class CMakeProjectNode : ItemNodeBase, IDropTarget
{
	bool _HasFailed;
	CMakeProjectDescriptionSource _Configuration;

	/// <summary>
	/// Setting this switches both the icon and the caption. For example, a list file named
	/// CMakeLists.txt shows as "CMakeLists.txt (failed)" on failure and as "CMakeLists" otherwise.
	/// </summary>
	public bool HasFailed
	{
		get
		{
			return _HasFailed;
		}
		set
		{
			ImageId = value ? CMakeImageIndex.Error : CMakeImageIndex.CMake;
			UIDescription = value ? Path.FileName + " (failed)" : System.IO.Path.GetFileNameWithoutExtension(Path.FileName);
			_HasFailed = value;
		}
	}

	public CMakeProjectDescriptionSource Configuration
	{
		get
		{
			return _Configuration;
		}
		private set
		{
			_Configuration = value;
		}
	}

	/// <summary>
	/// HasFailed is set explicitly so that the caption is filled in before the first
	/// ConfigureDisplay.
	/// </summary>
	public CMakeProjectNode(ProjectHost project, CMakeProjectInfo info) : base(project, true)
	{
		Path = new NullSettings(project.CMakeListsFullPath, project.CMakeListsFullPath, false);
		Mode = ProjectMode.Project;
		ImageId = CMakeImageIndex.CMake;
		HasFailed = false;
		CommandHandler = CreateCommandHandler(project);
		ConfigureDisplay(info);
	}

	/// <summary>
	/// Walks the folder tree depth-first. It adds one VirtualFolderObject per folder under its
	/// parent's SubfolderObjects and records each listed file against its folder. If a file appears
	/// in two folders, the folder visited last wins in fileToFolder.
	/// </summary>
	private static void AddVirtualFolders(List<VirtualProjectItemFolder> folders, List<VirtualFolderObject> codeModelItems, VirtualFolderObject parentCodeModelItem, Dictionary<string, VirtualFolderObject> fileToFolder)
	{
		foreach (var folder in folders.EnsureNotNull())
		{
			var codeModelItem = new VirtualFolderObject(folder, parentCodeModelItem);
			codeModelItems.Add(codeModelItem);
			foreach(var file in folder.Contents)
				fileToFolder[file] = codeModelItem;
			AddVirtualFolders(folder.Subfolders, codeModelItem.SubfolderObjects, codeModelItem, fileToFolder);
		}
	}

	/// <summary>
	/// Returns false when the cookie is not a CMakeProjectInfo or has no built files; in the second
	/// case the Configuration is still updated. Returns true after the children are replaced.
	/// </summary>
	public override bool ConfigureDisplay(object referenceCookie)
	{
		CMakeProjectInfo info = referenceCookie as CMakeProjectInfo;
		if (info == null)
			return false;

		Configuration = info.UsedAPI;

		if (info.BuiltFiles.Length == 0)
			return false;

		var codeModelItems = new List<VirtualFolderObject>();

		Dictionary<string, VirtualFolderObject> fileToFolder = null;
		// fileToFolder stays null when there are no virtual folders. In that case the targets'
		// OriginalVirtualFolder values are left as they were, and OnItemsLoaded receives null.
		if ((ParentProject.ImplementationFile.VirtualFolders?.Count ?? 0) > 0)
		{
			fileToFolder = new Dictionary<string, VirtualFolderObject>();
			AddVirtualFolders(ParentProject.ImplementationFile.VirtualFolders, codeModelItems, null, fileToFolder);

			foreach (var file in info.Targets)
			{
				VirtualFolderObject folder;
				// Each target is matched by its VirtualFolderKey. A matched target is added to
				// that folder's MatchedItems, and an unmatched one has its folder link cleared.
				if (fileToFolder.TryGetValue(file.VirtualFolderKey, out folder))
				{
					folder.MatchedItems.Add(file);
					file.OriginalVirtualFolder = folder;
				}
				else
					file.OriginalVirtualFolder = null;
			}
		}

		var mergedTargets = info.BuiltFiles;
		var codeModelItemsStatic = codeModelItems.Cast<TreeItem>().ToList();
		codeModelItems = null;

		// The override may replace the built-files array through ref. The code below always uses
		// the result.
		OnItemsLoaded(codeModelItemsStatic, info, fileToFolder, ref mergedTargets);
			
		IEnumerable<TreeItem> targets;

		// With exactly one entry, its output files are grouped, and the local and global outputs
		// are shown directly, arranged by the host's GroupTargetsByPaths setting. With several
		// entries, each entry becomes a child.
		if (mergedTargets.Length == 1)
		{
			mergedTargets[0].EnsureFilesAreGrouped();
			targets = GroupTargetsByPaths(ParentProject.Settings.GroupTargetsByPaths, mergedTargets[0].OutputFilesLocal, mergedTargets[0].OutputFilesGlobal, null, null);
		}
		else
			targets = mergedTargets;


		var fileItems = Enumerable.Concat(Enumerable.Concat(codeModelItemsStatic, targets), ParentProject.GetDynamicMetaItems());
		UpdateCodeModelChildren(fileItems);
		// The handler is recreated after every successful refresh, so the handler always matches
		// the current ParentProject.
		CommandHandler = CreateCommandHandler(ParentProject);

		return true;
	}

	protected virtual ProjectCommandHandler CreateCommandHandler(ProjectHost project)
	{
		return new ProjectCommandHandler(project);
	}

	protected virtual void OnItemsLoaded(List<TreeItem> codeModelItemsStatic, CMakeProjectInfo info, Dictionary<string, VirtualFolderObject> fileToFolder, ref CMakeProjectInfo.ProjectSourceEntry[] builtFiles)
	{
	}

	public override PropertyBag CreateProperties()
	{
		return new CustomBrowseObject(new BrowseObject(this), Name, "CMake Project") { AutomationObject = ParentProject.GetAutomationObject() };
	}

	/// <summary>
	/// Accepts a non-empty drop only if every item's Tag is an IVirtualFolderEntry. A single item
	/// without such a tag refuses the whole drop.
	/// </summary>
	public ChildState GetDropEffect(IEnumerable<IOwnedItem> items)
	{
		if (items.FirstOrDefault() != null)
		{
			if (items.Select(item => item.Tag).OfType<IVirtualFolderEntry>().Count() == items.Count())
				return ChildState.Allowed;
		}
		return ChildState.None;
	}

	/// <summary>
	/// All entries are moved to the root first, and then saved and reloaded once. After that, the
	/// first dragged source item, if there is one, is opened through EditRealFile.
	/// </summary>
	public void Drop(IEnumerable<IOwnedItem> items, ChildState dropEffect)
	{
		foreach (var entry in items.Select(item => item.Tag).OfType<IVirtualFolderEntry>())
			VirtualFolderOperations.MoveToRoot(entry, ParentProject.ImplementationFile.VirtualFolders);

		ParentProject.SaveVirtualFolders();
		ParentProject.ReloadProject(false);

		var sourceItem = items.OfType<SourceItemBase>().FirstOrDefault();
		if (sourceItem != null)
			ParentProject.EditRealFile(sourceItem.Path, false);
	}

	/// <summary>
	/// Supplies the properties shown for the project. Each one reads the live project values, so
	/// nothing is cached here.
	/// </summary>
	public class BrowseObject
	{
		readonly CMakeProjectNode _Item;

		public BrowseObject(CMakeProjectNode rootCodeModelItem)
		{
			_Item = rootCodeModelItem;
		}

		public string FullPath
		{
			get
			{
				return _Item.ParentProject.CMakeListsFullPath;
			}
		}
		public ISolutionExplorerNode StartupTarget
		{
			get
			{
				return _Item.ParentProject.StartupTarget;
			}
		}

		[PropertyCategory("Code Model API", null)]
		public CMakeProjectDescriptionSource UsedAPI
		{
			get
			{
				return _Item.Configuration;
			}
		}
	}

	/// <summary>
	/// Handles project-level build actions and Save against TargetLocation. Any command it does not
	/// claim goes to the base path handler. It is built with a default path, and its CommandTarget
	/// is null.
	/// </summary>
	protected class ProjectCommandHandler : PathCommandHandler, ICommandSource, CommandBase
	{
		public ProjectCommandHandler(ProjectHost project) : base(project, default(NullSettings))
		{
		}

		public override object CommandTarget
		{
			get
			{
				return null;
			}
		}

		/// <summary>
		/// The BuildAction switch does not return, so after a build action runs the call still
		/// falls through to the Save test and then to the base handler.
		/// </summary>
		public override void InvokeCommand(ICommandSource handle, object command)
		{
			if (command is BuildAction)
			{
				BuildAction key = (BuildAction)command;
				switch (key)
				{
					case BuildAction.Reload:
						TargetLocation.Reload(false);
						break;
					case BuildAction.ForceReload:
						TargetLocation.Reload(true);
						break;
					case BuildAction.SwitchConfigToOpen:
					case BuildAction.SwitchConfigToOpenVariable:
						TargetLocation.SwitchConfigToOpen(key == BuildAction.SwitchConfigToOpenVariable, null);
						break;
					case BuildAction.Build:
						TargetLocation.Build(null, VirtualProjectBuildType.Build, true, false, false);
						break;
					case BuildAction.StopLoading:
						TargetLocation.StopLoading();
						break;
					case BuildAction.AddFile:
						TargetLocation.ImplementationFile.VirtualFolders.Add(new VirtualProjectItemFolder { Name = "New Virtual Folder" });
						TargetLocation.SaveVirtualFolders();
						TargetLocation.ReloadProject(false);
						TargetLocation.EditRealFile(new NullSettings("vfolder://New Virtual Folder"), true);
						break;
					case BuildAction.AddMetaTarget:
						TargetLocation.Editor.AddMetaTarget(null);
						break;
					case BuildAction.CMakeEditCache:
					case BuildAction.MakeEditConfiguration:
						TargetLocation.CMakeStartProcess(key);
						break;
					case BuildAction.InstallPackage:
						TargetLocation.InstallPackage();
						break;
				}
			}

			if (command is StandardCommand && (StandardCommand)command == StandardCommand.Save)
			{
				TargetLocation.Save(null, false);
				return;
			}

			base.InvokeCommand(handle, command);
		}

		public ContextCommand[] GetCommands(object arg)
		{
			if (arg is CommandGroup && (CommandGroup)arg == CommandGroup.Project)
				return TargetLocation.GetProjectCommands(null);
			return null;
		}

		/// <summary>
		/// Reload and switching configuration are enabled unless the project is loading.
		/// ForceReload is enabled only after a failed load, Build only once loaded, and StopLoading
		/// only while loading.
		/// </summary>
		public override bool? QueryCommandState(object key)
		{
			if (key is BuildAction)
			{
				switch ((BuildAction)key)
				{
					case BuildAction.Reload:
					case BuildAction.SwitchConfigToOpen:
					case BuildAction.SwitchConfigToOpenVariable:
						return TargetLocation.LoadStatus.State != ProjectLoadState.Loading;
					case BuildAction.ForceReload:
						return TargetLocation.LoadStatus.State == ProjectLoadState.Failed;
					case BuildAction.StopLoading:
						return TargetLocation.LoadStatus.State == ProjectLoadState.Loading;
					case BuildAction.AddFile:
					case BuildAction.AddMetaTarget:
					case BuildAction.CMakeEditCache:
					case BuildAction.MakeEditConfiguration:
					case BuildAction.InstallPackage:
						return true;
					case BuildAction.Build:
						return TargetLocation.LoadStatus.State == ProjectLoadState.Loaded;
				}
			}
			if (key is StandardCommand)
			{
				StandardCommand cmd = (StandardCommand)key;
				if (cmd == StandardCommand.Save)
					return true;
			}

			return base.QueryCommandState(key);
		}
	}
}
