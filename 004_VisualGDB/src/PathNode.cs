using System.Collections.Generic;
using System.Linq;

/// <summary>
/// A named node of a path tree (the quick-edit template catalog's groups): its branches are kept
/// in the order they were added, each named by the name it was added under. Two branches may
/// share a name (groups of the same name from two sheets), so a branch is removed by its name and
/// the branch itself.
/// </summary>
public class PathNode : PathSegment
{
	readonly List<KeyValuePair<string, PathSegment>> _Branches = new List<KeyValuePair<string, PathSegment>>();

	public PathNode(string name)
	{
		this.name = name;
	}

	public string Name => name;

	public override string Text => name ?? "";

	public IEnumerable<PathSegment> Branches => _Branches.Select(b => b.Value);

	protected void AddBranch(string name, PathSegment node)
	{
		_Branches.Add(new KeyValuePair<string, PathSegment>(name, node));
		node.SetParent(this, name);
	}

	protected void RemoveBranch(string name, PathSegment node)
	{
		int index = _Branches.FindIndex(b => b.Key == name && b.Value == node);
		if (index < 0)
			return;
		_Branches.RemoveAt(index);
		node.SetParent(null, name);
	}
}
