namespace ZalmeZa.Debugging.FallbackDocuments
{
	/// <summary>
	/// The document shown when the program stops in code with no source (a library, startup code).
	/// Its buttons (caller frame, continue, stop, call stack, disassembly, session log) go to the
	/// debugger that opened it.
	/// </summary>
	public class MissingSourceModel : ICommandHost
	{
		private readonly ICommandHost _Debugger;

		public MissingSourceModel(ICommandHost debugger)
		{
			_Debugger = debugger;
		}

		bool ICommandHost.RunCommandIfSupported(DebugCommand command) => _Debugger?.RunCommandIfSupported(command) ?? false;

		bool ICommandHost.RunGuiCommandIfSupported(DebuggerGuiCommand command) => _Debugger?.RunGuiCommandIfSupported(command) ?? false;
	}
}
