/*
 * Represents a partition entry backed by a SPIFFS image build target, whose tree children mirror
 * that BuildProject's directory node. IsTargetMatch binds the BuildProject found by UpdateFilter
 * and subscribes to its node's ChildrenLoaded, so reloads of the directory rebuild the children.
 * The directory, the image options and the target name live in the target's properties, which are
 * read and written through the project's EditManager. Rename and delete update the target as well
 * as the CSV. Folder commands are tried before the partition's own commands.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using VisualGDB.CMakeClient;

// SPIFFS Filesystem image
partial class SpiffsPartitionItem : PartitionItem, IFolderOwner
{
	/// <summary>
	/// The option of spiffs_create_partition_image that programs the image with the project.
	/// </summary>
	const string FLASH_IN_PROJECT = "FLASH_IN_PROJECT";

	BuildProject buildProject;

	public bool IsSpiffsPartition => true;

	public string SpiffsName => buildProject?.Node?.Location?.Name;

	/// <summary>
	/// The directory of the file-system image (its FS Directory), where the folder commands add
	/// files and folders.
	/// </summary>
	public string FullPath => GetSourceDirectory();

	public bool HasNoHost => project.Host == null;

	/// <summary>
	/// Reads the image directory's node again; its ChildrenLoaded then updates this node.
	/// </summary>
	public void Refresh()
	{
		// A refresh is possible only once a BuildProject with a node is bound.
		if (buildProject?.Node != null)
			project.RefreshNode<CMakeProject, CMakeImageIndex, ProjectModel2.ProjectTarget>(buildProject.Node, true);
	}

	public SpiffsPartitionItem(EspIdfCMakeProjectModel project, PartitionTable.PartitionEntry entry) : base(project, entry, true)
	{
		Commands = new SpiffsPartitionCommands(this);
	}

	public override void Delete(bool deleteContents)
	{
		base.Delete(deleteContents);
		// After the CSV row is commented out, the image's build target is also removed from the
		// project.
		if (buildProject.Settings != null)
			project.EditManager.RemoveTarget(buildProject.Settings, false);
	}

	// Spiffs Dir as string
	public string GetSourceDirectory()
	{
		// spiffs.source holds a path relative to the location that MatchesTarget returns for the
		// target. A missing property gives an empty string.
		string source = PropertyExtensions.GetString(project.EditManager.GetTargetProperties(buildProject.Settings).FindProperty("spiffs.source", true));
		if (source == null)
			return "";
		// For example, a base of C:\proj and a source of spiffs_image give C:\proj\spiffs_image.
		return Path.GetFullPath(Path.Combine(project.MatchesTarget(buildProject.Settings, null, false), source));
	}

	public override void Rename(string name)
	{
		base.Rename(name);
		// The build target's name follows the partition's new name.
		PropertyExtensions.SetString(project.EditManager.GetTargetProperties(buildProject.Settings).FindProperty("target.name", true), name);
	}

	protected override PartitionItem.BrowseObject CreateBrowseObject() => new BrowseObject(this);

	protected override bool IsTargetMatch(BuildProject device)
	{
		// Called from UpdateFilter, including during the base constructor. The handler on the
		// previous node is removed first, so repeated refreshes do not stack subscriptions.
		if (buildProject?.Node != null)
			buildProject.Node.ChildrenLoaded -= OnChildrenLoaded;
		// Without a BuildProject the entry no longer belongs to this class. buildProject keeps its
		// old value, but its handler has already been removed.
		if (device == null)
			return false;

		buildProject = device;
		if (buildProject.Node != null)
			buildProject.Node.ChildrenLoaded += OnChildrenLoaded;
		UpdateChildren();
		return true;
	}

	public void Detach()
	{
		if (buildProject.Node != null)
			project.DetachNode<CMakeProject, CMakeImageIndex, ProjectModel2.ProjectTarget>(buildProject.Node, true);
	}

	private void UpdateChildren()
	{
		UpdateChildrenRecursively2(buildProject?.Node?.Children ?? new IIdentifiable[0]);
	}

	private void OnChildrenLoaded(SourceNodeBase<CMakeProject, CMakeImageIndex, ProjectModel2.ProjectTarget>.ContainerNode node, IIdentifiable[] children)
	{
		// Loads of other nodes are ignored.
		if (node == buildProject?.Node)
			UpdateChildren();
	}

	private class SpiffsPartitionCommands : PartitionItemCommands
	{
		readonly FolderNode<CMakeProject, CMakeImageIndex, ProjectModel2.ProjectTarget>.FolderCommandHandler folderCommands;

		public SpiffsPartitionCommands(SpiffsPartitionItem partitionTableSPIFFSFileItem) : base(partitionTableSPIFFSFileItem)
		{
			folderCommands = new FolderNode<CMakeProject, CMakeImageIndex, ProjectModel2.ProjectTarget>.FolderCommandHandler(partitionTableSPIFFSFileItem);
		}

		public override void ExecuteCommand(ICommandSource args, object command)
		{
			// A command that the folder handler reports as enabled goes to it. Everything else,
			// including Read and Write, falls through to the partition commands.
			if (folderCommands.QueryCommandState(command).GetValueOrDefault())
			{
				folderCommands.ExecuteCommand(args, command);
				return;
			}
			base.ExecuteCommand(args, command);
		}

		public override bool? QueryCommandState(object command)
		{
			if (folderCommands.QueryCommandState(command).GetValueOrDefault())
				return true;
			return base.QueryCommandState(command);
		}
	}

	public new class BrowseObject : PartitionItem.BrowseObject
	{
		private readonly SpiffsPartitionItem _Item;

		public BrowseObject(SpiffsPartitionItem item) : base(item)
		{
			_Item = item;
		}

		[FormattingException("FS Directory", null)]
		public string SourceDir
		{
			get { return _Item.GetSourceDirectory(); }
			set
			{
				PropertySet properties = _Item.project.EditManager.GetTargetProperties(_Item.buildProject.Settings);
				// Stores the path relative to the target's base location with forward slashes,
				// which is the inverse of GetSourceDirectory.
				var relSrc = NativePath.GetRelativePath2(_Item.project.MatchesTarget(_Item.buildProject.Settings, null, false), value, false)
					.Replace('\\', '/');
				PropertyExtensions.SetString(properties.FindProperty("spiffs.source", true), relSrc);
			}
		}

		[FormattingException("Program Automatically", null)]
		public bool ProgramAutomatically
		{
			// True when the spiffs.options list contains FLASH_IN_PROJECT.
			get	{ return PropertyExtensions.GetList(_Item.project.EditManager.GetTargetProperties(_Item.buildProject.Settings).FindProperty("spiffs.options", true)).Contains(FLASH_IN_PROJECT); }
			set
			{
				var v1 = _Item.project.EditManager.GetTargetProperties(_Item.buildProject.Settings).FindProperty("spiffs.options", true) as VariableModel.IRegistry
					?? throw new Exception("Not a list property");

				if (value)
				{ 
					// Turning the option on appends it to the list.
					PropertyExtensions.AppendList(v1, new string[] { FLASH_IN_PROJECT });
					return;
				}

				VariableModel.INamed existing = v1.Entries.FirstOrDefault(t => t.Label2 == FLASH_IN_PROJECT);
				if (existing != null)
					v1.Contains(existing);
			}
		}
	}
}
