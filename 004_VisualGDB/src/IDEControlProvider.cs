/// <summary>
/// The IDE's control of its debugger for the AI (AIEngine.IDEControl, set by the IDE): a debugging
/// AI session takes hold of the debugger through it for its steps.
/// </summary>
internal interface IDEControlProvider
{
	/// <summary>
	/// Takes hold of the IDE's debugger; null when it cannot be controlled (no debug session).
	/// </summary>
	DebugController StartControlling();
}
