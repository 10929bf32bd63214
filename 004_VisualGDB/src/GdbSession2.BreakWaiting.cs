using System;
using System.Threading;

public partial class GdbSession2 : GdbSession
{
	/// <summary>
	/// Waits for the target to stop, consuming the stop (ResponseSession.BeginHiddenStep). Made
	/// before the command that lets it run, so that a stop that comes at once is not missed;
	/// disposing it stops the watching.
	/// </summary>
	public BreakWaiter BeginWaitingForBreak() => new BreakWaiter(this);

	public class BreakWaiter : BSPEngine.IHiddenStopAwaiter
	{
		readonly ResponseSession _Session;
		readonly ManualResetEvent _Stopped;

		/// <summary>
		/// The session's hidden step: the stop sets the event instead of being shown.
		/// </summary>
		public BreakWaiter(ResponseSession session)
		{
			_Session = session;
			_Stopped = session.BeginHiddenStep();
		}

		/// <summary>
		/// True when the target stopped within timeout milliseconds.
		/// </summary>
		public bool WaitOne(int timeout) => _Stopped.WaitOne(timeout);

		bool BSPEngine.IHiddenStopAwaiter.WaitForStop(int timeout) => WaitOne(timeout);

		public void Dispose()
		{
			if (!_Stopped.WaitOne(0))
				_Session.CancelHiddenStep();
		}
	}
}
