/*
 * Shows one virtual source folder of a CMake project in the tree and lets the user edit it. The
 * node holds the folder's backend object and rebuilds its children when a backend object with the
 * same UniqueID arrives. Deletes, renames and dropped files are written into the folder model, and
 * each of these edits then saves the project settings and reloads the sources. The nested
 * MenuItems handler answers the add-subfolder commands for this folder's target and passes every
 * other command to its base.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using VisualGDB.Backend.AdvancedProjectHelpers;
using System.Windows;

//Target objects are backend objects that refer to virtual source folders in a project
internal abstract class VirtualFolderNode<_ProjectType, _IconIndexType, _TargetType> : SourceNodeBase<_ProjectType, _IconIndexType, _TargetType>, EditableNode, IFolderActions, ISymbolMapper where _ProjectType : CMakeProjectModel, ITargetMatcher<_TargetType> where _IconIndexType : Enum where _TargetType : BuildTarget
{
	public VirtualSourceFolder.BackendObject<_ProjectType, _IconIndexType, _TargetType> FolderObject { get; private set; }
	public const string DefaultFilterName = "New Virtual Filter";

	/// <summary>
	/// FolderObject is set before UpdateFilter and MenuItems run, because both of them read it.
	/// That is also why UpdateFilter always matches here and fills Path2 and the children.
	/// </summary>
	public VirtualFolderNode(_ProjectType project, VirtualSourceFolder.BackendObject<_ProjectType, _IconIndexType, _TargetType> folder, IProjectAnalyzer<_ProjectType> parentContainer, _IconIndexType expandedIcon, _IconIndexType collapsedIcon) : base(project, parentContainer, true)
	{
		Style = DefaultFolderKind.VirtualFolder;
		this.ShortName = (folder.Folder.Name ?? "(unnamed)");
		IconIndex = expandedIcon;
		overlayIconIndex = collapsedIcon;
		FolderObject = folder;
		UpdateFilter(folder);
		Commands = new MenuItems(project, this);
	}

	override public bool UpdateFilter(object fileBackendObject)
	{
		var nextTargetFolder = fileBackendObject as VirtualSourceFolder.BackendObject<_ProjectType, _IconIndexType, _TargetType>;

		// Only a backend object with this folder's UniqueID is accepted. A null or differently
		// typed argument leaves a null ID on the right-hand side.
		if (FolderObject.UniqueID != nextTargetFolder?.UniqueID)
			return false;

		FolderObject = nextTargetFolder;
		Path2 = new BrowseSettings(nextTargetFolder.UniqueID);

		UpdateChildrenRecursively2(FolderObject.Children);
		return true;
	}

	override public BrowseNode CreateProperties()
	{
		return (new PropertyBag(new BrowseObject(this), Label, "Virtual Source Folder Properties"));
	}

	public DeleteFlags GetSupportedDeleteFlags()
	{ return DeleteFlags.RemoveFromProject; }

	public string GetEditLabel()
	{ return null; }

	public bool CanRename()
	{ return true; }

	//Please call when this item has been deleted
	public virtual void Delete(bool deletedDynamically)
	{
		// Removal goes through the parent's Subfolders list, so a folder without a Parent cannot
		// be deleted here.
		if (FolderObject.Parent == null)
			throw new Exception("Cannot delete the virtual folder - unknown parent object");

		FolderObject.Parent.Folder.Subfolders.Remove(FolderObject.Folder);
		project.SaveSettings();
		project.ReloadSources();
	}

	//Please call when this item has been renamed
	public virtual void Rename(string newName)
	{
		// The chained assignment stores the new name in the folder model and shows it on the node
		// in one step. Path2 is then rebuilt from the UniqueID read after the change.
		ShortName = (FolderObject.Folder.Name = newName);
		Path2 = new BrowseSettings(FolderObject.UniqueID);
		// The folders' IDs follow their names, so the tree is made again with the new one.
		project.SaveSettings();
		project.ReloadSources();
	}

	//Please call when files have been dragged to this item
	public virtual ModifierKeys2 SelectSymbols(IEnumerable<DragItem> items)
	{
		// Control is offered only for a non-empty drop made up entirely of folder file items. For
		// example, two files plus one other item gives 2 against 3, so the result is None.
		if (items.FirstOrDefault() != null && items.OfType<FolderFileItem<_ProjectType, _IconIndexType, _TargetType>>().Count() == items.Count())
			return ModifierKeys2.Control;

		return ModifierKeys2.None;
	}

	public virtual void MapSymbols(IEnumerable<DragItem> items, ModifierKeys2 effect)
	{
		foreach (var targetFile in items.OfType<FolderFileItem<_ProjectType, _IconIndexType, _TargetType>>())
		{
			// The folders list a file by its path relative to the target.
			var backendPath = targetFile.Descriptor?.FileExtension;
			if (backendPath == null)
				continue;

			// The call runs on the root folder with a null new name before this folder's add. The
			// Contains check with PathComparer keeps a single entry when the path is already
			// listed here.
			FolderObject.RootFolder.Folder.RemoveOrRenameAllReferencesToFileRecursively(backendPath, null);
			if (!FolderObject.Folder.Files.Contains(backendPath, VirtualSourceFolder.PathComparer.Instance))
				FolderObject.Folder.Files.Add(backendPath);
		}

		// The settings are saved and the tree made again once, after all files are moved.
		project.SaveSettings();
		project.ReloadSources();
	}

	public void OnSavedAs(string element)
	{
	}

	public VirtualSourceFolder VirtualFolder
	{
		get { return FolderObject.Folder; }
	}

	public class BrowseObject
	{
		VirtualFolderNode<_ProjectType, _IconIndexType, _TargetType> _Item;
		public BrowseObject(VirtualFolderNode<_ProjectType, _IconIndexType, _TargetType> item)
		{
			_Item = item;
		}

		public string Type
		{
			get { return "Virtual Source Folder"; }
		}
	}

	//This class overloads the menu items of the VirtualFolderNode class
	private class MenuItems : CommandHandlerBase<_ProjectType, _TargetType>
	{
		private VirtualFolderNode<_ProjectType, _IconIndexType, _TargetType> _Item;
		/// <summary>
		/// The handler's Target comes from the folder's backend object, which is why the node
		/// creates the handler only after FolderObject is set.
		/// </summary>
		public MenuItems(_ProjectType project, VirtualFolderNode<_ProjectType, _IconIndexType, _TargetType> item) : base(project, item.FolderObject.Target, null)
		{
			_Item = item;
		}

		override public bool? GetCommandState(object id)
		{
			if (id is ProjectTreeCommand)
			{
				ProjectTreeCommand cmd = (ProjectTreeCommand)id;
				if (cmd == ProjectTreeCommand.AddVirtualSourceFolder)
				{
					VirtualSourceFolder matchedFolder;
					// Enabled only when the target keeps virtual folders and this folder is one of
					// them.
					return Project.TryGetVirtualFolder(Target, CMakeProjectModel.FolderMode.VirtualFolders, out matchedFolder, false) && _Item.FolderObject.Folder.Mode == CMakeProjectModel.FolderMode.VirtualFolders;
				}
				if (cmd == ProjectTreeCommand.AddCMakeSourceGroup)
				{
					VirtualSourceFolder matchedFolder;
					return Project.TryGetVirtualFolder(Target, CMakeProjectModel.FolderMode.SourceGroups, out matchedFolder, false) && _Item.FolderObject.Folder.Mode == CMakeProjectModel.FolderMode.SourceGroups;
				}
			}

			return base.GetCommandState(id);
		}

		override protected VirtualSourceFolder SourceFolder
		{
			get { return _Item.VirtualFolder; }
		}

		override public void ExecuteCommand(ICommandSource args, object id)
		{
			if (id is ProjectTreeCommand)
			{
				ProjectTreeCommand cmd = (ProjectTreeCommand)id;
				if (cmd == ProjectTreeCommand.AddVirtualSourceFolder)
				{
					Project.CreateVirtualSubfolder(Target, CMakeProjectModel.FolderMode.VirtualFolders, _Item.VirtualFolder, DefaultFilterName);
					return;
				}
				if (cmd == ProjectTreeCommand.AddCMakeSourceGroup)
				{
					// Source groups are created with a null name, whereas virtual folders get
					// DefaultFilterName. Commands that are not handled here go to the base
					// handler.
					Project.CreateVirtualSubfolder(Target, CMakeProjectModel.FolderMode.SourceGroups, _Item.VirtualFolder, null);
					return;
				}
			}

			base.ExecuteCommand(args, id);
		}
	}
}
