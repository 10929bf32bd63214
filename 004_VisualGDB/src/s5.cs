using System;

/// <summary>
/// Raised by an editor view when what it shows changed.
/// </summary>
public class s5 : EventArgs
{
	public readonly fn5 Kind;

	public s5(fn5 kind)
	{
		Kind = kind;
	}
}
