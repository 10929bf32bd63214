/*
 * Builds and drives the root tree node of a CMake project. Load turns a ProjectModel2 into
 * children in this order: virtual folders from the project settings, then the targets or
 * configurations, then the project's source providers. Before that it links each target whose key
 * is listed in a folder's contents to that folder. Dropping target nodes on this item rewrites the
 * folder settings and schedules a reload, so the tree is rebuilt through Load again. The nested
 * handler maps project commands to operations on the project and enables them according to the
 * current build state.
 */
using VisualGDB.CMakeClient;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MeldeTia.Tools;
using VisualGDB;
using VisualGDB.Backend.Subsystems.Build.CMake;
using VisualGDB.ProjectEngine;

internal class CMakeProjectItem : ProjectItemBase, IProjectItem
{
	/// <summary>
	/// Backing field only; the IsFailed setter also updates a_2 and f2 whenever it is assigned.
	/// </summary>
	private bool isFailed;

	public bool IsFailed
	{
		get
		{
			return isFailed;
		}
		set
		{
			a_2 = value ? CMakeImageIndex.Error : CMakeImageIndex.CMake;
			// The two branches format differently: with n1.l = "/src/app/CMakeLists.txt", failed
			// gives "/src/app/CMakeLists.txt (failed)" and not failed gives "CMakeLists".
			f2 = value ? $"{n1.l} (failed)" : Path.GetFileNameWithoutExtension(n1.l);
			isFailed = value;
		}
	}

	public VisualGDBSettings.CMakeAPIType ApiType { get; private set; }

	public CMakeProjectItem(CMakeProject project, ProjectModel2 model) : base(project, true)
	{
		n1 = new BrowseSettings(((CMakeProjectModel)project).b_2, ((CMakeProjectModel)project).b_2, false);
		z = ItemStates.b;
		a_2 = CMakeImageIndex.CMake;
		// Must follow the n1 assignment because the setter reads n1.l; it also reassigns a_2 to
		// the same CMake index set just above.
		IsFailed = false;
		e_2 = new ProjectCommandHandler(project);
		// Load runs last and, when it succeeds, replaces the e_2 handler created on the previous
		// line.
		Load(model);
	}

	/// <summary>
	/// Walks the settings depth first. Top-level nodes go into the caller's list and nested ones
	/// into their parent's node.g, and every content string is mapped to its node. If a string
	/// appears in two folders, the folder visited later wins.
	/// </summary>
	private static void AddVirtualFolders(List<CMakeBuildSubsystemSettings.VirtualProjectItemFolder> folders, List<VirtualFolderTree.VirtualFolder> result, VirtualFolderTree.VirtualFolder parent, Dictionary<string, VirtualFolderTree.VirtualFolder> foldersByItem)
	{
		foreach (CMakeBuildSubsystemSettings.VirtualProjectItemFolder folder in folders.EnsureNotNull())
		{
			VirtualFolderTree.VirtualFolder node = new VirtualFolderTree.VirtualFolder(folder, parent);
			result.Add(node);
			foreach (string item in folder.Contents)
				foldersByItem[item] = node;

			AddVirtualFolders(folder.Subfolders, node.g, node, foldersByItem);
		}
	}

	public override bool Load(object data)
	{
		ProjectModel2 model = data as ProjectModel2;
		if (model == null)
			return false;

		// ApiType is updated even when Load then returns false because the model has no
		// configurations.
		ApiType = model.t;
		if (model.j.Length == 0)
			return false;

		List<VirtualFolderTree.VirtualFolder> folders = new List<VirtualFolderTree.VirtualFolder>();
		// The mapping is rebuilt only when folders are configured; otherwise entry.a on each
		// target keeps whatever it held before.
		if ((s1.ProjectModeSettings.VirtualFolders?.Count ?? 0) > 0)
		{
			Dictionary<string, VirtualFolderTree.VirtualFolder> foldersByItem = new Dictionary<string, VirtualFolderTree.VirtualFolder>();
			AddVirtualFolders(s1.ProjectModeSettings.VirtualFolders, folders, null, foldersByItem);
			foreach (ProjectModel2.ProjectTarget entry in model.b)
			{
				VirtualFolderTree.VirtualFolder folder;
				if (foldersByItem.TryGetValue(entry.y, out folder))
				{
					folder.b.Add((IRequestTarget)entry);
					entry.a = folder;
				}
				else
				{
					// Targets no longer listed in any folder get their folder link cleared, so a
					// stale link does not survive a reload.
					entry.a = null;
				}
			}
		}

		IEnumerable<IRequestTarget> children;
		// With one configuration its targets appear directly under the root, grouped by path if
		// GroupTargetsByPaths is set. With two or more, the configurations themselves become the
		// children.
		if (model.j.Length == 1)
		{
			model.j[0].div();
			children = p(s1.ProjectItemSettings.GroupTargetsByPaths, model.j[0].j, model.j[0].d, null, null);
		}
		else
		{
			children = model.j;
		}

		c(folders.Cast<IRequestTarget>().Concat(children).Concat(s1.GetSourceProviders()));
		e_2 = new ProjectCommandHandler(s1);
		return true;
	}

	public override BrowseObjectProvider GetProperties()
		=> new PropertyContainer(new BrowseObject(this), o, "CMake Project")
		{
			c_2 = s1.CreateSolutionExplorerWrappers(),
		};

