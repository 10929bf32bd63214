using ZalmeZa.Documents;

/// <summary>
/// A source document open in the IDE's editor, as the code sense sees it: the path it is open
/// under.
/// </summary>
public interface IDocumentHandle2
{
	DocumentPath Path { get; }
}
