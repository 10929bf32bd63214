/// <summary>
/// Holds the bodies of Debug Adapter Protocol responses (setBreakpoints, stackTrace, scopes,
/// evaluate, variables) as plain structs whose public fields mirror the JSON members. Each response
/// body wraps an array of item structs. Scopes give VariablesReference values that feed variables
/// requests, and each variable can nest further through its own reference. ToString overrides give
/// one-line summaries, and the array bodies report a missing array as a count of 0.
/// </summary>
public static class DapResponseBodies
{
	public struct BreakpointInfo
	{
		/// <summary>
		/// Nullable because the adapter may omit an id; ToString then prints an empty Id.
		/// </summary>
		public int? Id;
		/// <summary>
		/// Verified false means the adapter accepted the breakpoint but could not bind it yet.
		/// Message may explain why.
		/// </summary>
		public bool Verified;
		public string Message;
		/// <summary>
		/// Null when the adapter reports no line for the breakpoint.
		/// </summary>
		public int? Line;

		public override string ToString()
		{
			return $"Id: {Id}, Verified: {Verified}";
		}
	}

	public struct SetBreakpointsResponseBody
	{
		public BreakpointInfo[] Breakpoints;

		public override string ToString()
		{
			return $"Breakpoints: {Breakpoints?.Length ?? 0}";
		}
	}

	public struct ThreadInfo
	{
		public int Id;
		public string Name;

		public override string ToString()
		{
			return $"Id: {Id}, Name: {Name}";
		}
	}

	public struct SourceInfo
	{
		public string Path;
		public string Name;

		public override string ToString()
		{
			return $"Path: {Path}";
		}
	}

	public struct StackFrameInfo
	{
		public int Id;
		public string Name;
		/// <summary>
		/// SourceInfo is a struct, so a frame without source has null Path and Name rather than a
		/// null Source.
		/// </summary>
		public SourceInfo Source;
		/// <summary>
		/// A plain int, so an absent line reads as 0.
		/// </summary>
		public int Line;

		public override string ToString()
		{
			return $"Id: {Id}, Name: {Name}, Line: {Line}";
		}
	}

	public struct StackTraceResponseBody
	{
		public StackFrameInfo[] StackFrames;

		public override string ToString()
		{
			return $"Frames: {StackFrames?.Length ?? 0}";
		}
	}

	public struct ScopeInfo
	{
		public string Name;
		public string PresentationHint;
		/// <summary>
		/// Scopes reuse the variables request. Passing this value as
		/// VariablesArguments.VariablesReference lists the scope's variables.
		/// </summary>
		public int VariablesReference;
		public int? NamedVariables;
		public int? IndexedVariables;
		/// <summary>
		/// Expensive scopes are ones a client may choose not to fetch automatically.
		/// </summary>
		public bool Expensive;

		public override string ToString()
		{
			return $"Name: {Name}, VariablesReference: {VariablesReference}";
		}
	}

	public struct ScopesResponseBody
	{
		public ScopeInfo[] Scopes;

		public override string ToString()
		{
			return $"Scopes: {Scopes?.Length ?? 0}";
		}
	}

	public struct EvaluateResponseBody
	{
		public string Result;
		public string Type;
		/// <summary>
		/// Non-zero when the result has children; passing it as a variables reference expands it,
		/// as with a scope.
		/// </summary>
		public int VariablesReference;
		public int? NamedVariables;
		public int? IndexedVariables;
		public string PresentationHint;

		public override string ToString()
		{
			return $"Result: {Result}";
		}
	}

	public struct VariableInfo
	{
		public string Name;
		public string Value;
		public string Type;
		/// <summary>
		/// 0 means the variable has no children to list.
		/// </summary>
		public int VariablesReference;
		public int? NamedVariables;
		public int? IndexedVariables;

		public override string ToString()
		{
			return $"{Name} = {Value}";
		}
	}

	public struct VariablesResponseBody
	{
		public VariableInfo[] Variables;

		public override string ToString()
		{
			return $"Variables: {Variables?.Length ?? 0}";
		}
	}
}
