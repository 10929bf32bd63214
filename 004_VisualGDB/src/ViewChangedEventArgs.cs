using System;

/// <summary>
/// Raised by an editor view when what it shows changed.
/// </summary>
public class ViewChangedEventArgs : EventArgs
{
	public readonly fn5 Kind;

	public ViewChangedEventArgs(fn5 kind)
	{
		Kind = kind;
	}
}
