using System;

/// <summary>
/// An edit of an editor document.
/// </summary>
public class EditorEventArgs : EventArgs
{
	/// <summary>
	/// Where the edit came from; null when the caller named no source.
	/// </summary>
	public InsertInfo Source { get; }

	public EditorEventArgs()
	{
	}

	public EditorEventArgs(InsertInfo source)
	{
		Source = source;
	}
}
