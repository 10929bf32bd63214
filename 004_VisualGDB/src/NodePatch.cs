using ZalmeZa.Editor.Coordinates;

/// <summary>
/// A piece of one change of a ChangeSet, placed on the outline node whose range holds it: the range
/// of the piece and its text in the version the range belongs to.
/// </summary>
public class NodePatch
{
	public readonly SourceRange Range;
	public readonly ChangeSet.Change Change;
	public readonly string[] Text;

	public NodePatch(SourceRange range, ChangeSet.Change change, string[] text = null)
	{
		Range = range;
		Change = change;
		Text = text;
	}

	public NodePatch Slice(SourceRange range, string[] text) => new NodePatch(range, Change, text);

	public override string ToString() => $"{Range}: {Change?.GetType().Name}";
}
