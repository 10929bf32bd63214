/*
 * Defines the tree nodes for Vitis workspace targets: AppView for parsed applications and
 * libraries, SpecialAppTarget for apps owned by a platform domain, and SystemAppsFolder grouping
 * apps under a fixed label. Each target node answers command enablement in GetCheckState and
 * performs commands in SetCheckState, passing unmatched ids to the base class. CollectPaths runs
 * after the base class fills BuildPaths and overrides the hardware file, debug CPU and boot loader
 * fields. Build, BSP configuration and launches are queued or started through GUI calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using VisualGDB.ExternalProjectSubsystems.Embedded.Xilinx.Backend;
using VisualGDB.Common_GUI.WPF.Embedded.Xilinx;
using static VisualGDB.ExternalProjectSubsystems.Embedded.Xilinx.Backend.ParsedVitisWorkspace;

/// <summary>
/// Serves both applications and libraries; IsLibrary picks the image, the browse label and which
/// commands are enabled.
/// </summary>
internal class AppView : TargetItemBase<ParsedApp>, IProjectTarget
{
	public AppView(XilinxVitisProject repository, ParsedApp app) : base(repository, app, true)
	{
		DefaultImageIndex = app.IsLibrary ? ExternalProjectImages.ExternalProjectImageIndex.Library : ExternalProjectImages.ExternalProjectImageIndex.EmbeddedApp;
	}

	/// <summary>
	/// Two parsed apps match only when both are libraries or both are not.
	/// </summary>
	protected override bool MatchesLibraryFlag(ParsedApp other)
	{
		return Object.IsLibrary == other.IsLibrary;
	}

	public ParsedApp App => Object;

	protected override BrowseObjectHost<XilinxVitisProject, ExternalProjectImages.ExternalProjectImageIndex, ParsedTarget, ProjectViewFactory, ParsedApp>.BrowseObject CreateBrowseObject()
	{
		return new BrowseObjectImpl(this).Annotate(Label, App.IsLibrary ? "Library" : "Application");
	}

	protected override void SetLabel(ParsedApp a)
	{
		base.SetLabel(a);
	}

	/// <summary>
	/// CPU configuration commands are appended only for applications; the node returned through the
	/// out parameter is not used here.
	/// </summary>
	protected override void AddAppItems(List<PropertyPageEntry> target)
	{
		base.AddAppItems(target);
		if (!Object.IsLibrary)
		{
			NodeHelper aCPUConfigNode;
			target.AddRange(GUI.ItemCommands.GetItems(this, null, out aCPUConfigNode));
		}
	}

	public override object ItemKind => ProjectTreeCommand.OpenWithDefault;

	/// <summary>
	/// Build, Rebuild and ConfigureBsp are disabled while the active session is RuntimeLocked.
	/// SetAsStartupProject and OpenContainingFolder are enabled only for applications. Run and
	/// Debug are always enabled here, without the lock check.
	/// </summary>
	protected override bool? GetCheckState(object id)
	{
		var commandId = id as ProjectTreeCommand?;
		if(commandId != null)
		{
			switch(commandId.Value)
			{
				case ProjectTreeCommand.ConfigureBsp:
				case ProjectTreeCommand.Build:
				case ProjectTreeCommand.Rebuild:
					return AppHost.ActionRunner.ActiveSession?.RuntimeLocked != true;
				case ProjectTreeCommand.GenericQuickOpenCommand:
					return true;
				case ProjectTreeCommand.SetAsStartupProject:
				case ProjectTreeCommand.OpenContainingFolder:
					return !Object.IsLibrary;
			}
		}
		else if(id is CommandGroup)
		{
			switch((CommandGroup)id)
			{
				case CommandGroup.RunApplication:
				case CommandGroup.DebugApplication:
					return true;

				// For applications this returns null; for libraries the break falls through to the
				// base class.
				case CommandGroup.ProfileApplication:
					if (!Object.IsLibrary)
						return null;
					break;
			}
		}

		return base.GetCheckState(id);
	}

	protected override void SetCheckState(ICommandSource owner, object id)
	{
		var commandId = id as ProjectTreeCommand?;
		if(commandId != null)
		{
			switch(commandId.Value)
			{
				// The request carries a single template, this app. Rebuild differs from Build only
				// in passing true as the second argument.
				case ProjectTreeCommand.Build:
					GUI.QueueBuildRequest(new ProjectEntry.TemplateEntry { Templates = new IIdentifiable[] { Object } }, false, false);
					return;

				case ProjectTreeCommand.Rebuild:
					GUI.QueueBuildRequest(new ProjectEntry.TemplateEntry { Templates = new IIdentifiable[] { Object } }, true, false);
					return;

				case ProjectTreeCommand.SetAsStartupProject:
					GUI.SelectStartupApplication(this);
					return;

				// The domain is reached through a chain: platform for the app, system named by the
				// app's System, the active configuration's mapping for the app's name, then a
				// domain with the mapping's domain name across all domain groups. Any missing link
				// throws with the app name.
				case ProjectTreeCommand.ConfigureBsp:
				{
					var ws = Object.ContainingWorkspace;
					var platform = ws?.TryLookupPlatformForApp(Object);

					if (platform == null)
						throw new Exception("Failed to locate the platform for " + Object.Name);

					var system = ws.Systems.FirstOrDefault(s => s.Name == Object.System) ?? throw new Exception("Failed to locate the system for " + Object.Name);
					// If the system has no active configuration, the null-conditional yields null
					// and the mapping exception is thrown.
					var mapping = system.ActiveConfiguration?.AppMappings.FirstOrDefault(m => m.AppName == Object.Name) ?? throw new Exception("Failed to locate app mapping for " + Object.Name);
					var domain = platform.DomainGroups.SelectMany(g => g.Domains).FirstOrDefault(d => d.Name == mapping.DomainName);

					if (domain == null)
						throw new Exception("Failed to locate the domain for " + Object.Name);

					// The BSP scope is passed as a factory, so the context is built only when the
					// GUI calls it.
					GUI.ConfigureBsp(() => new ISelectableXilinxBSPScope[] { new XilinxBSPConfigurationContext(GUI.XsctInstance, domain.MakeDescriptor(), false) });
					return;
				}

				case ProjectTreeCommand.OpenContainingFolder:
					GUI.ItemCommands.ManageLibraryReferences(this);
					return;

				case ProjectTreeCommand.GenericQuickOpenCommand:
					GUI.ItemCommands.PinResourceFolder(Object.Name);
					return;
			}
		}
		else if(id is CommandGroup)
		{
			var group = (CommandGroup)id;
			if (group == CommandGroup.RunApplication || group == CommandGroup.DebugApplication)
			{
				GUI.LaunchApplicationDebug(this, group == CommandGroup.DebugApplication);
				return;
			}
		}

		base.SetCheckState(owner, id);
	}

	public string GetAppToolchain(ParsedVitisWorkspace workspace)
	{
		// Unlike imported apps, the toolchain is looked up in the workspace.
		return workspace.LookupToolchainForApp(Object);
	}

	protected override void CollectPaths(ParsedVitisWorkspace a, ref TargetItemBase<ParsedApp>.BuildPaths args)
	{
		base.CollectPaths(a, ref args);
		// Picks the external platform whose PlatformFile equals the app's Platform, else the first
		// one, and takes the XSA of its first hardware configuration. If there are no external
		// platforms, xsa is null and the base value stays.
		var xsa = (a.ExternalPlatforms.FirstOrDefault(p => p.PlatformFile == Object.Platform) ?? a.ExternalPlatforms.FirstOrDefault())?.HardwareConfigurations?.FirstOrDefault()?.XSAFile;

		if (xsa != null)
			args.HardwareFile = Path.GetFullPath(xsa).Replace('\\', '/');

		// Without a CPU instance, the debug CPU name set by the base class is kept.
		if (Object.CPUInstance != null)
			args.DebugCPUName = AppDebuggableCpu;

		// This falls back to the first platform when no platform is mapped to the app. If the
		// workspace has no platforms at all, no boot loader is set.
		var domain = (a.TryLookupPlatformForApp(Object) ?? a.Platforms.FirstOrDefault())?.FSBLDomain;

		if (domain != null)
		{
			if (domain.BuiltInApp?.FullPath != null)
			{
				args.FSBLFile = domain.BuiltInApp.FullPath.Replace('\\', '/');
				args.FSBLCPUName = ParsedVitisWorkspace.TranslateCPUInstanceToDebuggableCPUName(domain.CPUName);
			}
		}
	}

	public string AppDebuggableCpu => Object.DebuggableCPUName;

	BrowseSettings IProjectTarget.ProjectBrowser => UniqueKey;

	/// <summary>
	/// Each property is null-conditional, so a missing Object shows empty values instead of
	/// throwing.
	/// </summary>
	public class BrowseObjectImpl : BrowseObjectHost<XilinxVitisProject, ExternalProjectImages.ExternalProjectImageIndex, ParsedTarget, ProjectViewFactory, ParsedApp>.BrowseObjectBase<AppView>
	{
		public string Name => Object?.Name;
		public string Location => Object?.BaseDirectory;
		public string TargetProcessor => Object?.CPUInstance;
		public string DebuggableTarget => Object?.DebuggableCPUName;

		public BrowseObjectImpl(AppView item) : base(item)
		{
		}
	}
}

/// <summary>
/// A target for an app that belongs to a platform domain; its toolchain, hardware file and CPU all
/// come from that domain.
/// </summary>
internal class SpecialAppTarget : TargetItemBase<SpecialApp>, IProjectTarget
{
	public SpecialAppTarget(XilinxVitisProject repository, SpecialApp app) : base(repository, app, true)
	{
		DefaultImageIndex = ExternalProjectImages.ExternalProjectImageIndex.Console;
	}

	public string GetAppToolchain(ParsedVitisWorkspace workspace)
	{
		// Returns null if the app, its domain or the domain's BSP is missing.
		return Object?.ContainingDomain?.BSP?.ToolchainTarget;
	}

	protected override BrowseObjectHost<XilinxVitisProject, ExternalProjectImages.ExternalProjectImageIndex, ParsedTarget, ProjectViewFactory, SpecialApp>.BrowseObject CreateBrowseObject()
	{
		return new BrowseObjectImpl(this).Annotate(Label, "Special Application");
	}

	public override object ItemKind => ProjectTreeCommand.OpenWithDefault;

	protected override bool? GetCheckState(object id)
	{
		var commandId = id as ProjectTreeCommand?;
		if (commandId != null)
		{
			if (commandId.Value == ProjectTreeCommand.SetAsStartupProject)
				return true;
		}
		else if (id is CommandGroup)
		{
			var group = (CommandGroup)id;
			if (group == CommandGroup.RunApplication || group == CommandGroup.DebugApplication)
				return AppHost.ActionRunner.ActiveSession?.RuntimeLocked != true;
		}

		return base.GetCheckState(id);
	}

	protected override void SetCheckState(ICommandSource owner, object id)
	{
		var commandId = id as ProjectTreeCommand?;
		if (commandId != null)
		{
			if (commandId.Value == ProjectTreeCommand.SetAsStartupProject)
			{
				GUI.SelectStartupApplication(this);
				return;
			}
		}
		else if (id is CommandGroup)
		{
			var group = (CommandGroup)id;
			if (group == CommandGroup.RunApplication || group == CommandGroup.DebugApplication)
			{
				GUI.LaunchApplicationDebug(this, group == CommandGroup.DebugApplication);
				return;
			}
		}

		base.SetCheckState(owner, id);
	}

	protected override void CollectPaths(ParsedVitisWorkspace a, ref TargetItemBase<SpecialApp>.BuildPaths args)
	{
		base.CollectPaths(a, ref args);
		// Overrides whatever boot loader path the base class set.
		args.FSBLFile = "";

		// The XSA path is only slash-normalized, not made absolute, and is null when the domain or
		// platform is missing.
		args.HardwareFile = Object.ContainingDomain?.ContainingPlatform?.XSAFile?.Replace('\\', '/');
		args.DebugCPUName = ParsedVitisWorkspace.TranslateCPUInstanceToDebuggableCPUName(Object.ContainingDomain?.CPUName);
	}

	/// <summary>
	/// No CPU name is exposed here; CollectPaths sets the debug CPU from the domain instead.
	/// </summary>
	public string AppDebuggableCpu => null;

	BrowseSettings IProjectTarget.ProjectBrowser => UniqueKey;

	public class BrowseObjectImpl : BrowseObjectHost<XilinxVitisProject, ExternalProjectImages.ExternalProjectImageIndex, ParsedTarget, ProjectViewFactory, SpecialApp>.BrowseObjectBase<SpecialAppTarget>
	{
		public string Name => Object?.Name;
		public string Location => Object?.BaseDirectory;

		public BrowseObjectImpl(SpecialAppTarget item) : base(item)
		{
		}
	}
}


/// <summary>
/// Folder node with a fixed "System Apps" label and filter-folder images whose children are the
/// folder's Apps; Path2 is keyed by the folder's UniqueID.
/// </summary>
internal class SystemAppsFolder : FolderNodeBase<FolderModel, XilinxVitisProject, ExternalProjectImages.ExternalProjectImageIndex, ParsedTarget>
{
	public SystemAppsFolder(XilinxVitisProject repository, FolderModel folder, ProjectViewFactory factory) : base(repository, "System Apps", ExternalProjectImages.ExternalProjectImageIndex.Folder_Filter_Closed, ExternalProjectImages.ExternalProjectImageIndex.Folder_Filter_Open, factory, folder, false)
	{
		Path2 = new BrowseSettings(folder.UniqueID);
	}

	protected override string GetItemName(FolderModel folder)
	{
		return "System Apps";
	}

	protected override IEnumerable<IIdentifiable> GetChildren(FolderModel folder)
	{
		return folder.Apps;
	}
}
