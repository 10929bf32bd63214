using System.Threading;

/// <summary>
/// Delivers the messages of its sinks to the program's diagnostic log, numbering them in the
/// order received.
/// </summary>
public class LogDispatcher
{
	int _Count;

	public LogTicket Dispatch(ILogSink sink, LogMessage message, LogDispatchMode mode)
	{
		int number = Interlocked.Increment(ref _Count) - 1;
		Diagnostics2.Log.Info(message.Text);
		return new LogTicket(message, number);
	}
}
