namespace VisualGDB
{
	/// <summary>
	/// A named debugger setup listed in the project settings; a debug session can be started with it
	/// through the command that carries its name.
	/// </summary>
	public class AlternateDebuggerSetup
	{
		public string CommandName;
		/// <summary>
		/// The session attaches to the running embedded target instead of programming it.
		/// </summary>
		public bool EmbeddedAttach;
	}
}
