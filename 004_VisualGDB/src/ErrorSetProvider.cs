using ZalmeZa.Documents;

/// <summary>
/// Where the AI prompt gets the error sets that it offers to fix (the IDE's AI host; part 016's
/// CppBuildErrorTracker implements it): each set is an outline node with the
/// errors as its actionable references (the last build's errors, the background scan of the
/// file's project).
/// </summary>
public interface ErrorSetProvider
{
	/// <summary>
	/// The error sets that concern the file; empty when there are none.
	/// </summary>
	IOutlineNode[] GetErrorSets(ErrorSetQuery query, DocumentPath path);

	/// <summary>
	/// Starts a search for the solution's files and the file's symbols by name (the prompt's
	/// @-completion; part 016's SymbolSearchSession).
	/// </summary>
	ZalmeZa.Editor.Interfaces.SymbolSearchBase CreateSession(ZalmeZa.Editor.Interfaces.DocumentOpenRequest request);

	/// <summary>
	/// Finds the symbols in the code model on the job's thread, adding the places found to each
	/// symbol's Results (the prompt's @-symbols that have no file yet).
	/// </summary>
	void ResolveSymbols(ParseJobInterface job, ResolvedSymbols symbols);
}
