using System;
using System.Threading;

public partial class GdbSession2 : GdbSession
{
	/// <summary>
	/// Waits for the target to stop. Made before the command that lets it run, so that a stop
	/// that comes at once is not missed; disposing it stops the watching.
	/// </summary>
	public BreakWaiter BeginWaitingForBreak() => new BreakWaiter(this);

	public class BreakWaiter : BSPEngine.IHiddenStopAwaiter
	{
		readonly ResponseSession _Session;
		readonly ManualResetEvent _Stopped = new ManualResetEvent(false);

		public BreakWaiter(ResponseSession session)
		{
			_Session = session;
			_Session.StopReceived += OnStopReceived;
		}

		void OnStopReceived(ResponseSession session, ItemEventArgs args) => _Stopped.Set();

		/// <summary>
		/// True when the target stopped within timeout milliseconds.
		/// </summary>
		public bool WaitOne(int timeout) => _Stopped.WaitOne(timeout);

		bool BSPEngine.IHiddenStopAwaiter.WaitForStop(int timeout) => WaitOne(timeout);

		public void Dispose()
		{
			_Session.StopReceived -= OnStopReceived;
		}
	}
}
