using System;

/// <summary>
/// Raised by an editor view when what it shows changed.
/// </summary>
public class ViewChangedEventArgs : EventArgs
{
	public readonly ViewChangeKind Kind;

	public ViewChangedEventArgs(ViewChangeKind kind)
	{
		Kind = kind;
	}
}
