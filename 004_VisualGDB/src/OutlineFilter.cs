using System.Collections.Generic;
using MeldeTia.Tools;
using ZalmeZa.Editor.Coordinates;
using ZalmeZa.Tools;

/// <summary>
/// What the editor collapses while an outline is compared with an older version and unchanged items
/// are collapsed: the ranges of the nodes that neither changed nor hold a change.
/// </summary>
public class OutlineFilter
{
	public readonly PresentableSemanticOutlineNode[] Nodes;
	public readonly ChangeSet Changes;
	public readonly int Generation;
	readonly VersionMapping _Mapping;

	public OutlineFilter(PresentableSemanticOutlineNode[] nodes, ChangeSet changes, VersionMapping mapping, int generation)
	{
		Nodes = nodes;
		Changes = changes;
		_Mapping = mapping;
		Generation = generation;
	}

	/// <summary>
	/// The ranges of the outermost unchanged nodes, in the editor's coordinates.
	/// </summary>
	public List<SourceRange> GetCollapsedRanges()
	{
		var ranges = new List<SourceRange>();
		Collect(Nodes, ranges);
		return ranges;
	}

	/// <summary>
	/// True when the node and everything under it are unchanged.
	/// </summary>
	bool Collect(IEnumerable<PresentableSemanticOutlineNode> nodes, List<SourceRange> ranges)
	{
		bool allUnchanged = true;
		var unchanged = new List<PresentableSemanticOutlineNode>();
		foreach (var node in nodes.EnsureNotNull())
		{
			var childRanges = new List<SourceRange>();
			bool childrenUnchanged = Collect(node.ChildrenIfCanRecurse, childRanges);
			if (node.DiffState == DiffTextKind.Normal && !node.HasChanges && childrenUnchanged)
				unchanged.Add(node);
			else
			{
				allUnchanged = false;
				ranges.AddRange(childRanges);
			}
		}

		if (!allUnchanged)
			foreach (var node in unchanged)
			{
				var range = _Mapping == null ? node.InnerNode.EntireRange : _Mapping.ConvertRangeOrInvalid(node.InnerNode.EntireRange, true, SnapSupport.MappingMode.TranslateOldCoordinates);
				if (range.IsValid)
					ranges.Add(range);
			}
		return allUnchanged;
	}
}
