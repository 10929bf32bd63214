using System;

/// <summary>
/// The IDE-control session that a debugging AI session runs the debugger through
/// (DebugController.BeginIDEControlSession; AIEditSession.DebugSession): it names the source files
/// of the debugger's stops through the session's resolver, and keeps the structured report that
/// the AI wrote last, for the IDE's view of the session to show.
/// </summary>
internal class DebugSessionHandle
{
	public readonly DocumentResolver Resolver;

	/// <summary>
	/// The text of the last structured report; null before the first one.
	/// </summary>
	public string StructuredReport { get; private set; }

	/// <summary>
	/// Raised when the structured report changed (not when the same text is reported again).
	/// </summary>
	public event EventHandler StructuredReportChanged;

	public DebugSessionHandle(DocumentResolver resolver)
	{
		Resolver = resolver;
	}

	public void OnStructuredReportChanged(string text)
	{
		if (text == StructuredReport)
			return;
		StructuredReport = text;
		StructuredReportChanged?.Invoke(this, EventArgs.Empty);
	}
}
