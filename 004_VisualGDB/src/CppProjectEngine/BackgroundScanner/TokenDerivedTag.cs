/*
 * Value type that tags a zero-based line number with summary, state and name strings.
 */
namespace CppProjectEngine.BackgroundScanner
{
	public struct TokenDerivedTag
	{
		public int ZeroBasedLineNumber;
		public string Summary;
		public string PrimaryState;
		public string ExplicitName;
	}
}
