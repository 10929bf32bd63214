namespace CppProjectEngine.CodeExplorer
{
	/// <summary>
	/// The results of a semantic search of the global symbol database.
	/// </summary>
	public static class SemanticSearch
	{
		/// <summary>
		/// One symbol found by a semantic search: its name and the symbols found related to it.
		/// </summary>
		public class SemanticSearchMatch
		{
			public readonly string Name;
			public readonly SymbolReference2[] Related;

			public SemanticSearchMatch(string name, SymbolReference2[] related)
			{
				Name = name;
				Related = related;
			}
		}
	}
}
