using System;

/// <summary>
/// Base class for debugger notifications
/// </summary>
public class DebugNotification : EventArgs
{
	/// <summary>
	/// Creates new DebugNotification
	/// </summary>
	public DebugNotification() {}

	/// <summary>
	/// Notification carrying a line of output.
	/// </summary>
	public class OutputNotification : DebugNotification
	{
		public readonly string Text;

		/// <summary>
		/// Stored as passed, with no check, alongside the output text.
		/// </summary>
		public readonly SwitchState Payload;

		/// <summary>
		/// Creates new OutputNotification.
		/// </summary>
		public OutputNotification(string text, SwitchState payload)
		{
			this.Text = text;
			this.Payload = payload;
		}
	}

	/// <summary>
	/// Notification of a thread exit.
	/// </summary>
	public class ThreadExitNotification : DebugNotification
	{
		/// <summary>
		/// Exit code, if known.
		/// </summary>
		public int? ExitCode;

		/// <summary>
		/// Creates new ThreadExitNotification.
		/// </summary>
		public ThreadExitNotification(int? exitCode)
		{
			// Null means the exit code is not known.
			this.ExitCode = exitCode;
		}
	}
}
