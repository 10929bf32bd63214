/// <summary>
/// The commands that scripts and plug-ins send to the IDE (DebugIntegration.AddBreakpoint), and
/// the host's name, which the add-in sets when it starts.
/// </summary>
public static class CommandContext
{
	public static string HostName;

	public static class BreakpointCommands
	{
		public enum BreakpointKind
		{
			LineOfCode,
			Function,
		}

		/// <summary>
		/// A breakpoint to set: at a line of a file (LineNumber is 0-based) or on a function.
		/// </summary>
		public class BreakpointRequest
		{
			public BreakpointKind Kind;
			public string FilePath;
			public uint LineNumber;
			public string FunctionName;
		}
	}
}
