/*
 * Plain event args for a request; it carries no data.
 */
using System;

public class RequestEventArgs : EventArgs
{
	public RequestEventArgs()
	{
	}
}
