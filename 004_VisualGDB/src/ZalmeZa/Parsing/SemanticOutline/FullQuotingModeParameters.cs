namespace ZalmeZa.Parsing.SemanticOutline
{
	/// <summary>
	/// What a fully quoted scope takes in besides the node itself: the file's import (#include,
	/// using) statements, and its parent condensed to the siblings' declarations.
	/// </summary>
	public struct FullQuotingModeParameters
	{
		public bool IncludeImportStatements;
		public bool IncludeCondensedSiblings;
	}
}
