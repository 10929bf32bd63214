// Stand-in (named in the README): the parser that /decover runs. No part says what it parses or
// what its result holds, so a run refuses with a message saying so.
using System;

/// <summary>
/// The parser that /decover runs on the files named on the command line.
/// </summary>
internal class DecoverParser
{
	[Flags]
	public enum Options
	{
		a = 1,
		b = 2,
	}

	/// <summary>
	/// The parser's log lines (printed with /v).
	/// </summary>
	public event Action<string> d;

	/// <summary>
	/// Parses the input file with the other arguments; the result prints as the outcome.
	/// </summary>
	public object k(string input, string[] extraArguments, Options options)
	{
		d?.Invoke("Parsing " + input + "...");
		// No file of the program says what /decover parses or what its result holds.
		throw new NotSupportedException("Cannot run /decover on " + input + ": this build has no parser for it");
	}
}
