/// <summary>
/// Where an exception that ServiceHost writes to Exceptions.txt came from; its number goes into
/// the entry's header.
/// </summary>
internal enum ExceptionSource
{
	/// <summary>
	/// Unhandled in the IDE's process.
	/// </summary>
	Crash,
	/// <summary>
	/// Shown to the user by the GUI's message boxes.
	/// </summary>
	GuiReport,
}
