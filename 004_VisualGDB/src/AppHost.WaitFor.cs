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
}
