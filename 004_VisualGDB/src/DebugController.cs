using System;

/// <summary>
/// A debugging AI session's hold on the IDE's debugger (the IDE control's StartControlling): it
/// gives the state of the debugged program for the step's prompt and is stopped when the step's
/// progress is cleared; disposing it ends the control.
/// </summary>
internal interface DebugController : IDisposable
{
	/// <summary>
	/// Stops what the controller runs for the current step (breakpoint recording, a pending
	/// continue).
	/// </summary>
	void Stop();

	/// <summary>
	/// The stops recorded since the given generation and the program's current state, their
	/// source files named through the resolver.
	/// </summary>
	GDBExecutionState LoadCurrentState(DocumentResolver resolver, int knownGeneration);

	/// <summary>
	/// Begins the session in which the AI runs the debugger through the IDE, naming the source
	/// files of its stops through the resolver.
	/// </summary>
	/// <summary>
	/// Reads the model's reply of a debugging step (its debugger requests and report); null when
	/// the reply is left to the session's own post-processing.
	/// </summary>
	ObroVex.Session.SavedAISession.PostprocessingResults ProcessReply(ProjectSnapshot2 snapshot);

	DebugSessionHandle BeginIDEControlSession(DocumentResolver resolver, DebugSessionOptions options);
}
