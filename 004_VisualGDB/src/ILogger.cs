using System;

/// <summary>
/// A log that a component writes to: messages with their Constants flags, exceptions, and timed
/// operations that end when the returned scope is disposed.
/// </summary>
public interface ILogger
{
	/// <summary>
	/// False when nothing written here is kept, so callers can skip building detailed messages.
	/// </summary>
	bool IsActive { get; }

	void Log(string text, Constants flags = Constants.Default);

	void LogException(Exception exception, string text = null, ProbeOptions options = ProbeOptions.None);

	IOperationScope BeginOperation(string name, int id = -1, ScopeOptions options = ScopeOptions.None);
}
