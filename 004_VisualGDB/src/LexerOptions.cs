/// <summary>
/// How a Lexer is set up. Presets holds the preprocessor presets ("+NAME" defines NAME as 1, "-NAME" as
/// 0); the default has none.
/// </summary>
public class LexerOptions
{
	public string[] Presets;
}
