using ZalmeZa.Documents;

/// <summary>
/// Where the AI prompt gets the error sets that it offers to fix (the IDE's AI host; part 016's
/// CppBuildErrorTracker gives them as GetActionableErrors): each set is an outline node with the
/// errors as its actionable references (the last build's errors, the background scan of the
/// file's project).
/// </summary>
public interface ErrorSetProvider
{
	/// <summary>
	/// The error sets that concern the file; empty when there are none.
	/// </summary>
	IOutlineNode[] GetErrorSets(ErrorSetQuery query, DocumentPath path);
}
