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
	}
}
