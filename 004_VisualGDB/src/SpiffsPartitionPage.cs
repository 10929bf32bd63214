/*
 * Partition-entry node for a row whose label names a project folder; it mirrors that folder's
 * children and adds SPIFFS settings. It reverses the base IsUnassigned test so only rows with a
 * folder bind, and keeps a ChildrenChanged subscription on the folder's node to refresh the
 * children. Settings live on the target named after the folder: the source directory and an option
 * for automatic programming, and renaming also updates target.name. Hierarchy node commands take
 * precedence over the partition commands.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using VisualGDB.CMakeClient;
using MeldeTia.Tools;
using System.IO;

partial class SpiffsPartitionPage : PartitionEntryPage, IFolderBackedItem
{
	VirtualFolder _Folder;

	public bool IsSpiffsPage => true;

	public string OwnerName => _Folder?.Node?.Owner?.Name;

	public SpiffsPartitionPage(ProjectContext project, PartitionTable.PartitionEntry entry)
		: base(project, entry, true)
	{
		CommandHandler = new SpiffsCommandHandler(this);
	}

	public override void MarkSelectedPartition(bool flag)
	{
		base.MarkSelectedPartition(flag);
		// After the row is commented out, the folder's target is removed from the settings as
		// well.
		if (_Folder.Name != null)
			ProjectModel.TargetSettings.RemoveTarget(_Folder.Name, false);
	}

	public string GetSourceDirectory()
	{
		// spiffs.source is stored relative to the target directory and resolved to a full path
		// here; unset gives "".
		string dir = PropertyHelpers.GetString(ProjectModel.TargetSettings.GetTarget(_Folder.Name).GetProperty("spiffs.source", true));
		if (dir == null)
			return "";
		return Path.GetFullPath(Path.Combine(ProjectModel.GetTargetDirectory(_Folder.Name, null, false), dir));
	}

	public override void RenameEntry(string newName)
	{
		base.RenameEntry(newName);
		PropertyHelpers.SetString(ProjectModel.TargetSettings.GetTarget(_Folder.Name).GetProperty("target.name", true), newName);
	}

	protected override PartitionEntryPage.BrowseObject CreateBrowseObject() => new BrowseObject(this);

	protected override bool IsUnassigned(VirtualFolder folder)
	{
		// Unhooks the previous folder node before rebinding, so events from only one node are
		// handled.
		if (_Folder?.Node != null)
			_Folder.Node.ChildrenChanged -= OnChildrenChanged;

		// Only rows with a matching folder bind to this page.
		if (folder == null)
			return false;

		_Folder = folder;
		if (_Folder.Node != null)
			_Folder.Node.ChildrenChanged += OnChildrenChanged;

		RefreshChildren();
		return true;
	}

	public void RefreshSpiffsEntry()
	{
		if (_Folder.Node != null)
			ProjectModel.Refresh<ProjectHost, CMakeImageIndex, CodeModel.BuildTarget>(_Folder.Node, true);
	}

	void RefreshChildren()
	{
		UpdateFilteredBranch(_Folder?.Node?.Children ?? new TreeItem[0]);
	}

	void OnChildrenChanged(HierarchyBase<ProjectHost, CMakeImageIndex, CodeModel.BuildTarget>.Node node, TreeItem[] items)
	{
		// Events from nodes other than the bound folder's node are ignored.
		if (node == _Folder?.Node)
			RefreshChildren();
	}

	private class SpiffsCommandHandler : PartitionCommandBase
	{
		readonly HierarchyCommands<ProjectHost, CMakeImageIndex, CodeModel.BuildTarget>.NodeCommandHandler _NodeCommands;

		public SpiffsCommandHandler(SpiffsPartitionPage item)
			: base(item)
		{
			_NodeCommands = new HierarchyCommands<ProjectHost, CMakeImageIndex, CodeModel.BuildTarget>.NodeCommandHandler(item);
		}

		public override void ExecuteCommand(ICommandSource context, object command)
		{
			// Node commands win whenever they report they can run; only the rest fall back to
			// partition program and erase.
			if (_NodeCommands.CanExecuteCommand(command).GetValueOrDefault())
			{
				_NodeCommands.ExecuteCommand(context, command);
				return;
			}
			base.ExecuteCommand(context, command);
		}

		public override bool? CanExecuteCommand(object command)
		{
			if (_NodeCommands.CanExecuteCommand(command).GetValueOrDefault())
				return true;
			return base.CanExecuteCommand(command);
		}
	}

	public class BrowseObject : PartitionEntryPage.BrowseObject
	{
		readonly SpiffsPartitionPage _Item;

		public BrowseObject(SpiffsPartitionPage item)
			: base(item)
		{
			_Item = item;
		}

		[ItemProperty("FS Directory", null)]
		public string SourceDir
		{
			get
			{
				return _Item.GetSourceDirectory();
			}
			set
			{
				var target = _Item.ProjectModel.TargetSettings.GetTarget(_Item._Folder.Name);
				// Stored relative to the target directory with forward slashes, the form the
				// getter resolves.
				string relativePath = PathTools.GetRelativePath(_Item.ProjectModel.GetTargetDirectory(_Item._Folder.Name, null, false), value, false).Replace('\\', '/');
				PropertyHelpers.SetString(target.GetProperty("spiffs.source", true), relativePath);
			}
		}

		[ItemProperty("Program Automatically", null)]
		public bool ProgramAutomatically
		{
			get
			{
				// Automatic programming is on when FLASH_IN_PROJECT appears in the spiffs.options
				// list.
				return PropertyHelpers.GetList(_Item.ProjectModel.TargetSettings.GetTarget(_Item._Folder.Name).GetProperty("spiffs.options", true)).Contains(FLASH_IN_PROJECT);
			}
			set
			{
				var list = _Item.ProjectModel.TargetSettings.GetTarget(_Item._Folder.Name).GetProperty("spiffs.options", true) as PropertyModel.ListProperty ?? throw new Exception("Not a list property");
				if (value)
				{
					PropertyHelpers.AddItems(list, new string[] { FLASH_IN_PROJECT });
					return;
				}

				// Turning it off removes only the first matching item.
				var item = list.Items.FirstOrDefault(t => t.Value == FLASH_IN_PROJECT);
				if (item != null)
					list.Remove(item);
			}
		}
	}
}
