public static class DapRequestArguments
{
	/// <summary>
	/// Nullable members below mark optional protocol fields; null means the field was not supplied.
	/// Each ToString reports only one identifying field for logging.
	/// </summary>
	public struct ConfigurationArguments
	{
		public string AdapterId;
		public string ClientName;
		public string Locale;
		public string WorkingDirectory;

		public override string ToString()
		{
			return $@"AdapterID: {AdapterId}";
		}
	}

	public struct StopOnEntryOptions
	{
		public bool? StopOnExit;
		public bool? StopOnEntry;

		public override string ToString()
		{
			return $"StopOnEntry: {StopOnEntry}";
		}
	}

	public struct SetBreakpointsArguments
	{
		public SourceLocation Source;
		public SourceBreakpoint[] Breakpoints;
		public bool? DryRun;

		public override string ToString()
		{
			// A null Breakpoints array is reported as 0 breakpoints rather than throwing. The
			// other array ToString methods use the same rule.
			return $"Source: {Source.Path}, Breakpoints: {Breakpoints?.Length ?? 0}";
		}

		public struct SourceBreakpoint
		{
			public int Line;
			public int? Column;
			public string Condition;
			public string HitCondition;
			public string LogMessage;

			public override string ToString()
			{
				return $"Line: {Line}";
			}
		}

		public struct SourceLocation
		{
			public string Path;
			public string Name;

			public override string ToString()
			{
				return $"Path: {Path}";
			}
		}
	}

	public struct ThreadReference
	{
		public int ThreadId;
		/// <summary>
		/// ThreadIdOverride and ThreadIdHint are optional next to the required ThreadId. Which one
		/// wins is left to the consumer.
		/// </summary>
		public int? ThreadIdOverride;
		public int? ThreadIdHint;

		public override string ToString()
		{
			return $"ThreadId: {ThreadId}";
		}
	}

	public struct StackFrameReference
	{
		public int FrameId;

		public override string ToString()
		{
			return $"FrameId: {FrameId}";
		}
	}

	public struct EvaluateArguments
	{
		public string Expression;
		public int? FrameId;
		public string Context;

		public override string ToString()
		{
			return $"Expression: {Expression}";
		}
	}

	public struct VariablesArguments
	{
		/// <summary>
		/// In the debug adapter protocol, a VariablesReference greater than zero names a container
		/// whose children can be fetched. Zero means no children.
		/// </summary>
		public int VariablesReference;
		public string Filter;
		/// <summary>
		/// Start and Count page through indexed children. Null for both requests all of them.
		/// </summary>
		public int? Start;
		public int? Count;

		public override string ToString()
		{
			return $"VariablesReference: {VariablesReference}";
		}
	}

	public struct ThreadArguments
	{
		public int? ThreadId;

		public override string ToString()
		{
			return $"ThreadId: {ThreadId}";
		}
	}

	public struct DisconnectArguments
	{
		public bool? Restart;
		public bool? TerminateDebuggee;
		public bool? SuspendDebuggee;

		public override string ToString()
		{
			return $"TerminateDebuggee: {TerminateDebuggee}";
		}
	}

	public struct RestartArguments
	{
		public bool? Restart;

		public override string ToString()
		{
			return $"Restart: {Restart}";
		}
	}
}
