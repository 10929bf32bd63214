namespace ZalmeZa.Editor.Interfaces
{
	/// <summary>
	/// How a symbol search ended: the match that fits the name best (null: none), and whether it
	/// stopped at its limit before reporting every symbol.
	/// </summary>
	public class SymbolSearchResult
	{
		public bool ReachedLimit;
		public SymbolLocation2 BestMatch;
	}
}
