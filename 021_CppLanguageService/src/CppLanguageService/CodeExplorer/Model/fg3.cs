using CppProjectEngine.CodeExplorer;

/// <summary>
/// The global symbol list's semantic search results as the globals view reads them (scrambled name
/// kept as the view names it).
/// </summary>
public class fg3
{
	/// <summary>
	/// One entry related to a search match: f is the symbol's qualified name, r its kind (a TokenKind
	/// value stored as a byte).
	/// </summary>
	public class a
	{
		public string f;
		public byte r;
		/// <summary>
		/// The relation through which the entry relates to the match, and its kind.
		/// </summary>
		public CppLanguageService.CodeExplorer.ProjectItem Relation;
		public CodeExplorerRelationType RelationType;

		/// <summary>
		/// The relation through which the entry relates to the match (the globals view groups by it).
		/// </summary>
		public CppLanguageService.CodeExplorer.ProjectItem c() => Relation;

		/// <summary>
		/// The kind of the entry's relation (None when it has none).
		/// </summary>
		public CodeExplorerRelationType n() => RelationType;

		/// <summary>
		/// The entry's symbol kind.
		/// </summary>
		public TokenKind i() => (TokenKind)r;

		/// <summary>
		/// The entry's fully qualified name.
		/// </summary>
		public string s() => f;

		/// <summary>
		/// A query for the entry's symbol by its name (id uint.MaxValue: look it up by name).
		/// </summary>
		public SymbolReference2 j(uint id) => new SymbolReference2(id, default(ReferenceKinds), f);
	}
}
