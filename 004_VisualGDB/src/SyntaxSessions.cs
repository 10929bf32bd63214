using ZalmeZa.Editor.Coordinates;

/// <summary>
/// Token scanning over source lines, shared by the code-sense requests (call chains, statement
/// bounds).
/// </summary>
public static partial class SyntaxSessions
{
	/// <summary>
	/// The text that scanned tokens come from.
	/// </summary>
	public interface SourceText
	{
		string GetText(ScanToken token);
	}

	/// <summary>
	/// A lexer token of one source line.
	/// </summary>
	public struct ScanToken
	{
		public int Line;
		public Lexer2.Token Token;

		public SourceCoordinates Start => new SourceCoordinates(Line, Token.Start);
		public SourceCoordinates End => new SourceCoordinates(Line, Token.End);

		public SourceRange GetRange() => new SourceRange(Start, End);
	}

	/// <summary>
	/// The conditional directives that open, continue and close a preprocessor block; None for
	/// any other directive.
	/// </summary>
	public enum DirectiveKind
	{
		None,
		If,
		Else,
		EndIf,
	}

	/// <summary>
	/// The kind of a directive token's text ("#if", "# ifdef", "#elif", "#endif", ...).
	/// </summary>
	public static DirectiveKind GetDirectiveKind(string directive)
	{
		string name = (directive ?? "").TrimStart('#', ' ', '\t').Trim();
		switch (name)
		{
			case "if":
			case "ifdef":
			case "ifndef":
				return DirectiveKind.If;
			case "else":
			case "elif":
			case "elifdef":
			case "elifndef":
				return DirectiveKind.Else;
			case "endif":
				return DirectiveKind.EndIf;
			default:
				return DirectiveKind.None;
		}
	}
}
