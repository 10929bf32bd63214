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

	/// <summary>
	/// The last range that the edit replaced and the text put there; null when the caller named
	/// none.
	/// </summary>
	public AppliedEdit Edit { get; }

	public EditorEventArgs()
	{
	}

	public EditorEventArgs(InsertInfo source, AppliedEdit edit)
	{
		Source = source;
		Edit = edit;
	}

	public EditorEventArgs(InsertInfo source)
	{
		Source = source;
	}
}
