using System;

/// <summary>
/// A message that the C/C++ engine queues for the language service's log (CppEngineProxy.ReadMessages).
/// </summary>
[Serializable]
public class EngineMessage
{
	public DateTime Timestamp;
	public string Text;

	public override string ToString() => Text;

	/// <summary>
	/// A diagnostic of the engine: Severity 0 is an error, 1 a warning, anything else information.
	/// </summary>
	[Serializable]
	public class Diagnostic : EngineMessage
	{
		public int Severity;
	}

	/// <summary>
	/// The state of a project's code database. Two summaries with the same counts are equal.
	/// </summary>
	[Serializable]
	public class StatusSummary : EngineMessage
	{
		public int IndexedFiles;
		public int PendingFiles;

		public override bool Equals(object obj) => obj is StatusSummary other && other.IndexedFiles == IndexedFiles && other.PendingFiles == PendingFiles;

		public override int GetHashCode() => IndexedFiles * 397 ^ PendingFiles;

		public override string ToString() => $"{IndexedFiles} files indexed, {PendingFiles} pending";
	}
}
