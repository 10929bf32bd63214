/// <summary>
/// A notice that a session sends to its MessageReceived subscribers when a parse starts (with its
/// text) and when the session ends (Severity.Critical).
/// </summary>
public class DiagnosticMessage
{
	public readonly Severity Severity;
	public readonly string Text;

	/// <summary>
	/// The offline parser a parse of a single source was started for, or null.
	/// </summary>
	public IOfflineParser b;

	public DiagnosticMessage(Severity severity, string text)
	{
		Severity = severity;
		Text = text;
	}

	public override string ToString()
	{
		return Severity + ": " + Text;
	}
}
