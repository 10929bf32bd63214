using ZalmeZa.Documents;
using ZalmeZa.Parsing.SemanticOutline;

/// <summary>
/// A part of a file picked in an outline (dragged, or chosen for editing): one node of the
/// file's current outline, or the whole file when Node is null.
/// </summary>
public class OutlineScope
{
	public readonly DocumentPath Path;
	public readonly RootedSemanticOutlineNode Node;

	public OutlineScope(DocumentPath path, RootedSemanticOutlineNode node)
	{
		Path = path;
		Node = node;
	}

	/// <summary>
	/// The same scope by reference, so that it outlives this outline.
	/// </summary>
	public PersistentScope ToPersistentScope(ReferencedNodeQuotingMode mode, int addedAtStep)
	{
		return new PersistentScope(Path, addedAtStep, Node?.ToLookup() ?? default(VisitableNodeReference), mode);
	}

	public override string ToString()
	{
		return Node?.ToString() ?? Path.ToString();
	}
}
