using System;
using System.Collections.Generic;

/// <summary>
/// A folder of the project tree that stands for one item of the project model (the components of
/// an image, the outputs of a configuration, a resource directory): the folder keeps its name and
/// shows the children that the item gives.
/// </summary>
/// <typeparam name="_UnderlyingType">The kind of model item the folder shows.</typeparam>
abstract class FolderNodeBase<_UnderlyingType, _ProjectType, _IconIndexType, _TargetType> : SourceNodeBase<_ProjectType, _IconIndexType, _TargetType>
	where _UnderlyingType : class
	where _IconIndexType : Enum
	where _TargetType : BuildTarget
{
	protected _UnderlyingType UnderlyingObject;

	protected FolderNodeBase(_ProjectType project, string name, _IconIndexType closedIcon, _IconIndexType openIcon, IProjectAnalyzer<_ProjectType> analyzer, _UnderlyingType item, bool hidden = false)
		: base(project, analyzer, true)
	{
		Style = DefaultFolderKind.Folder;
		ShortName = name;
		IconIndex = closedIcon;
		overlayIconIndex = openIcon;
		UnderlyingObject = item;
	}

	/// <summary>
	/// The name that tells which item the folder stands for: an item with another name (another
	/// configuration's outputs, another directory) gets a node of its own.
	/// </summary>
	protected abstract string GetItemName(_UnderlyingType item);

	protected abstract IEnumerable<IIdentifiable> GetChildren(_UnderlyingType item);

	/// <summary>
	/// Takes an item of the folder's kind and name: the children are made again from it, so the
	/// tree keeps this node (and its expanded state) when the model is read again.
	/// </summary>
	public override bool UpdateFilter(object value)
	{
		var item = value as _UnderlyingType;
		if (item == null)
			return false;
		if (UnderlyingObject != null && item != UnderlyingObject && GetItemName(item) != GetItemName(UnderlyingObject))
			return false;
		UnderlyingObject = item;
		UpdateChildrenRecursively2(GetChildren(item) ?? new IIdentifiable[0]);
		return true;
	}

	/// <summary>
	/// What the property grid shows for the folder; null for none.
	/// </summary>
	protected virtual BrowseObject CreateBrowseObject() => null;

	public override BrowseNode CreateProperties()
	{
		var browseObject = CreateBrowseObject();
		if (browseObject == null)
			return null;
		return new PropertyBag(browseObject, Label, "Folder Properties");
	}

	/// <summary>
	/// The base of a folder's properties: the folder they belong to.
	/// </summary>
	public class BrowseObject
	{
		protected readonly FolderNodeBase<_UnderlyingType, _ProjectType, _IconIndexType, _TargetType> Node;

		public BrowseObject(FolderNodeBase<_UnderlyingType, _ProjectType, _IconIndexType, _TargetType> node)
		{
			Node = node;
		}
	}
}
