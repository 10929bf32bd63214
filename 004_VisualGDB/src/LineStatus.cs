/// <summary>
/// A token that the code-sense engine parsed, by the byte offset where it starts in the file,
/// with the kind of the entity that it names (016 CppEditorAdapter enables the code map and live
/// watch commands by it).
/// </summary>
public struct LineStatus
{
	public int Offset;

	public SymbolKind Kind;

	public override string ToString()
	{
		return Offset.ToString();
	}
}
