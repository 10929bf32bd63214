/*
 * Shows a target's linker script as a file item in the project tree. Its caption, URL and path
 * come from the bound script. The script's IsCustom flag decides whether the item acts as an
 * editable file or a default reference. Renaming and deleting write the target's ld.script setting
 * through ScriptWriter before touching the file, then refresh the view. A nested handler offers
 * customizing only for non-custom scripts.
 */
using System.IO;

class LinkerScriptItem : FileItemBase, IProjectNode<ProjectNode>, IBrowsable
{
	public LinkerScriptSource Script { get; private set; }

	public LinkerScriptItem(IdeHost host, LinkerScriptSource script)
		: base(host, false)
	{
		Script = script;
		// UpdateCaption also sets Script and Url; for anything that is not a LinkerScriptSource,
		// it changes nothing and returns false.
		UpdateCaption(script);
		Image = ImageCatalog.ImageIndex.Script;
		Handler = new LinkerScriptHandler(this);
	}

	public ProjectNode ResourceNode => Script.Node;

	public override bool UpdateCaption(object obj)
	{
		var script = obj as LinkerScriptSource;
		if (script != null)
		{
			Script = script;
			Url = new ResourceUrl(script.Path, PathUtil.ToNativePath(script.Path), false);
			Caption = PathNames.GetFileName(script.Path);
			return true;
		}
		return false;
	}

	public ProjectTree Project => ((IdeHost)Input).Tree;

	public ItemCategory ItemKind => !Script.IsCustom ? ItemCategory.Reference : ItemCategory.File;

	public string Path2 => Script.DisplayPath;

	public bool IsUnlinked => Script.IsCustom;

	public void DeleteItem(bool deleteFile)
	{
		// Only custom scripts can be deleted; for a default script, the call does nothing.
		if (!Script.IsCustom)
			return;
		// The setting is reset before the optional file delete, so if File.Delete throws, the
		// setting is already changed and the view is not refreshed.
		ScriptWriter.SetValue(Project.GetTargetSettings(Script.Node).GetVariable("ld.script", true), "");
		if (deleteFile)
			File.Delete(Script.Path);
		Input.RefreshView();
	}

	/// <summary>
	/// True only for groups whose parent is a BSP; IXVIRO32CubeMX content is tested first and
	/// excluded.
	/// </summary>
	static bool IsBspNode(ProjectNode node)
	{
		var group = node?.Content as BspGroupInfo;
		if (group != null)
		{
			var content = group.ParentNode?.Content;
			if (content is Ixviro32CubeMxInfo)
				return false;
			return content is BspInfo;
		}
		return false;
	}

	public override bool OpenItem()
	{
		// A default script under a BSP group is marked read-only before opening; the document is
		// opened in every case.
		if (!Script.IsCustom && File.Exists(Script.Path) && IsBspNode(Script.Node) && File.Exists(Script.Path))
		{
			var attr = File.GetAttributes(Script.Path);
			if ((attr & FileAttributes.ReadOnly) != FileAttributes.ReadOnly)
				File.SetAttributes(Script.Path, attr | FileAttributes.ReadOnly);
		}
		IdeServices.Instance.Shell.OpenDocument(PathUtil.ToNativePath(Script.Path), -1, -1, ActionKind.Code);
		return true;
	}

	public void Rename(string newName)
	{
		// The setting is written before the move, so if File.Move throws, the setting already
		// names the new file.
		ScriptWriter.SetValue(Project.GetTargetSettings(Script.Node).GetVariable("ld.script", true), newName);
		string newPath = PathNames.ReplaceFileName(Script.Path, newName);
		File.Move(Script.Path, newPath);
		Input.NotifyFileRenamed(Script.Path, newPath);
		// Updating Script.Path before UpdateCaption makes the caption and URL follow the new name.
		Script.Path = newPath;
		UpdateCaption(Script);
		Input.RefreshView();
	}

	public void OnRenamed(string newName)
	{
	}

	public override IPropertyObject CreateBrowseObject()
	{
		return new PropertyNode(new BrowseObject(this), DisplayContext, "Linker Script Properties");
	}

	public class BrowseObject
	{
		readonly LinkerScriptItem _Item;

		public BrowseObject(LinkerScriptItem embeddedResourceItem)
		{
			_Item = embeddedResourceItem;
		}

		public string Path => _Item.Script?.Path;
		public bool IsDefault => _Item.Script?.IsCustom!=true;
	}

	class LinkerScriptHandler : CommandHandlerBase
	{
		public LinkerScriptHandler(LinkerScriptItem item)
		{
			m_Item = item;
		}

		public object CommandId => CommandCode.LinkerScriptFileCommands;

		public void ExecuteCommand(ICommandSource context, object command)
		{
			if (command is CommandCode && (CommandCode)command == CommandCode.CustomizeLinkerScript)
			{
				m_Item.Project.CustomizeLinkerScript(m_Item.Script.Node);
				return;
			}
		}

		public bool? QueryCommandState(object command)
		{
			if (command is CommandCode && (CommandCode)command == CommandCode.CustomizeLinkerScript)
				return !m_Item.Script.IsCustom;
			return null;
		}

		LinkerScriptItem m_Item;
	}
}
