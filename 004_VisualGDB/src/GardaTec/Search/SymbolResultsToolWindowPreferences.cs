namespace GardaTec.Search
{
	/// <summary>
	/// How the symbol results window shows and orders its results.
	/// </summary>
	[ClassLabel("Search/Symbol Results")]
	public class SymbolResultsToolWindowPreferences
	{
		public ResultSortMode SortMode = ResultSortMode.Location;
		/// <summary>
		/// Each result shows the quote of its line instead of the name of its symbol.
		/// </summary>
		public bool ShowQuotesInsteadOfSymbolNames;
		/// <summary>
		/// With several results, the first one is opened when a search that asks for it ends.
		/// </summary>
		public bool GoToBestResult;
	}
}
