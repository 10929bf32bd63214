/// <summary>
/// A named leaf of a path tree (a template of the quick-edit template catalog).
/// </summary>
public class SemanticTreeLeafNode : PathSegment
{
	public SemanticTreeLeafNode(string name)
	{
		this.name = name;
	}

	public string Name => name;

	public override string Text => name ?? "";
}
