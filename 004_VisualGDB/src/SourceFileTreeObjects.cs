/*
 * Builds the tree nodes and command handlers for a CMake project's virtual source filters and for
 * adding new targets. SourceFilterFolder wraps a VirtualFolderObject and edits its settings model
 * for rename, delete and drag-and-drop of file items. Every edit saves the project settings and
 * schedules a reload rather than changing the tree in place. ProjectItemCreator runs the Add New
 * Item dialog, converts paths and picks the creation route by template type. SourceFilterSelector,
 * the filter's command handler, adds a nested-filter command and disables Add New Item.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GardaTec;
using ZalmeZa;
using ZalmeZa.CodeModel;
using MeldeTia.Tools;
using GardaTec.Dialogs;
using VisualGDB.CMakeClient;
using VisualGDB.Common_GUI.WPF;
using static VisualGDB.Backend.Subsystems.Build.CMake.CMakeBuildSubsystemSettings;

internal partial class SourceFilterFolder : FileItemBase, EditableNode, IFolderActions, ISymbolMapper
{
	/// <summary>
	/// Pairs the settings-model folder (folder.Folder) with its parent wrapper; UpdateFilter
	/// replaces it after each reload.
	/// </summary>
	private VirtualFolderObject folder;

	public DeleteFlags GetSupportedDeleteFlags() => DeleteFlags.RemoveFromProject;

	public string GetEditLabel() => null;

	public bool CanRename() => true;

	public SourceFilterFolder(CMakeProject p, VirtualFolderObject folder)
		: base(p, true)
	{
		Style = DefaultFolderKind.Filter;
		ShortName = folder.Folder.Name;
		Path2 = new BrowseSettings(folder.URL);
		Commands = new SourceFilterSelector(p, this);
		IconIndex = CMakeImageIndex.Folder_Filter_Closed;
		overlayIconIndex = CMakeImageIndex.Folder_Filter_Open;
		this.folder = folder;
		UpdateFilter(folder);
	}

	/// <summary>
	/// Accepts new state only if it wraps the same model folder; null or a different folder returns
	/// false. On a match it swaps in the new wrapper and refreshes children from its contents.
	/// </summary>
	public override bool UpdateFilter(object expState)
	{
		VirtualFolderObject obj = expState as VirtualFolderObject;
		if (obj?.Folder != folder.Folder)
			return false;

		folder = obj;
		UpdateChildrenRecursively2(folder.Contents.ToArray<IIdentifiable>());
		return true;
	}

	public override BrowseNode CreateProperties()
	{
		return new PropertyBag(new BrowseObject(this), Label, "Source Filter Properties");
	}

	public void Delete(bool callDeleteEvent)
	{
		// Top-level filters sit directly in the project's VirtualFolders list. Nested ones must
		// leave both the parent's model Subfolders and its wrapper list, or the two would
		// disagree.
		if (folder.Parent == null)
			project.ProjectModeSettings.VirtualFolders.Remove(folder.Folder);
		else
		{
			folder.Parent.Folder.Subfolders.Remove(folder.Folder);
			folder.Parent.SubfolderObjects.Remove(folder);
		}
		project.SaveSettings();
		project.ScheduleReload(false);
	}

	/// <summary>
	/// The chained assignment renames the model folder and the label together. Path2 is rebuilt
	/// after the rename so it is built from the folder's URL with the new name.
	/// </summary>
	public void Rename(string newName) { ShortName = folder.Folder.Name = newName; Path2 = new BrowseSettings(folder.URL); project.SaveSettings(); }

	public void OnSavedAs(string newCommand)
	{
	}

	public ModifierKeys2 SelectSymbols(IEnumerable<DragItem> selection)
	{
		// Returns Control only for a non-empty selection whose every item's Data is an
		// IFolderItem; any other item, or an empty selection, gives None.
		if (selection.FirstOrDefault() != null)
			if (selection.Select(i => i.Data).OfType<IFolderItem>().Count() == selection.Count())	//We are selecting files only
				return ModifierKeys2.Control;
		return ModifierKeys2.None;
	}

	public void MapSymbols(IEnumerable<DragItem> selection, ModifierKeys2 mci)
	{
		foreach (IFolderItem sf in selection.Select(i => i.Data).OfType<IFolderItem>())
		{
			// Clears the item from every filter in the whole tree first, so the drop moves the
			// file here instead of copying it. The Contains check keeps it from being listed twice
			// in this filter.
			RemoveFromFolders(sf, project.ProjectModeSettings.VirtualFolders);
			if (!folder.Folder.Contents.Contains(sf.Item))
				folder.Folder.Contents.Add(sf.Item);
		}

		project.SaveSettings();
		project.ScheduleReload(false);

		CMakeTargetItem firstFile = selection.OfType<CMakeTargetItem>().FirstOrDefault();
		if (firstFile != null)
			project.ShowSourceFile(firstFile.Path2, false);
	}

	/// <summary>
	/// Walks the folder tree depth-first, removing the item at each level, so a file buried in any
	/// nested filter is found.
	/// </summary>
	public static void RemoveFromFolders(IFolderItem sf, IEnumerable<VirtualProjectItemFolder> folders)
	{
		foreach (VirtualProjectItemFolder f in folders)
		{
			f.Contents.Remove(sf.Item);
			RemoveFromFolders(sf, f.Subfolders);
		}
	}

	public class BrowseObject
	{
		private readonly SourceFilterFolder _Item;

		public BrowseObject(SourceFilterFolder sourceFileItem)
		{
			_Item = sourceFileItem;
		}
	}

	private class SourceFilterSelector : ProjectItemCreator
	{
		private readonly SourceFilterFolder _SourceFile;

		public SourceFilterSelector(CMakeProject p, SourceFilterFolder sourceFileItem)
			: base(p, default(BrowseSettings))
		{
			_SourceFile = sourceFileItem;
		}

		public override bool? QueryCommandState(object command)
		{
			// Filters allow creating sub-filters but turn off Add New Item; all other commands
			// fall back to ProjectItemCreator.
			if (command is CommandId id && id == CommandId.AddFilter)
				return true;
			if (command is CommandGroup group && group == CommandGroup.AddNewItem)
				return false;
			return base.QueryCommandState(command);
		}

		public override void ExecuteCommand(ICommandSource args, object command)
		{
			if (command is CommandId id && id == CommandId.AddFilter)
			{
				VirtualProjectItemFolder newFolder = new VirtualProjectItemFolder { Name = VirtualFolderNode<CMakeProject, CMakeImageIndex, ProjectModel2.ProjectTarget>.DefaultFilterName };
				// The new wrapper takes this filter as its parent. The folder is added to both the
				// model and the wrapper list, then saved, reloaded and shown by its URL.
				VirtualFolderObject newObject = new VirtualFolderObject(newFolder, _SourceFile.folder);
				_SourceFile.folder.Folder.Subfolders.Add(newFolder);
				_SourceFile.folder.SubfolderObjects.Add(newObject);
				Project.SaveSettings();
				Project.ScheduleReload(false);
				Project.ShowSourceFile(new BrowseSettings(newObject.URL), true);
				return;
			}
			base.ExecuteCommand(args, command);
		}
	}
}

internal class ProjectItemCreator : ServiceProvider<CMakeProject>, ICommandHandler, IFolderActions
{
	private readonly BrowseSettings _Location;
	/// <summary>
	/// Case-insensitive set of canonicalized target names, built on the first GetUniqueItemName
	/// call and kept for this instance, so targets added afterwards are not in it.
	/// </summary>
	private HashSet<string> _Identifiers;

	public ProjectItemCreator(CMakeProject p, BrowseSettings location)
		: base(p)
	{
		_Location = location;
	}

	public virtual object CommandGroupId => null;

	public virtual void ExecuteCommand(ICommandSource args, object command)
	{
		if (command is CommandGroup group && group == CommandGroup.AddNewItem)
		{
			// With no explicit location, the project's source directory is used. Without direct
			// access to the remote file system, the path is converted to local for the dialog and
			// mapped back to remote afterwards.
			string location = _Location.Path ?? Project.ProjectLocation.Path;
			if (Project.RemoteFileSystem == null)
				location = Project.GetBrowseSettings(location).LocalPath;

			AddNewProjectItemWindow.RunResult result = AddNewProjectItemWindow.Run(AppHost.GUIService, Project.GetAddNewItemTemplates(), location, this, null);
			string path = result.Location;
			if (Project.RemoteFileSystem == null)
				path = Project.MapLocalPathToRemote(path);

			// Three template kinds are handled, each ending the command; any other tag throws.
			if (result.Item.Tag is SimpleTargetTemplate simpleTemplate)
			{
				// A simple template yields one .cpp file whose name carries the $$TARGETNAME$$
				// placeholder and whose text is the template's source.
				Project.EditManager.LinkTargetReference(Project.GetBrowseSettings(path), result.FinalName, simpleTemplate.CMakeStatement, new[] { new FileTemplate { FileName = "$$TARGETNAME$$.cpp", Contents = simpleTemplate.SourceText } }, null, CMakeEditManager.LinkOptions.OpenFile);
				return;
			}

			if (result.Item.Tag is CMakeTargetTemplate template)
			{
				// Reads each listed file from the template's directory. When a file list is null,
				// the ?. operator passes null on to LinkTargetReference.
				Func<string, FileTemplate> loadTemplate = t => new FileTemplate { FileName = t, Contents = File.ReadAllText(Path.Combine(template.Directory, t)) };
				Project.EditManager.LinkTargetReference(Project.GetBrowseSettings(path), result.FinalName, template.CMakeStatementTemplate, template.SourceFileTemplates?.ArraySelect(loadTemplate), template.ExtraFileTemplates?.ArraySelect(loadTemplate), CMakeEditManager.LinkOptions.OpenFile);
				return;
			}

			if (result.Item.Tag is CustomItemTemplate customTemplate)
			{
				customTemplate.Handler(result);
				return;
			}

			throw new Exception("Invalid template selected");
		}
	}

	public override string GetUniqueItemName(string path, string desiredName)
	{
		if (_Identifiers == null)
		{
			_Identifiers = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);
			foreach (CMakeTargetItem target in Project.TargetNodes)
			{
				string name = PathUtil2.Canonicalize(target.Label);
				_Identifiers.Add(name);
				// A "lib"-prefixed target also reserves its bare name, so "libfoo" makes "foo"
				// taken as well.
				if (name.StartsWith("lib"))
					_Identifiers.Add(name.Substring(3));
			}
		}

		if (!_Identifiers.Contains(PathUtil2.Canonicalize(desiredName)))
			return desiredName;

		// Appends a counter: if "foo" is taken it tries "foo2", "foo3" and so on up to "foo9999",
		// then throws.
		for (int i = 2; i < 10000; i++)
		{
			string candidate = desiredName + i;
			if (!_Identifiers.Contains(PathUtil2.Canonicalize(candidate)))
				return candidate;
		}

		throw new Exception("Failed to compute a unique target name");
	}

	/// <summary>
	/// Reports Add New Item as enabled; null for any other command.
	/// </summary>
	public virtual bool? QueryCommandState(object command)
	{
		if (command is CommandGroup group && group == CommandGroup.AddNewItem)
			return true;
		return null;
	}
}
