namespace CppLanguageService.CodeExplorer
{
	/// <summary>
	/// Which range of an outline entity is asked for (CodeExplorerOutlineView): the entity itself,
	/// whose start is where a jump to its definition is looked up, or its whole block or
	/// declaration, which tells the node that holds the caret.
	/// </summary>
	public enum SourcePositionKind
	{
		Entity,
		BlockOrDeclaration,
	}
}
