namespace CppLanguageService
{
	/// <summary>
	/// Names of symbol kinds as the Code Explorer shows them before a symbol ("Variable ").
	/// </summary>
	public static class TokenClassifier
	{
		/// <summary>
		/// The kind's name followed by a space, to prefix the symbol's own name.
		/// </summary>
		public static string GetTypeName(TokenKind kind) => kind.ToString() + " ";

		public static bool IsFunction(TokenKind kind) => kind == TokenKind.Function;

		public static bool IsVariable(TokenKind kind) => kind == TokenKind.Variable;
	}
}
