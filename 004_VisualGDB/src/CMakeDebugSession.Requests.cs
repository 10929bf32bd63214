internal partial class CMakeDebugSession
{
	/// <summary>
	/// What a CMake-specific breakpoint (CommandRequest, sent as the protocol's
	/// csCreateDomainSpecificBreakpoint) stops at.
	/// </summary>
	public enum CommandKind
	{
		/// <summary>
		/// Where CMake evaluates the definition of the target named by the argument (the CMake
		/// project's "Step Into Target Definition", the session's initial command).
		/// </summary>
		Evaluate,
	}

	/// <summary>
	/// The payload of a CMake-specific breakpoint request (SendCommand).
	/// </summary>
	public class CommandRequest
	{
		public CommandKind Kind;
		public string Argument;
	}
}
