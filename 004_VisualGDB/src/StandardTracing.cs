/*
 * Supplies a LogText extension that logs at Constants.Info, and a TraceSource whose members all
 * discard their input. Its BeginOperation returns null.
 */
using System;

public static class StandardTracingExtensions {
	public static void LogText (this ILogger Source, string Message) {
		Source.Log (Message, Constants.Info);
	}
}

public class TraceSource : ILogger {
	public bool IsActive => false;

	public void LogException (Exception Error, string Context, ProbeOptions Options = ProbeOptions.None) { }

	public void Log (string Message, Constants Level = Constants.Default) { }

	/// <summary>
	/// Callers receive null here, not a scope object.
	/// </summary>
	public IOperationScope BeginOperation (string Name, int Id = -1, ScopeOptions Options = ScopeOptions.None) {
		return null;
	}
}
