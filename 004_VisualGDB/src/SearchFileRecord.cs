using ZalmeZa.Documents;

/// <summary>
/// One file in which a multi-file search found its text, with the lines that hold it.
/// </summary>
public class SearchFileRecord
{
	public readonly DocumentPath Path;
	public readonly SourceLine2[] Quotes;

	public SearchFileRecord(DocumentPath path, SourceLine2[] quotes)
	{
		Path = path;
		Quotes = quotes;
	}
}
