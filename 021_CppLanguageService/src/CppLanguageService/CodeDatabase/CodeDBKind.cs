namespace CppLanguageService
{
	/// <summary>
	/// The databases of the code-database engine that a language service client opens.
	/// </summary>
	public enum CodeDBKind
	{
		GlobalSymbols,
	}
}
