/*
 * A bare exception subtype whose only constructor takes no message or inner exception.
 */
using System;

public class ProfilerException : Exception
{
	public ProfilerException()
	{
	}
}
