namespace CppProjectEngine.CodeExplorer
{
	/// <summary>
	/// Which occurrence of a symbol a semantic search starts from. The zero value (default) names
	/// none: the global symbol view's graph queries, made from a name alone, pass it.
	/// </summary>
	public enum ReferenceKinds
	{
		Definition = 1,
	}
}
