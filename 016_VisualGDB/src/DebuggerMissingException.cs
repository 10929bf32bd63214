/*
 * Exception for absent IDE debugger support, with a default message when none is given.
 */
using System;

public class DebuggerMissingException : Exception
{
	public DebuggerMissingException(string message = null)
		: base(message ?? "Visual Studio is missing the debugger support. Please install the C++ workload via Visual Studio installer.")
	{
	}
}
