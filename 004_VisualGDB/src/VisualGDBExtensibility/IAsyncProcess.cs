using System;

namespace VisualGDBExtensibility
{
	/// <summary>
	/// A program started on a target that runs while the caller goes on: its output comes as events,
	/// and it takes input lines and a break.
	/// </summary>
	public interface IAsyncProcess : IDisposable
	{
		event LineReceivedHandler LineReceived;
		event ProcessExitedHandler ProcessExited;

		void Start();
		void SendBreak();
		void SendLine(string line);
		void Kill();

		bool HasExited { get; }
		/// <summary>
		/// False when the timeout (-1: none) passed first.
		/// </summary>
		bool WaitForExit(int timeout = -1);
		/// <summary>
		/// -1 until the process has exited with a code.
		/// </summary>
		int ExitCode { get; }
	}
}
