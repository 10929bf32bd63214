/// <summary>
/// A search of the project's symbol database (ProjectCodeSense.SearchSymbols).
/// </summary>
public static class SymbolSearch
{
	/// <summary>
	/// One part of a search: either the symbols of one source (Target, with the kinds of cursors in
	/// Options) or, for a relation search, the named relations to follow. One search takes parts of
	/// one sort only.
	/// </summary>
	public class Query
	{
		public CppSession.SourceDescriptor Target;
		public CursorCategory Options;
		public CppSession.SearchRequest[] Relations;

		public bool IsRelationSearch => Relations != null;
	}
}
