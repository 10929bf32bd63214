using ZalmeZa.Documents;

/// <summary>
/// The source files that the debugger names by file ID in its frames.
/// </summary>
public interface ISourceFileTable
{
	DocumentPath GetPathAt(int fileID);
}
