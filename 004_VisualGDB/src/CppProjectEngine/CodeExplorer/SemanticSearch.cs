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

			public SemanticSearchMatch()
			{
			}

			public SemanticSearchMatch(string name, SymbolReference2[] related)
			{
				Name = name;
				Related = related;
			}

			/// <summary>
			/// The entries related to the match as the global symbol list reports them (the Code
			/// Explorer's globals view groups them by relation).
			/// </summary>
			public fg3.a[] e;

			/// <summary>
			/// The name the match was found under when it differs from Name (empty when it does not).
			/// </summary>
			public string i;

			public string FullName;
			public TokenKind Kind;

			/// <summary>
			/// The match's fully qualified name.
			/// </summary>
			public string h() => FullName ?? Name;

			/// <summary>
			/// The match's symbol kind.
			/// </summary>
			public TokenKind c() => Kind;
		}
	}
}
