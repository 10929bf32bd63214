using Dravidor.GUI.WPF.SmartTextEditors;

/// <summary>
/// An expression box's request for completions, handed to each debug session that completes
/// expressions. A session that moves the caret (e.g. to replace a word) sets UpdatedCaretOffset.
/// </summary>
public class ExpressionCompletionSessionRequest
{
	public readonly ICompletionProviderContext Context;
	public readonly string Text;
	public readonly int CursorPosition;
	/// <summary>
	/// Zero for an explicit request.
	/// </summary>
	public readonly char TypedChar;
	/// <summary>
	/// The expression is evaluated live (while the program runs) rather than at a stop.
	/// </summary>
	public readonly bool UseLiveMode;
	public int UpdatedCaretOffset = -1;

	public ExpressionCompletionSessionRequest(ICompletionProviderContext context, string text, int cursorPosition, char typedChar, bool useLiveMode)
	{
		Context = context;
		Text = text;
		CursorPosition = cursorPosition;
		TypedChar = typedChar;
		UseLiveMode = useLiveMode;
	}
}
