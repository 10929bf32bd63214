using System.IO;

/// <summary>
/// Tree node for one embedded resource; shown as a plain file, or as a group when the resource
/// links to another project.
/// </summary>
class EmbeddedResourceItem : FileItemBase, IProjectNode<ProjectNode>, IBrowsable
{
	public EmbeddedResource Source { get; private set; }

	public EmbeddedResourceItem(IdeHost host, EmbeddedResource resource)
		: base(host, false)
	{
		Source = resource;
		Image = ImageCatalog.ImageIndex.File_Generic;
		UpdateCaption(resource);
		Handler = new ResourceCommandHandler(this);
	}

	public ProjectNode ResourceNode => Source.Node;

	public ProjectNode LinkedProject => (Source?.Node?.Content as EmbeddedResourceInfo)?.TargetNode;

	/// <summary>
	/// Returns false and changes nothing when obj is not an EmbeddedResource, so callers can offer
	/// any node content.
	/// </summary>
	public override bool UpdateCaption(object obj)
	{
		var resource = obj as EmbeddedResource;
		if (resource != null)
		{
			Source = resource;
			Url = new ResourceUrl(resource.File.FullPath, PathUtil.ToNativePath(resource.File.FullPath), false);
			// LinkedProject reads Source, so Source must be assigned above before this check.
			if (LinkedProject != null)
			{
				Caption = LinkedProject.Definition.name;
				Image = ImageCatalog.ImageIndex.File_Application;
			}
			else
			{
				Image = ImageCatalog.ImageIndex.File_Generic;
				// Unlinked resources follow the CMake display setting: symbol name, or file name
				// by default.
				if (IdeServices.Instance.Settings.CMake.ResourceDisplayMode == ResourceDisplayMode.SymbolName)
					Caption = resource.Name;
				else
					Caption = resource.File.Name;
			}
			return true;
		}
		return false;
	}

	public ItemCategory ItemKind => LinkedProject == null ? ItemCategory.File : ItemCategory.Group;

	public string Path2 => Source.Name;

	public bool IsUnlinked => LinkedProject == null;

	/// <summary>
	/// The project node is removed before the file is deleted, so a failed delete still leaves the
	/// resource out of the project.
	/// </summary>
	public void DeleteItem(bool deleteFile)
	{
		Input.Editor.RemoveNode(Source?.Node, false);
		if (deleteFile)
			File.Delete(Source.File.FullPath);
	}

	/// <summary>
	/// Default activation is handled by the command handler's Activate branch instead.
	/// </summary>
	public override bool CanExecuteDefault() => false;

	public void Rename(string newName)
	{
		Input.Editor.RenameNode(Source?.Node, newName);
	}

	public void OnRenamed(string newName)
	{
	}

	public override IPropertyObject CreateBrowseObject()
	{
		return new PropertyNode(new BrowseObject(this), DisplayContext, "Resource Properties") { Context = Input.Editor.CreatePropertyContext(this, null, out _) };
	}

	public class BrowseObject
	{
		readonly EmbeddedResourceItem _Item;

		public BrowseObject(EmbeddedResourceItem embeddedResourceItem)
		{
			_Item = embeddedResourceItem;
		}

		public string Path => _Item.Source?.File?.FullPath;
		public string Name => _Item.Source?.Name;
		public string ResourceHeader => _Item.Source?.HeaderFile;
		public string Section => _Item.Source?.Section;
	}

	class ResourceCommandHandler : CommandHandlerBase
	{
		public ResourceCommandHandler(EmbeddedResourceItem item)
		{
			m_Item = item;
		}

		public object CommandId => CommandCode.EmbeddedResourceCommands;

		public void ExecuteCommand(ICommandSource context, object command)
		{
			if (command is CommandCode)
			{
				switch ((CommandCode)command)
				{
					case CommandCode.OpenResourceHeader:
						IdeServices.Instance.Shell.OpenDocument(PathUtil.ToNativePath(m_Item.Source.HeaderFile), -1, -1, ActionKind.Code);
						return;

					// A null navigator is skipped silently; the error is shown only when a
					// navigator exists but cannot find the symbol.
					case CommandCode.GoToResourceSymbol:
						var navigator = IdeServices.Instance.Shell.GetService(ServiceKind.SymbolNavigator) as SymbolNavigator;
						if (navigator != null && !navigator.NavigateToSymbol(m_Item.Source.Name))
						{
							MessageService.ShowError("Could not find the '" + m_Item.Source.Name + "' symbol in the project output. Make sure the code explicitly uses the resource, or enable the 'Link When not Used' option.");
							return;
						}
						break;
				}
			}
			else if (command is ActivationKind && (ActivationKind)command == ActivationKind.Activate)
			{
				m_Item.Input.ShowNode(m_Item.Source?.Node);
			}
		}

		public bool? QueryCommandState(object command)
		{
			if (command is CommandCode)
			{
				switch ((CommandCode)command)
				{
					case CommandCode.OpenResourceHeader:
					case CommandCode.GoToResourceSymbol:
						return true;
				}
			}
			else if (command is ActivationKind && (ActivationKind)command == ActivationKind.Activate)
			{
				return true;
			}
			// Null means this handler has no opinion on the command.
			return null;
		}

		EmbeddedResourceItem m_Item;
	}
}
