/*
 * Event data holding the ThreadInfoChangeFlags that a thread event reports.
 */
using System;

public class ThreadInfoEventArgs : EventArgs
{
	public readonly ThreadInfoChangeFlags Fields;

	public ThreadInfoEventArgs(ThreadInfoChangeFlags fields)
	{
		Fields = fields;
	}
}
