using System;

/// <summary>
/// The named pipes between the command-line program and the IDE that builds inline for it.
/// </summary>
internal static partial class InlineBuildPipes
{
	/// <summary>
	/// The IDE's pipe could not be reached (no IDE with that process ID, or one without an inline
	/// builder); the caller builds the project itself instead.
	/// </summary>
	public class PipeConnectionException : Exception
	{
		public PipeConnectionException(string pipeName, Exception inner)
			: base("Cannot connect to " + pipeName, inner)
		{
		}
	}
}
