/*
 * Models the tree nodes of an nRF Connect project. AppComponent wraps one CMake target as a
 * non-buildable library node. ElfComponent is the root node built from a ProjectTargetModel: it
 * holds the main executable target plus a nested AppComponent for the application library, and it
 * rebuilds its child tabs from the model's groups. ElfComponent also accepts a new model in place,
 * refreshing Model and ConfigName, and its DebugCommandHandler maps file commands onto the project
 * context, enabling each one by configuration status.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MeldeTia.Tools;

internal class AppComponent : TargetProjectItem
{
	public AppComponent(NRFConnectSubsystem project, ExtendedCodeModel.BspTarget target, bool intermediate = false) : base(project, target, intermediate)
	{
		// Only executable targets get the package icon; other target types keep whatever the base
		// constructor set.
		if (target.Info.type == TargetProjectItem.EXECUTABLE_TARGET_TYPE)
			ImageIndex = ProjectHost.ImageIndex.Package;
	}

	protected override void FilterItems(ref IEnumerable<ProjectItem> allTargetTabs)
	{
		base.FilterItems(ref allTargetTabs);
		// Build objects are hidden, and WhereNotNull drops the prepended creation tab whenever
		// CreateCreationHookTab yields null, as it does here.
		allTargetTabs = allTargetTabs.Where(i => !(i is ExtendedCodeModel.BuildObject)).PrependSlow(CreateCreationHookTab()).WhereNotNull();
	}

	private ProjectItem CreateCreationHookTab()
	{
		return null;
	}

	public override bool IsBuildable => false;

	public override ItemState ProjectKind => ItemState.Library;

	protected class ProjectOwnerHelper : TargetProjectItem.TargetTabGroup
	{
		protected readonly AppComponent m_Item;

		NRFConnectSubsystem BoardInterface => (NRFConnectSubsystem)m_Item.Project;

		public ProjectOwnerHelper(AppComponent obj) : base(obj)
		{
			m_Item = obj;
		}
	}

	public override bool IsTargetOrConfigStillValid(object target)
	{
		if (!base.IsTargetOrConfigStillValid(target))
			return false;

		// An object that is not a BspTarget, or whose Tag is not NRFTargetMetadata, leaves
		// ConfigName unchanged and still counts as valid.
		NRFTargetMetadata extension = ((target as ExtendedCodeModel.BspTarget)?.Tag as NRFTargetMetadata);
		if (extension?.ExtraConfigName != null)
			ConfigName = extension.ExtraConfigName;

		return true;
	}
}

internal class ElfComponent : AppComponent, IBuildableProjectItem
{
	private ProjectTargetModel Model;
	private AppComponent m_AppRuntimeTarget;

	/// <summary>
	/// Both the main and the app target are required; a model lacking either throws before the node
	/// exists.
	/// </summary>
	public ElfComponent(NRFConnectSubsystem project, ProjectTargetModel model) : base(project, model.Main ?? throw new Exception("Missing main ELF target"), false)
	{
		m_AppRuntimeTarget = new AppComponent(project, model.App ?? throw new Exception("Missing app component"), false);
		MutuallyExclusive = true;
		Model = model;
		ImageIndex = ProjectHost.ImageIndex.Nordic;

		// Called for its side effects of storing the model and setting ConfigName; the result is
		// ignored.
		IsTargetOrConfigStillValid(model);
	}

	public override ComboBoxItemsContainer DebugLaunchInfo { get { return new ComboBoxItemsContainer(Project.ProjectPath); } }

	protected override void RemoveSettingsEntries(List<SourceFileItem> builder)
	{
		base.RemoveSettingsEntries(builder);

		// Stepping i back after each removal keeps the next entry, which shifts into slot i, from
		// being skipped.
		for (int i = 0; i < builder.Count; i++)
			if (builder[i].SourceObject is TargetProjectItem.TargetDebugSettingsObject)
				builder.RemoveAt(i--);

		builder.InsertRange(0, Project.GetHelperBuildSteps());
	}

	protected override void FilterItems(ref IEnumerable<ProjectItem> allTargetTabs)
	{
		base.FilterItems(ref allTargetTabs);

		// The list is replaced outright with global libraries, prebuilt libraries, the app
		// target's own tabs, other targets and then the project's items, in that order.
		allTargetTabs = new ProjectItem[] { Model.Global, Model.PrebuiltLibs }
			.Concat(m_AppRuntimeTarget.ConfigureTargets(false))
			.Concat(new ProjectItem[] { Model.Other })
			.Concat(Project.GetProjectItems());
	}

	public bool IsDebugEnabled { get; private set; }

	public void SetDebugEnabled(bool value)
	{
		IsDebugEnabled = value;
		ImageIndex = value ? ProjectHost.ImageIndex.NordicEnabled : ProjectHost.ImageIndex.NordicDisabled;
	}

	protected override TargetProjectItem.TargetTabGroup CreateHelperAttributes()
	{
		return new DebugCommandHandler(this);
	}

	public override bool IsTargetOrConfigStillValid(object target)
	{
		var model = target as ProjectTargetModel;
		if (model == null)
			return false;

		// Model is updated even when validation then fails, so later tab building reads the latest
		// model.
		Model = model;
		if (Model.Main == null || Model.App == null)
			return false;
		if (!m_AppRuntimeTarget.IsTargetOrConfigStillValid(Model.App) || !base.IsTargetOrConfigStillValid(Model.Main))
			return false;

		// The project file name takes precedence over any ExtraConfigName the base check set; a
		// project path ending in blinky.vgdbproj gives blinky.
		ConfigName = PathHelper2.GetFileNameWithoutExtension(Project.ProjectPath);
		return true;
	}

	protected class DebugCommandHandler : AppComponent.ProjectOwnerHelper
	{
		private readonly ElfComponent m_Component;

		public DebugCommandHandler(ElfComponent component) : base(component)
		{
			m_Component = component;
		}

		public override bool? GetEnabledState(object command)
		{
			if (command is FileCommand fileCommand)
			{
				switch (fileCommand)
				{
					// Configure is offered only before configuration, while Reconfigure, Build and
					// Rebuild need it done; Regenerate needs the Configured status exactly.
					case FileCommand.Configure:
						return Context.State.Status == ConfigurationStatus.Unconfigured;
					case FileCommand.Program:
						return true;
					case FileCommand.Reconfigure:
					case FileCommand.Build:
					case FileCommand.Rebuild:
						return !(Context.State.Status == ConfigurationStatus.Unconfigured);
					case FileCommand.Regenerate:
						return Context.State.Status == ConfigurationStatus.Configured;
					case FileCommand.OpenConfigurationEditor:
						return true;
				}
			}

			return base.GetEnabledState(command);
		}

		public override void ExecuteCommand(ICommandSource source, object command)
		{
			if (command is FileCommand fileCommand)
			{
				switch (fileCommand)
				{
					case FileCommand.Configure:
						Context.Configure();
						return;
					case FileCommand.Reconfigure:
						Context.ScheduleUpdate(ProjectContext3.UpdateKind.Configuration, 0);
						return;
					case FileCommand.Regenerate:
						Context.ScheduleUpdate(ProjectContext3.UpdateKind.Full, 0);
						return;
					case FileCommand.Program:
						// The programming session is disposed as soon as it starts; with no
						// launcher nothing happens.
						AppHost.Toolchain2.Launcher?.StartSession(LaunchMode.Programming, true)?.Dispose();
						return;
					case FileCommand.ShowApplication:
						Context.Explorer.SelectTarget(m_Component.m_AppRuntimeTarget.TargetNode);
						return;
					case FileCommand.Clean:
					case FileCommand.CleanAll:
						Context.Clean(fileCommand == FileCommand.CleanAll, null);
						return;
					case FileCommand.OpenConfigurationEditor:
						Context.OpenConfigurationEditor();
						return;
				}
			}
			else if (command is CommandId)
			{
				// Any CommandId is consumed here without reaching the base handler.
				return;
			}

			base.ExecuteCommand(source, command);
		}
	}
}
