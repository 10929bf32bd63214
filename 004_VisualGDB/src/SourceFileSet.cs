using ZalmeZa.Documents;

/// <summary>
/// The source files of a project, each with the flag that says whether it takes part in code
/// sense; the code-sense engine reads it from any thread.
/// </summary>
public interface SourceFileSet
{
	int Count { get; }

	SourceFileEntry[] EnumerateAllSourceFilesFromAnyThread();

	bool ContainsFile(DocumentPath path, out bool isValid);

	void AddFile(DocumentPath path, bool isValid);

	/// <summary>
	/// False when the file was not in the set.
	/// </summary>
	bool RemoveFile(DocumentPath path);
}
