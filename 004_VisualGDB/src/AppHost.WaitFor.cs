using System.Threading;
using VisualGDB.Common_GUI.WPF;

public static partial class AppHost
{
	/// <summary>
	/// Blocks until the wait context is done, cancelled or past its time limit, checking it every
	/// ConditionCheckInterval milliseconds or as soon as one of its events is set. True when it is done.
	/// </summary>
	public static bool WaitFor(SimpleWaitContext context)
	{
		context.Start();
		WaitHandle[] events = context.AlternateWaitConditionEvent != null
			? new WaitHandle[] { context.WaitConditionMet, context.AlternateWaitConditionEvent }
			: new WaitHandle[] { context.WaitConditionMet };
		while (!context.IsDone)
		{
			if (context.CancelPressed || context.TimedOut)
				return false;
			WaitHandle.WaitAny(events, context.ConditionCheckInterval);
		}
		return true;
	}

	/// <summary>
	/// Runs the work on a thread of its own while a wait window with the title and text shows; a
	/// cancellable wait calls the cancel action when the user cancels. True when the work ended.
	/// </summary>
	public static bool RunWithProgress(ThreadStart work, string title, string text, bool cancellable, ThreadStart cancel)
	{
		return WaitFor(new OperationWaitContext { Operation = work, Title = title, Text = text, IsCancellable = cancellable, CancelHandler = cancel });
	}
}
