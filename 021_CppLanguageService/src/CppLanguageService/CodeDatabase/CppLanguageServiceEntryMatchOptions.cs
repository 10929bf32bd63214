using System;

namespace CppLanguageService
{
	/// <summary>
	/// How the global symbol list matches its entries against the filter (GlobalSymbolHandler.MatchEntries).
	/// </summary>
	[Flags]
	public enum CppLanguageServiceEntryMatchOptions
	{
		None = 0,
		FlattenHierarchy = 1,
		ExpandHierarchyOfMatchedItems = 2,
		ExpandMatchedItems = 4,
		SkipHighlighting = 8,
		SearchWithoutHierarchy = 16,
	}
}
