using ZalmeZa.Documents;

/// <summary>
/// The document that an editor shows.
/// </summary>
public interface DocumentContext
{
	DocumentPath Path { get; }
}
