namespace CppProjectEngine.CodeExplorer
{
	/// <summary>
	/// What a semantic search of the global symbol database looks for: the name pattern, the
	/// largest number of matches to give back and the search option bits that the database reads.
	/// </summary>
	public struct SemanticSearchParameters
	{
		public string Pattern;
		public int MaxResults;
		public uint Options;

		/// <summary>
		/// The relation words of a details search, as the Code Explorer's globals view sets them:
		/// IncludedRelations the relation bits (CodeExplorerRelationType) the search follows,
		/// ExcludedRelations those it must not follow, RelationOptions the search option bits the
		/// chosen relations add (ProjectItem.GetSearchOptions()).
		/// </summary>
		public uint RelationOptions;
		public uint ExcludedRelations;
		public uint IncludedRelations;
	}
}
