using System;

/// <summary>
/// The bars that the package attaches above the IDE's document windows
/// (DebugIntegration.DocumentBar): each provider gets one bar per open document.
/// </summary>
public interface DocumentBarSource
{
	event EventHandler ActiveDocumentChanged;

	bool IsSourceBarEnabled { get; set; }

	/// <summary>
	/// The full path of the document in front; null when none is.
	/// </summary>
	string CurrentFilePath { get; }

	/// <summary>
	/// Shows the provider's bar on every document window until the result is disposed.
	/// </summary>
	IDisposable AttachDocument(IResultResolver provider);
}