	/// <summary>
	/// Accepts the drop (status b) only for a non-empty selection made entirely of CMakeTargetNode
	/// items. For example, two targets plus one source file gives 2 versus 3, so status a.
	/// </summary>
	public SupportStatus QueryDropStatus(IEnumerable<ISelectable> items)
	{
		if (items.FirstOrDefault() != null && items.OfType<CMakeTargetNode>().Count() == items.Count())
			return SupportStatus.b;

		return SupportStatus.a;
	}

	/// <summary>
	/// status is not consulted. Each dropped target is applied to VirtualFolders, then o2 is called
	/// before the reload is scheduled, and the first target is shown.
	/// </summary>
	public void HandleDrop(IEnumerable<ISelectable> items, SupportStatus status)
	{
		foreach (CMakeTargetNode target in items.OfType<CMakeTargetNode>())
			VirtualFolderTree.d(target, s1.ProjectModeSettings.VirtualFolders);

		s1.o2();
		s1.ScheduleReload(false);

		CMakeTargetNode firstTarget = items.OfType<CMakeTargetNode>().FirstOrDefault();
		if (firstTarget != null)
			s1.ShowSourceFile(firstTarget.n1, false);
	}

	/// <summary>
	/// Property-grid view of the root item; each property reads live from the item or its project
	/// on every access.
	/// </summary>
	public class BrowseObject
	{
		private readonly CMakeProjectItem _Item;

		public string FullPath
			=> ((CMakeProjectModel)_Item.s1).b_2;

		public StartupTarget StartupTarget
			=> _Item.s1.z4;

		[FormattingException("Code Model API", null)]
		public VisualGDBSettings.CMakeAPIType UsedAPI
			=> _Item.ApiType;

		public BrowseObject(CMakeProjectItem rootCodeModelItem)
			=> _Item = rootCodeModelItem;
	}

	private class ProjectCommandHandler : ProjectCommandTarget
	{
		public ProjectCommandHandler(CMakeProject project) : base(project, default(BrowseSettings))
		{
		}

		public override object CommandOwner
			=> null;

		/// <summary>
		/// Command ids handled here still fall through to base.ExecuteCommand after the switch;
		/// only CommandGroup.l returns early.
		/// </summary>
		public override void ExecuteCommand(ICommandSource context, object command)
		{
			if (command is CommandId)
			{
				CommandId id = (CommandId)command;
				switch (id)
				{
					case CommandId.ReloadCMakeProject:
						bqb.CompleteLoad(false);
						break;
					case CommandId.CleanAndReconfigureCMake:
						bqb.CompleteLoad(true);
						break;
					case CommandId.LaunchCMakeDebugger:
					case CommandId.CleanAndLaunchCMakeDebugger:
						// The bool is true only for the Clean variant of the debugger command.
						bqb.StartDebugSession(id == CommandId.CleanAndLaunchCMakeDebugger, null);
						break;
					case CommandId.InstallAllTargets:
						bqb.BuildTarget(null, VirtualProjectBuildType.Build, true, false);
						break;
					case CommandId.CancelCMakeInitialization:
						bqb.Stop();
						break;
					case CommandId.AddVirtualTargetFolder:
						// The new folder always gets the same fixed name, so adding twice yields
						// two folders with identical names.
						bqb.ProjectModeSettings.VirtualFolders.Add(new CMakeBuildSubsystemSettings.VirtualProjectItemFolder { Name = "New Virtual Folder" });
						bqb.o2();
						bqb.ScheduleReload(false);
						bqb.ShowSourceFile(new BrowseSettings("vfolder://New Virtual Folder"), true);
						break;
					case CommandId.ReferenceCMakeFolder:
						bqb.m1.a(null);
						break;
					case CommandId.AddModuleDirectory:
					case CommandId.AddPrefixDirectory:
						bqb.AddReferenceDirectory(id);
						break;
					case CommandId.AddDebugOnlyTarget:
						bqb.SelectDebugExecutable();
						break;
				}
			}

			if (command is CommandGroup && (CommandGroup)command == CommandGroup.l)
			{
				bqb.e3();
				return;
			}

			base.ExecuteCommand(context, command);
		}

		/// <summary>
		/// Enablement comes from bqb.q_2.c. Reload and both debugger commands are enabled whenever
		/// it is not d, while Cancel is enabled only when it is d. Unlisted ids go to the base
		/// class.
		/// </summary>
		public override bool? QueryCommandStatus(object command)
		{
			if (command is CommandId)
			{
				switch ((CommandId)command)
				{
					case CommandId.ReloadCMakeProject:
					case CommandId.LaunchCMakeDebugger:
					case CommandId.CleanAndLaunchCMakeDebugger:
						return bqb.q_2.c != BuildState.d;
					case CommandId.CleanAndReconfigureCMake:
						return bqb.q_2.c == BuildState.a;
					case CommandId.CancelCMakeInitialization:
						return bqb.q_2.c == BuildState.d;
					case CommandId.AddVirtualTargetFolder:
					case CommandId.ReferenceCMakeFolder:
					case CommandId.AddModuleDirectory:
					case CommandId.AddPrefixDirectory:
					case CommandId.AddDebugOnlyTarget:
						return true;
					case CommandId.InstallAllTargets:
						return bqb.q_2.c == BuildState.b;
				}
			}
			else if (command is CommandGroup && (CommandGroup)command == CommandGroup.l)
			{
				return true;
			}

			return base.QueryCommandStatus(command);
		}
	}
}
