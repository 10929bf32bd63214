using System.Collections.Generic;
using System.Linq;
using ZalmeZa.Parsing.SemanticOutline;
using ZalmeZa.Tools;

/// <summary>
/// Builds the outline view's nodes while a new outline is compared with an older one: each new
/// node is matched by name with a node of the older outline at the same place (it shows as Normal,
/// with that node as its previous version); a new node without a match shows as New. Lines of
/// older nodes that are gone are placed on the enclosing node, or outside any node.
/// </summary>
public class FilterPass
{
	readonly OutlinePresenter _Owner;
	readonly ChangeSet _Changes;
	readonly RootedSemanticOutlineNode[] _PreviousNodes;

	public FilterPass(OutlinePresenter owner, ChangeSet changes, RootedSemanticOutlineNode[] previousNodes)
	{
		_Owner = owner;
		_Changes = changes;
		_PreviousNodes = previousNodes;
	}

	/// <summary>
	/// The nodes shown under parent (at the top level for a null parent) for the given new nodes.
	/// </summary>
	public PresentableSemanticOutlineNode[] Apply(IEnumerable<RootedSemanticOutlineNode> nodes, PresentableSemanticOutlineNode parent)
	{
		var previous = OutlinePresenter.FlattenNodes(parent == null ? _PreviousNodes : parent.PreviousVersionNode?.ChildNodes.AllNodes).ToList();
		var result = new List<PresentableSemanticOutlineNode>();
		foreach (var node in nodes)
		{
			int match = previous.FindIndex(p => p.Name.Equals(node.Name));
			RootedSemanticOutlineNode previousNode = null;
			if (match >= 0)
			{
				previousNode = previous[match];
				previous.RemoveAt(match);
			}
			result.Add(new PresentableSemanticOutlineNode(parent, _Owner, node, this) { PreviousVersionNode = previousNode, DiffState = previousNode != null ? DiffTextKind.Normal : DiffTextKind.New });
		}
		return result.ToArray();
	}
}
