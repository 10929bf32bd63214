using System;

public class LinkChangeArgs : EventArgs
{
	public readonly ScalarSample Value;

	public LinkChangeArgs(ScalarSample value)
	{
		Value = value;
	}
}
