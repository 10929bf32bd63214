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
	}
}
