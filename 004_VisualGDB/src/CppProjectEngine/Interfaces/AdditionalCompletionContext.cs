/*
 * Carries extra completion input: a lexer token type and the line text before the cursor.
 */
namespace CppProjectEngine.Interfaces
{
  public struct AdditionalCompletionContext
	{
		public Lexer2.TokenType TokenType;
		public string LineBeforeCursor;
	}

}
