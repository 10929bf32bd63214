using System;
using System.Collections.Generic;

/// <summary>
/// A folder of the project tree that stands for one item of the project model (the components of
/// an image, its special targets): the item gives the folder's label and its children.
/// </summary>
/// <typeparam name="_UnderlyingType">The kind of model item the folder shows.</typeparam>
abstract class FolderNodeBase<_UnderlyingType, _ProjectType, _IconIndexType, _TargetType> : SourceNodeBase<_ProjectType, _IconIndexType, _TargetType>
	where _UnderlyingType : class
	where _IconIndexType : Enum
	where _TargetType : BuildTarget
{
	readonly bool _HasChildren;

	protected _UnderlyingType Item;

	protected FolderNodeBase(_ProjectType project, string name, _IconIndexType closedIcon, _IconIndexType openIcon, IProjectAnalyzer<_ProjectType> analyzer, _UnderlyingType item, bool createChildren = false)
		: base(project, analyzer, createChildren)
	{
		_HasChildren = createChildren;
		Style = DefaultFolderKind.Folder;
		ShortName = name;
		IconIndex = closedIcon;
		overlayIconIndex = openIcon;
		Item = item;
	}

	protected abstract string GetLabel(_UnderlyingType item);

	protected abstract IEnumerable<IIdentifiable> GetChildren(_UnderlyingType item);

	/// <summary>
	/// Takes an item of the folder's kind: the label and the children are made again from it, so
	/// the tree keeps this node (and its expanded state) when the model is read again.
	/// </summary>
	public override bool UpdateFilter(object value)
	{
		var item = value as _UnderlyingType;
		if (item == null)
			return false;
		Item = item;
		ShortName = GetLabel(item);
		if (_HasChildren)
			UpdateChildrenRecursively2(GetChildren(item));
		return true;
	}
}
