namespace ZalmeZa.Debugging.FallbackDocuments
{
	/// <summary>
	/// The document shown when the program stops on an exception that has no source location to
	/// show. Its buttons (view the session log, stop debugging) go to the debugger that opened it.
	/// </summary>
	public class ExceptionModel : ICommandHost
	{
		private readonly ICommandHost _Debugger;

		public ExceptionModel(ICommandHost debugger)
		{
			_Debugger = debugger;
		}

		bool ICommandHost.RunCommandIfSupported(DebugCommand command) => _Debugger?.RunCommandIfSupported(command) ?? false;

		bool ICommandHost.RunGuiCommandIfSupported(DebuggerGuiCommand command) => _Debugger?.RunGuiCommandIfSupported(command) ?? false;
	}
}
