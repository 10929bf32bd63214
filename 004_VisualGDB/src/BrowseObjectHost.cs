using System;
using System.Collections.Generic;

/// <summary>
/// A node of the project tree that shows one item of a project's backend model (a workspace, a
/// platform, a domain, an application): its caption, key and children are made from the item, it
/// answers the commands of its context menu, and its properties come from a browse object that
/// reads the item.
/// </summary>
/// <typeparam name="_AnalyzerType">Makes the child nodes from the items that GetChildNodes gives.</typeparam>
/// <typeparam name="_ItemType">The kind of backend item the node shows.</typeparam>
internal abstract class BrowseObjectHost<_ProjectType, _IconIndexType, _TargetType, _AnalyzerType, _ItemType> : SourceNodeBase<_ProjectType, _IconIndexType, _TargetType>, ICommandHandler
	where _IconIndexType : Enum
	where _TargetType : BuildTarget
	where _AnalyzerType : IProjectAnalyzer<_ProjectType>, new()
	where _ItemType : class, IIdentifiable
{
	readonly bool _HasChildren;

	/// <summary>
	/// The backend item the node shows now.
	/// </summary>
	public _ItemType Object { get; private set; }

	public _ProjectType GUI => project;

	protected BrowseObjectHost(_ProjectType project, _ItemType item, bool createChildren = true)
		: base(project, new _AnalyzerType(), createChildren)
	{
		_HasChildren = createChildren;
		Commands = this;
		UpdateFilter(item);
	}

	/// <summary>
	/// Sets the caption and key of the node (DisplayName, UniqueKey) from the item.
	/// </summary>
	protected abstract void SetLabel(_ItemType item);

	protected virtual IEnumerable<IIdentifiable> GetChildNodes(_ItemType item) => new IIdentifiable[0];

	/// <summary>
	/// Whether the node can show an item with its key that was read again: false when the item
	/// became another kind of thing (an application that is now a library), so a new node is made.
	/// </summary>
	protected virtual bool MatchesLibraryFlag(_ItemType item) => true;

	protected string DisplayName
	{
		get => ShortName;
		set => ShortName = value;
	}

	public BrowseSettings UniqueKey
	{
		get => Path2;
		protected set => Path2 = value;
	}

	protected _IconIndexType DefaultImageIndex
	{
		get => IconIndex;
		set => IconIndex = value;
	}

	/// <summary>
	/// Marks the node that stands for the whole project (the workspace) and the one that is
	/// built by default (a system project); the tree shows them like any other node.
	/// </summary>
	protected bool IsRootNode { get; set; }
	protected bool IsDefaultItem { get; set; }

	/// <summary>
	/// The command group of the node's context menu.
	/// </summary>
	public virtual object ItemKind => null;

	/// <summary>
	/// Takes an item with the same key as the node's (the same item read again): caption and
	/// children are made again from it, so the tree keeps the node and its expanded state.
	/// </summary>
	public override bool UpdateFilter(object value)
	{
		var item = value as _ItemType;
		if (item == null)
			return false;
		if (Object != null && item != Object && (item.UniqueID != Object.UniqueID || !MatchesLibraryFlag(item)))
			return false;
		Object = item;
		SetLabel(item);
		if (_HasChildren)
			UpdateChildrenRecursively2(GetChildNodes(item) ?? new IIdentifiable[0]);
		return true;
	}

	/// <summary>
	/// Whether a command of the context menu is enabled (true), disabled (false) or hidden (null).
	/// </summary>
	protected virtual bool? GetCheckState(object command) => null;

	/// <summary>
	/// Runs a command of the context menu; the commands that GetCheckState hides never come here.
	/// </summary>
	protected virtual void SetCheckState(ICommandSource source, object command)
	{
		throw new NotSupportedException("Unsupported command: " + command);
	}

	object ICommandHandler.CommandGroupId => ItemKind;

	void ICommandHandler.ExecuteCommand(ICommandSource source, object command) => SetCheckState(source, command);

	bool? ICommandHandler.QueryCommandState(object command) => GetCheckState(command);

	/// <summary>
	/// What the property grid shows for the node; null for none.
	/// </summary>
	protected virtual BrowseObject CreateBrowseObject() => null;

	/// <summary>
	/// The property pages shown beside the node's properties (none by default).
	/// </summary>
	protected virtual void AddAppItems(List<PropertyPageEntry> pages)
	{
	}

	public override BrowseNode CreateProperties()
	{
		var browseObject = CreateBrowseObject();
		if (browseObject == null)
			return null;
		var pages = new List<PropertyPageEntry>();
		AddAppItems(pages);
		return new PropertyBag(browseObject.Target, browseObject.Name, browseObject.Kind + " Properties") { Pages = pages.Count > 0 ? pages.ToArray() : null };
	}

	/// <summary>
	/// The properties of a node with the name and kind ("Domain", "Library") the grid shows.
	/// </summary>
	public class BrowseObject
	{
		public readonly object Target;
		public readonly string Name;
		public readonly string Kind;

		public BrowseObject(object target, string name, string kind)
		{
			Target = target;
			Name = name;
			Kind = kind;
		}
	}

	/// <summary>
	/// The object whose public properties the grid shows for a node; they read the node's item.
	/// </summary>
	public abstract class BrowseObjectBase<_NodeType>
		where _NodeType : BrowseObjectHost<_ProjectType, _IconIndexType, _TargetType, _AnalyzerType, _ItemType>
	{
		protected readonly _NodeType _Item;

		protected BrowseObjectBase(_NodeType node)
		{
			_Item = node;
		}

		protected _ItemType Object => _Item.Object;

		public BrowseObject Annotate(string name, string kind) => new BrowseObject(this, name, kind);
	}
}
