/// <summary>
/// Linker script group node with create and import commands and no children.
/// </summary>
class LinkerScriptInitializer : ItemBase
{
	public LinkerScriptInitializer(BuildInput input, ProjectNodeBase<BuildInput, ImageCatalog.ImageIndex, ProjectNode>.NodeFactory factory, ItemPolicy policy)
		: base(input, factory, policy)
	{
	}

	protected override void InitializeHandler(ProjectNodeBase<BuildInput, ImageCatalog.ImageIndex, ProjectNode>.NodeFactory factory)
	{
		Handler = new ScriptCommandHandler(this);
		// Clearing ChildSource keeps the node from listing any children.
		ChildSource = null;
	}

	class ScriptCommandHandler : CommandHandlerBase
	{
		readonly LinkerScriptInitializer m_Owner;

		public ScriptCommandHandler(LinkerScriptInitializer owner)
		{
			m_Owner = owner;
		}

		public object CommandId => CommandCode.LinkerScriptCommands;

		public void ExecuteCommand(ICommandSource context, object command)
		{
			if (command is CommandCode)
			{
				switch ((CommandCode)command)
				{
					case CommandCode.CreateLinkerScript:
						((IdeHost)m_Owner.Input).Tree.CreateLinkerScript(m_Owner.ParentNode);
						return;
					case CommandCode.ImportLinkerScript:
						((IdeHost)m_Owner.Input).Tree.ImportLinkerScript(m_Owner.ParentNode);
						return;
				}
			}
		}

		public bool? QueryCommandState(object command)
		{
			if (command is CommandCode)
			{
				switch ((CommandCode)command)
				{
					case CommandCode.CreateLinkerScript:
					case CommandCode.ImportLinkerScript:
						return true;
				}
			}
			return null;
		}
	}
}

/// <summary>
/// Embedded resource group node; its only command adds a resource.
/// </summary>
class ResourceInitializer : ItemBase
{
	public ResourceInitializer(BuildInput input, ProjectNodeBase<BuildInput, ImageCatalog.ImageIndex, ProjectNode>.NodeFactory factory, ItemPolicy policy)
		: base(input, factory, policy)
	{
	}

	protected override void InitializeHandler(ProjectNodeBase<BuildInput, ImageCatalog.ImageIndex, ProjectNode>.NodeFactory factory)
	{
		// The handler is named for exclusion but handles only AddEmbeddedResource.
		Handler = new ExcludeCommandHandler(this);
		ChildSource = null;
	}

	class ExcludeCommandHandler : CommandHandlerBase
	{
		readonly ResourceInitializer m_Owner;

		public ExcludeCommandHandler(ResourceInitializer owner)
		{
			m_Owner = owner;
		}

		public object CommandId => CommandCode.EmbeddedResourceGroupCommands;

		public void ExecuteCommand(ICommandSource context, object command)
		{
			if (command is CommandCode && (CommandCode)command == CommandCode.AddEmbeddedResource)
			{
				((IdeHost)m_Owner.Input).Tree.AddEmbeddedResource(m_Owner.ParentNode);
				return;
			}
		}

		public bool? QueryCommandState(object command)
		{
			if (command is CommandCode && (CommandCode)command == CommandCode.AddEmbeddedResource)
				return true;
			return null;
		}
	}
}
