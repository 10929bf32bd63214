namespace VisualGDBProjectHelpers
{
	/// <summary>
	/// How a gdbserver started for a debug session is handled: whether Ctrl+C goes to it, the
	/// output line that says it has started (with the regex group holding its port; 0 for none)
	/// and how long to wait for it (ms, 0 for no limit), and whether it is stopped when the session
	/// ends (waiting up to ExitTimeout ms, 0 for no wait).
	/// </summary>
	public class CommonGDBServerSettings
	{
		public bool SendCtrlCToGDBServer;
		public string SuccessfullyStartedRegex;
		public int PortGroupIndexInStartedRegex;
		public int StartTimeout;
		public bool TerminateGDBServerOnExit;
		public int ExitTimeout;
	}
}
