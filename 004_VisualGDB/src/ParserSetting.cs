using System;
using Dravidor.PropertyEngine;

/// <summary>
/// An error found while reading a rule definition (property or statement rules), with the line
/// of the definition that it was found at.
/// </summary>
public class ParserSetting : Exception
{
	public readonly TargetBacktraceEntry BackTrace;

	public ParserSetting(string message, TargetBacktraceEntry backTrace)
		: base(message)
	{
		BackTrace = backTrace;
	}

	public override string ToString()
	{
		return BackTrace + ": " + Message;
	}
}
