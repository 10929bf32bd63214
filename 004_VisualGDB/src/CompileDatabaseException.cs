/*
 * Defines an exception type that carries only a message.
 */
using System;

public class CompileDatabaseException : Exception
{
	public CompileDatabaseException(string message)
		: base(message)
	{
	}
}
