/*
 * Defines two folder nodes, one for an embedded target's linker script and one for its embedded
 * resources. Each node swaps in a command handler bound to the filter's target when a filter is
 * applied. Each handler reports its command group and enables its commands only when a target
 * exists. It passes the commands it handles to the project's editor view. Other commands get a
 * null state and are ignored.
 */
using VisualGDB.CMakeClient;
using FilterDefinition = SourceNodeBase<CMakeProject, VisualGDB.CMakeClient.CMakeImageIndex, ProjectModel2.ProjectTarget>.FilterDefinition;

/// <summary>
/// Linker script group node of an embedded target with change and copy-to-project commands.
/// </summary>
class LinkerScriptInitializer : FilterFolderItem
{
	public LinkerScriptInitializer(CMakeProject project, LinkerScriptCategory category, ProjectItemFactory factory)
		: base(project, category, factory)
	{
	}

	protected override void ApplyFilter(FilterDefinition filter)
	{
		// The handler captures the filter's target at this point; a later ApplyFilter call
		// replaces it with a new handler.
		Commands = new ScriptCommandHandler(this, filter.Target);
		Parent = null;
	}

	class ScriptCommandHandler : ICommandHandler
	{
		readonly LinkerScriptInitializer m_Owner;
		readonly ProjectModel2.ProjectTarget m_Target;

		public ScriptCommandHandler(LinkerScriptInitializer owner, ProjectModel2.ProjectTarget target)
		{
			m_Owner = owner;
			m_Target = target;
		}

		public object CommandGroupId => CommandId.LinkerMenu;

		/// <summary>
		/// The owning project must be a BspCMakeProject, since this cast runs on every access.
		/// </summary>
		EmbeddedProjectEditor Editor => ((BspCMakeProject)m_Owner.project).ProjectView;

		public void ExecuteCommand(ICommandSource context, object command)
		{
			if (command is CommandId)
			{
				switch ((CommandId)command)
				{
					case CommandId.CopyToProjectDirectory:
						Editor.CopyLinkerScriptLocally(m_Target);
						return;
					case CommandId.ChangeLinkerScript:
						Editor.AddLinkerScript(m_Target);
						return;
				}
			}
		}

		public bool? QueryCommandState(object command)
		{
			if (command is CommandId)
			{
				switch ((CommandId)command)
				{
					case CommandId.CopyToProjectDirectory:
					case CommandId.ChangeLinkerScript:
						// Both commands are enabled only while a target is bound; any other
						// command returns null.
						return m_Target != null;
				}
			}
			return null;
		}
	}
}

/// <summary>
/// Embedded resource group node of an embedded target; its commands add resources to the target.
/// </summary>
class ResourceInitializer : FilterFolderItem
{
	public ResourceInitializer(CMakeProject project, EmbeddedResourceCategory category, ProjectItemFactory factory)
		: base(project, category, factory)
	{
	}

	protected override void ApplyFilter(FilterDefinition filter)
	{
		// The handler is named for exclusion but handles only the resource group's commands.
		Commands = new ExcludeCommandHandler(this, filter.Target);
		Parent = null;
	}

	class ExcludeCommandHandler : ICommandHandler
	{
		readonly ResourceInitializer m_Owner;
		readonly ProjectModel2.ProjectTarget m_Target;

		public ExcludeCommandHandler(ResourceInitializer owner, ProjectModel2.ProjectTarget target)
		{
			m_Owner = owner;
			m_Target = target;
		}

		public object CommandGroupId => CommandId.EmbeddedResourceMenu;

		EmbeddedProjectEditor Editor => ((BspCMakeProject)m_Owner.project).ProjectView;

		public void ExecuteCommand(ICommandSource context, object command)
		{
			// Adding resources returns at once, so at most one editor action runs per call.
			if (command is CommandId && (CommandId)command == CommandId.AddEmbeddedResources)
			{
				Editor.AddEmbeddedResources(m_Target);
				return;
			}
			if (command is CommandId && (CommandId)command == CommandId.EmbedAnotherTarget)
				Editor.EmbedTargetOutput(m_Target);
		}

		public bool? QueryCommandState(object command)
		{
			if (command is CommandId && ((CommandId)command == CommandId.AddEmbeddedResources || (CommandId)command == CommandId.EmbedAnotherTarget))
				return m_Target != null;
			return null;
		}
	}
}
