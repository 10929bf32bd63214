namespace ZalmeZa.Debugging.FallbackDocuments
{
	/// <summary>
	/// Runs the buttons of a fallback document: the debugger actions and the debugger views. Each
	/// returns false when the command does not apply (no debugger, no such action now).
	/// </summary>
	public interface ICommandHost
	{
		bool RunCommandIfSupported(DebugCommand command);
		bool RunGuiCommandIfSupported(DebuggerGuiCommand command);
	}
}
