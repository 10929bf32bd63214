using System;
using System.Collections.Generic;
using System.Linq;
using MeldeTia.Tools;
using ZalmeZa.Editor.Coordinates;
using ZalmeZa.Parsing.SemanticOutline;
using ZalmeZa.Tools;

/// <summary>
/// A node of a file's semantic outline as the outline view shows it: the outline node it stands
/// for, the node of the previous version it was matched with while a comparison is shown, its diff
/// state and the changes placed on it. Its children are made on first use, through the same filter
/// pass as the node.
/// </summary>
public class PresentableSemanticOutlineNode : TreeNodeBase3<PresentableSemanticOutlineNode>, ITreeNode
{
	readonly OutlinePresenter _Owner;
	readonly FilterPass _Pass;
	PresentableSemanticOutlineNode[] _Children;
	List<NodePatch> _NewPatches, _RemovedPatches;

	public readonly PresentableSemanticOutlineNode Parent;
	public readonly RootedSemanticOutlineNode InnerNode;

	/// <summary>
	/// The node of the compared (older) outline that this node was matched with.
	/// </summary>
	public RootedSemanticOutlineNode PreviousVersionNode { get; set; }

	public DiffTextKind DiffState { get; set; }

	public event ArgsEventHandler<ITreeNode, EventArgs> NodeExpandedChangedByUser;

	public PresentableSemanticOutlineNode(PresentableSemanticOutlineNode parent, OutlinePresenter owner, RootedSemanticOutlineNode innerNode, FilterPass pass)
		: base(innerNode?.InnerNode?.DisplayName)
	{
		Parent = parent;
		_Owner = owner;
		InnerNode = innerNode;
		_Pass = pass;
		owner?.rowTable.ApplyStoredExpansion(this);
	}

	/// <summary>
	/// The path of names from the top of the outline; nodes flagged PassThroughForPersistentIDs
	/// leave their name out of their children's IDs.
	/// </summary>
	public string PersistentID => InnerNode?.InnerNode == null ? null : ParentIDPrefix + "/" + InnerNode.Name;

	string ParentIDPrefix => Parent == null ? "" : (Parent.InnerNode.Flags & SemanticOutlineNodeFlags.PassThroughForPersistentIDs) != 0 ? Parent.ParentIDPrefix : Parent.PersistentID;

	public bool IsDefaultExpanded => InnerNode != null && (InnerNode.Flags & SemanticOutlineNodeFlags.DefaultExpanded) != 0;

	public ExpandableNode ParentExpandableNode => Parent;

	public override void SetIsExpandedFromGUIThread(bool value, ItemState modificationType)
	{
		bool changed = value != IsExpanded;
		base.SetIsExpandedFromGUIThread(value, modificationType);
		if (changed && modificationType == ItemState.UserAction)
			NodeExpandedChangedByUser?.Invoke(this, EventArgs.Empty);
	}

	/// <summary>
	/// The nodes shown under this one, made on first use (flattened as the top level is).
	/// </summary>
	public IReadOnlyList<PresentableSemanticOutlineNode> ChildNodes
	{
		get
		{
			if (_Children == null)
			{
				var children = OutlinePresenter.FlattenNodes(InnerNode?.ChildNodes.AllNodes);
				_Children = _Pass != null ? _Pass.Apply(children, this) : children.Select(n => new PresentableSemanticOutlineNode(this, _Owner, n, null)).ToArray();
			}
			return _Children;
		}
	}

	/// <summary>
	/// Null for a node flagged DoNotRecurse.
	/// </summary>
	public IReadOnlyList<PresentableSemanticOutlineNode> ChildrenIfCanRecurse => (InnerNode.Flags & SemanticOutlineNodeFlags.DoNotRecurse) != 0 ? null : ChildNodes;

	public override bool HasChildren => ChildrenIfCanRecurse?.Count > 0;

	protected override void LoadInitialChildren(IObservableList<PresentableSemanticOutlineNode> target)
	{
		foreach (var child in ChildrenIfCanRecurse.EnsureNotNull())
			target.Add(child);
	}

	public IEnumerable<PresentableSemanticOutlineNode> WalkParentChain(bool includeSelf)
	{
		for (var n = includeSelf ? this : Parent; n != null; n = n.Parent)
			yield return n;
	}

	/// <summary>
	/// True while changes of the compared version are placed on this node.
	/// </summary>
	public bool HasChanges => _NewPatches?.Count > 0 || _RemovedPatches?.Count > 0;

	public void AttachPatch(NodePatch patch, bool removed)
	{
		if (removed)
			(_RemovedPatches ??= new List<NodePatch>()).Add(patch);
		else
			(_NewPatches ??= new List<NodePatch>()).Add(patch);
	}

	public void ResetAttachedPatchesRecursively()
	{
		_NewPatches = _RemovedPatches = null;
		foreach (var child in _Children.EnsureNotNull())
			child.ResetAttachedPatchesRecursively();
	}

	/// <summary>
	/// Drops the comparison: the node shows as unchanged, with no previous version and no changes.
	/// </summary>
	public void StripComparisonHighlightsRecursively()
	{
		DiffState = DiffTextKind.Normal;
		PreviousVersionNode = null;
		_NewPatches = _RemovedPatches = null;
		foreach (var child in _Children.EnsureNotNull())
			child.StripComparisonHighlightsRecursively();
	}

	/// <summary>
	/// Moves the editor's caret to the node; a node that stands for no text (the changes outside
	/// any node) has no place to go to.
	/// </summary>
	public void GoToLocation()
	{
		var location = _Owner?.MapCoordinates(InnerNode.PrimaryLocation, SnapSupport.MappingMode.TranslateOldCoordinates) ?? SourceCoordinates.Invalid;
		if (location.IsValid)
			_Owner.SetCaret(location);
	}

	/// <summary>
	/// Approves (revert false) or reverts every change placed on this node and its children; the
	/// changes are handed to their change set and no longer shown on the nodes.
	/// </summary>
	public void CompleteChanges(bool revert)
	{
		var patches = new List<NodePatch>();
		CollectPatches(patches);
		foreach (var group in patches.Where(p => p.Change != null).GroupBy(p => p.Change.Owner))
			group.Key.Complete(group.Select(p => p.Change).Distinct().ToArray(), revert);

		ResetAttachedPatchesRecursively();
		_Owner?.NodesListener?.OnNodesChanged();
	}

	void CollectPatches(List<NodePatch> patches)
	{
		patches.AddRange(_NewPatches.EnsureNotNull());
		patches.AddRange(_RemovedPatches.EnsureNotNull());
		foreach (var child in _Children.EnsureNotNull())
			child.CollectPatches(patches);
	}

	public override string ToString() => InnerNode?.ToString();
}
