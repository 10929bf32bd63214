using System;

/// <summary>
/// A search whose results the symbol results window presents (ICppProjectServiceHost.DisplayReferenceSearchOperation).
/// </summary>
public interface ISearchProvider
{
	string Name { get; }

	/// <summary>
	/// What the search produces and how its results are presented.
	/// </summary>
	ResultCategory SortFlags { get; }

	bool IsInProgress { get; }

	/// <summary>
	/// Raised once when the search ends.
	/// </summary>
	event EventHandler Finished;

	/// <summary>
	/// Null when the search is not running.
	/// </summary>
	StatusReport Status { get; }

	/// <summary>
	/// The results found since fetchedCount, which moves past them; null when there are none.
	/// </summary>
	ISearchResult[] GetAccumulatedReferences(ref int fetchedCount);
}
