using System;

/// <summary>
/// What a search produces and how the symbol results window presents it.
/// </summary>
[Flags]
public enum ResultCategory
{
	None = 0,
	/// <summary>
	/// The results are symbols (not text matches).
	/// </summary>
	Symbol = 1,
	/// <summary>
	/// The results are grouped by their file, else by their symbol.
	/// </summary>
	GroupByDocument = 2,
	/// <summary>
	/// The time each file was last edited is shown.
	/// </summary>
	QueryLastEditIfNecessary = 4,
	/// <summary>
	/// Each reference's kind (read, write, call...) is shown.
	/// </summary>
	ComputeAccessKind = 8,
	/// <summary>
	/// The results can be published to the symbol tree.
	/// </summary>
	ShowInSymbolTreeView = 16,
	/// <summary>
	/// A single result is opened when the search ends.
	/// </summary>
	VisualOutputRequired = 32,
	/// <summary>
	/// The single result, or the best one where the preferences ask for it, is opened when the
	/// search ends.
	/// </summary>
	OpenSingleReferenceOnFinish = 64,
}
