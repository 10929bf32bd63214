/*
 * Models one folder of the project tree. The constructor sets the folder style, name and icons,
 * then applies its descriptor. UpdateFilter accepts only descriptors with the same file path. It
 * lets the derived class read the new descriptor through InitializeFrom, then rebuilds the
 * children from its items.
 */
using MeldeTia.Tools;
using GardaTec.Dialogs;
using System;
using System.Linq;
using VisualGDB.Backend.AdvancedProjectHelpers;

abstract class TreeItemBase<ProjectType, IconIndexType, TargetType> : SourceNodeBase<ProjectType, IconIndexType, TargetType>
	where IconIndexType : Enum
	where TargetType : BuildTarget
{
	public class BrowseObject
	{
		TreeItemBase<ProjectType, IconIndexType, TargetType> _Item;
		public BrowseObject(TreeItemBase<ProjectType, IconIndexType, TargetType> item) { _Item = item; }
		public string Type => "Source Folder";
		public string FullPath => _Item.CurrentFolderDescriptor?.FilePath;
		public string RelativePath => _Item.CurrentFolderDescriptor?.LastSegment;
	}

	protected GroupNode CurrentFolderDescriptor;

	public TreeItemBase(ProjectType project, GroupNode descriptor, IProjectAnalyzer<ProjectType> configurationProvider, IconIndexType normalIcon, IconIndexType disabledFileIcon)
		:base(project, configurationProvider, true)
	{
		Style = DefaultFolderKind.Folder;
		ShortName = descriptor.Name;
		IconIndex = normalIcon;
		overlayIconIndex = disabledFileIcon;
		// A folder whose only item is another group is flagged as a single group.
		if(descriptor.Items.Length == 1 && descriptor.Items[0] is GroupNode)
			IsSingleGroup = true;
		// Set before UpdateFilter, whose path check compares against this field, so the first call
		// matches.
		CurrentFolderDescriptor = descriptor;
		UpdateFilter(descriptor);
	}

	protected abstract void InitializeFrom(GroupNode newDescriptor);

	public override bool UpdateFilter(object itemSource)
	{
		GroupNode newDescriptor = itemSource as GroupNode;
		// Null or non-group input, or another path, returns false without changes; InitializeFrom
		// runs while the field still holds the old descriptor.
		if (CurrentFolderDescriptor.FilePath != newDescriptor?.FilePath)
			return false;
		InitializeFrom(newDescriptor);
		CurrentFolderDescriptor = newDescriptor;
		UpdateChildrenRecursively2(CurrentFolderDescriptor.Items.ToArray<IIdentifiable>());
		return true;
	}
	

	public override BrowseNode CreateProperties()
	{
		return new PropertyBag(new BrowseObject(this), Label, "Source Filter Properties");
	}


	public override string ToString() => CurrentFolderDescriptor?.Name ?? "(unknown folder)";
}
