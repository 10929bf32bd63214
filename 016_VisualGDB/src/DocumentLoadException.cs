using System;

/// <summary>
/// Thrown by a document pane whose file cannot be loaded, when the reason has already been shown
/// to the user; the pane then fails the load without reporting it again.
/// </summary>
public class DocumentLoadException : Exception
{
	public DocumentLoadException(string message)
		: base(message)
	{
	}
}
