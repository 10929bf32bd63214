using System;
using ManagedLibSSH2.QuickSync;

/// <summary>
/// A problem with one file or directory that did not stop the synchronization: its kind (b),
/// the path or text it concerns (e) and the exception, if one was thrown.
/// </summary>
public class SyncWarning
{
	public readonly QuickSyncWarningType b;
	public readonly string e;
	public Exception Exception;

	public SyncWarning(QuickSyncWarningType type, string text, Exception exception = null)
	{
		b = type;
		e = text;
		Exception = exception;
	}

	public override string ToString()
	{
		string text = b + ": " + e;
		if (Exception != null)
			text += " (" + Exception.Message + ")";
		return text;
	}
}
