/*
 * Provides the project-tree node for an application imported into a Vitis workspace. It reports
 * which tree commands are enabled and runs the startup, run and debug commands through GUI calls.
 * It gathers build and debug paths (hardware file, executable, boot loader and its CPU) from the
 * workspace's platforms. Properties shown to the user come from the imported app model through a
 * nested browse object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using VisualGDB.ExternalProjectSubsystems.Embedded.Xilinx.Backend;
using static VisualGDB.ExternalProjectSubsystems.Embedded.Xilinx.Backend.ParsedVitisWorkspace;

internal class ImportedAppTarget : TargetItemBase<ImportedAppModel>, ISelectableNode, ICheckableNode, AnalysisResult, IStatefulNode, IProjectTarget
{
	public ImportedAppTarget(XilinxVitisProject repository, ImportedAppModel app) : base(repository, app, false)
	{
		DefaultImageIndex = ExternalProjectImages.ExternalProjectImageIndex.Console;
	}

	protected override BrowseObjectHost<XilinxVitisProject, ExternalProjectImages.ExternalProjectImageIndex, ParsedTarget, ProjectViewFactory, ImportedAppModel>.BrowseObject CreateBrowseObject()
	{
		return new BrowseObjectImpl(this).Annotate(Label, "Imported Application");
	}

	protected override IEnumerable<IIdentifiable> GetChildNodes(ImportedAppModel app)
	{
		return new IIdentifiable[0];
	}

	public string AppDebuggableCpu => ParsedVitisWorkspace.TranslateCPUInstanceToDebuggableCPUName(Object.App.CPUName);

	public override object ItemKind => ProjectTreeCommand.OpenWithDefault;

	/// <summary>
	/// SetAsStartupProject is always enabled. Run and Debug are enabled unless the active session
	/// reports RuntimeLocked; with no session the null comparison yields true. Any other id is
	/// answered by the base class.
	/// </summary>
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

	/// <summary>
	/// Each handled command returns early, so the base handler runs only for ids not matched here.
	/// </summary>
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
				// The flag is true only for DebugApplication, so Run and Debug share one launch
				// path.
				GUI.LaunchApplicationDebug(this, group == CommandGroup.DebugApplication);
				return;
			}
		}

		base.SetCheckState(owner, id);
	}

	/// <summary>
	/// The toolchain is read from the imported app model itself rather than looked up in the
	/// workspace.
	/// </summary>
	public string GetAppToolchain(ParsedVitisWorkspace workspace)
	{
		return Object.App.ToolchainTarget;
	}

	protected override void CollectPaths(ParsedVitisWorkspace a, ref TargetItemBase<ImportedAppModel>.BuildPaths args)
	{
		// The platform is matched by name, falling back to the first platform. With no platforms,
		// neither the hardware file nor a boot loader is set.
		var platform = a.Platforms.FirstOrDefault(p => p.Name == Object.App.PlatformName) ?? a.Platforms.FirstOrDefault();

		if (platform?.XSAFile != null)
			args.HardwareFile = Path.GetFullPath(platform.XSAFile).Replace('\\', '/');

		args.DebugCPUName = AppDebuggableCpu;
		args.ExecutableFile = Path.GetFullPath(Object.FullPath);

		var domain = platform?.FSBLDomain;

		if (domain != null)
		{
			// A boot loader is set only when the platform's FSBL domain has a built-in app with a
			// path. Its CPU name is translated from the domain's CPU, not the app's.
			if (domain.BuiltInApp?.FullPath != null)
			{
				args.FSBLFile = domain.BuiltInApp.FullPath.Replace('\\', '/');
				args.FSBLCPUName = ParsedVitisWorkspace.TranslateCPUInstanceToDebuggableCPUName(domain.CPUName);
			}
		}
	}

	/// <summary>
	/// An imported app can always be removed from the workspace.
	/// </summary>
	public override DeleteFlags GetSupportedDeleteFlags() => DeleteFlags.RemoveFromProject;

	/// <summary>
	/// The deleteFromStorage argument is ignored.
	/// </summary>
	public override void Delete(bool selected)
	{
		// Removal goes through the GUI using the app model.
		GUI.RemoveExternalApp(Object.App);
	}

	BrowseSettings IProjectTarget.ProjectBrowser => UniqueKey;

	/// <summary>
	/// Read-only view of the imported app's fields for the properties display.
	/// </summary>
	class BrowseObjectImpl : BrowseObjectHost<XilinxVitisProject, ExternalProjectImages.ExternalProjectImageIndex, ParsedTarget, ProjectViewFactory, ImportedAppModel>.BrowseObjectBase<ImportedAppTarget>
	{
		public BrowseObjectImpl(ImportedAppTarget item) : base(item)
		{
		}

		public string RelativePath => _Item.Object.App.RelativePath;
		public string FullPath => _Item.Object.FullPath;
		public string PlatformName => _Item.Object.App.PlatformName;
		public string ProcessorName => _Item.Object.App.CPUName;
		public string ToolchainTarget => _Item.Object.App.ToolchainTarget;
	}
}
