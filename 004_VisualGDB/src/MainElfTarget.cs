/*
 * Root node of the project tree, built from a TargetSet. It shows the main executable target and
 * keeps a second AppComponentTarget for the app library, whose children are spliced into its own
 * together with the target groups and the extra project sections. Its icon follows whether the
 * last load succeeded. Its context node enables or disables build commands by the project's load
 * state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using VisualGDB.CMakeClient;

class MainElfTarget : AppComponentTarget, IImageSelectable
{
	readonly AppComponentTarget m_AppComponent;
	TargetSet m_Targets;

	/// <summary>
	/// Throws when either the executable or the app library target is missing; the project's model
	/// update catches this and falls back to the base model.
	/// </summary>
	public MainElfTarget(NRFConnectCMakeProject settings, TargetSet obj) : base(settings, obj.ELFTarget ?? throw new Exception("Missing main ELF target"))
	{
		m_AppComponent = new AppComponentTarget(settings, obj.AppTarget ?? throw new Exception("Missing app component"));
		IsSingleGroup = true;
		m_Targets = obj;
		IconIndex = CMakeImageIndex.Nordic;
		UpdateFilter(obj);
	}

	public override FileLocation Value2 => new FileLocation(project.ProjectFilePath);

	protected override void AddSettingsPages(List<PropertyPageEntry> pages)
	{
		base.AddSettingsPages(pages);
		for (int i = 0; i < pages.Count; i++)
		{
			if (pages[i].Page is CMakeTargetItem.TargetDebugSettingsObject)
				pages.RemoveAt(i--);
		}
		pages.InsertRange(0, project.GetSolutionExplorerItems());
	}

	public override bool UpdateFilter(object node)
	{
		TargetSet obj = node as TargetSet;
		if (obj == null)
			return false;

		// m_Targets is replaced before the checks, so a set that is then refused is still the one
		// PrependExtraNodes reads.
		m_Targets = obj;
		if (obj.ELFTarget == null || obj.AppTarget == null)
			return false;

		// A false result makes the project create a new root node instead of reusing this one.
		if (!m_AppComponent.UpdateFilter(obj.AppTarget) || !base.UpdateFilter(obj.ELFTarget))
			return false;

		ShortName = PathUtil2.Canonicalize(project.ProjectFilePath);
		return true;
	}

	protected override void PrependExtraNodes(ref IEnumerable<IIdentifiable> models)
	{
		base.PrependExtraNodes(ref models);
		// The list from the base call is replaced, in this order: kernel libraries, app libraries,
		// the app component's children, remaining targets, then project sections such as the board
		// and overlay nodes.
		models = new IIdentifiable[] { m_Targets.ZephyrKernelTargets, m_Targets.AppLibraryTargets }
			.Concat(m_AppComponent.GetChildNodes(false))
			.Concat(new IIdentifiable[] { m_Targets.NonAppComponent })
			.Concat(project.GetExtraProjectSections());
	}

	public bool IsEnabled { get; private set; }

	public void SetEnabled(bool enabled)
	{
		IsEnabled = enabled;
		IconIndex = enabled ? CMakeImageIndex.Nordic : CMakeImageIndex.NordicError;
	}

	/// <summary>
	/// The main node's image follows the project's load state, as the ESP-IDF main node's does.
	/// </summary>
	void IImageSelectable.SetEspressifImage(bool highlighted) => SetEnabled(highlighted);

	protected override CMakeTargetItem.TargetItemNode CreateNode() => new ElfTargetContext(this);

	protected class ElfTargetContext : AppComponentTarget.ProjectContext
	{
		readonly MainElfTarget m_Target;

		public ElfTargetContext(MainElfTarget model) : base(model)
		{
			m_Target = model;
		}

		public override bool? GetCommandState(object command)
		{
			if (command is CommandId id)
			{
				switch (id)
				{
					case CommandId.CancelBuild:
						// Cancel is offered only while loading, builds only while not loading, and
						// the clean reconfigure only after a failed load.
						return Project.LoadState.Mode == NodeMode.Loading;
					case CommandId.CollapseAll:
						return true;
					case CommandId.Reconfigure:
					case CommandId.Build:
					case CommandId.Rebuild:
						return !(Project.LoadState.Mode == NodeMode.Loading);
					case CommandId.CleanReconfigure:
						return Project.LoadState.Mode == NodeMode.Failed;
					case CommandId.Configure:
						return true;
				}
			}

			return base.GetCommandState(command);
		}

		public override void ExecuteCommand(ICommandSource args, object command)
		{
			if (command is CommandId id)
			{
				switch (id)
				{
					case CommandId.CancelBuild:
						Project.Stop();
						return;
					case CommandId.Reconfigure:
						Project.Reconfigure(ReloadMode.ReloadModeDefault);
						return;
					case CommandId.CleanReconfigure:
						Project.Reconfigure(ReloadMode.ReloadModeClean);
						return;
					case CommandId.CollapseAll:
						AppHost.ActionRunner.ActiveSession?.CreateOutputSink(NodeExpansionMode.Collapsed, true)?.OnFinished();
						return;
					case CommandId.AddResourceDirectory:
						// New resource directories go to the app library target, not to the
						// executable target.
						Project.EditManager.AddResourceDirectory(m_Target.m_AppComponent.Target);
						return;
					case CommandId.StartDebugging:
					case CommandId.StartWithoutDebugging:
						Project.LaunchDebugSession(Project.ActiveConfiguration, false, id == CommandId.StartWithoutDebugging, null);
						return;
					case CommandId.Configure:
						Project.SyncConfigurations();
						return;
				}
			}
			else if (command is ProjectTreeCommand)
				return;

			base.ExecuteCommand(args, command);
		}
	}
}
