using System;

public static class WorkScheduler
{
	/// <summary>
	/// Thrown on a worker thread that was interrupted while it waited for its work; callers let it
	/// pass as it is rather than wrapping it.
	/// </summary>
	public class InterruptedThreadException : Exception
	{
		public InterruptedThreadException()
			: base("The worker thread was interrupted")
		{
		}
	}
}
