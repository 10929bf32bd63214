using MeldeTia.Tools;
using System.Linq;

/// <summary>
/// Completes the word under the caret of an expression through GDB: GDB completes "print
/// expression", so it suggests the variables and functions (or, after "." and "->", the members)
/// that the program's symbols hold.
/// </summary>
class GdbExpressionCompletionSession : CommandCompletionProvider.CompletionSessionBase
{
	const string CompletedCommand = "print ";
	readonly GdbSession2 _Session;
	readonly string _Prefix;

	GdbExpressionCompletionSession(GdbSession2 session, string prefix, string[] suggestions)
		: base(AppHost.ActionRunner.UiDispatcher, suggestions, prefix.Length)
	{
		_Session = session;
		_Prefix = prefix;
	}

	/// <summary>
	/// Null when GDB suggests nothing for the word before the cursor.
	/// </summary>
	public static GdbExpressionCompletionSession TryStart(GdbSession2 session, string text, int cursorPosition)
	{
		int start = cursorPosition;
		while (start > 0 && (char.IsLetterOrDigit(text[start - 1]) || text[start - 1] == '_'))
			start--;
		string prefix = text.Substring(0, start);
		string[] suggestions = Complete(session, prefix, text.Substring(start, cursorPosition - start));
		if (suggestions.IsNullOrEmpty())
			return null;
		return new GdbExpressionCompletionSession(session, prefix, suggestions);
	}

	/// <summary>
	/// GDB's matches repeat the whole command; only the completed word is suggested.
	/// </summary>
	static string[] Complete(GdbSession2 session, string prefix, string word)
	{
		return session.CompleteExpression(CompletedCommand + prefix + word)?
			.Where(m => m.StartsWith(CompletedCommand + prefix))
			.Select(m => m.Substring(CompletedCommand.Length + prefix.Length))
			.Distinct()
			.ToArray();
	}

	protected override string[] FetchCandidates(string startingFrom)
	{
		return Complete(_Session, _Prefix, startingFrom);
	}

	/// <summary>
	/// The session only sees the word being typed (anything else ends it), and GDB completes any
	/// word.
	/// </summary>
	protected override bool TryValidateInput(string text, out string reason)
	{
		reason = null;
		return true;
	}
}
