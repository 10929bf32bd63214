using System;

/// <summary>
/// The C/C++ language service as the symbol results window sees it: the indexing or reference
/// search that runs in the background (whose progress the window shows and can cancel), and the
/// sets of symbols that it publishes to the symbol tree.
/// </summary>
public interface IIndexingHost
{
	/// <summary>
	/// Null while nothing runs.
	/// </summary>
	IConnectable ActiveIndexingOperation { get; }

	event EventHandler ActiveIndexingOperationChanged;

	void PublishNamedSymbolSet(string name, ISearchResult[] symbols);
}
