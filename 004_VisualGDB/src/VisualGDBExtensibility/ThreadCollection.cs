namespace VisualGDBExtensibility
{
	/// <summary>
	/// The thread list that a session keeps itself (ILifecycle.Threads); the sessions of this
	/// build list their threads through ILifecycle.GetThreads and have none.
	/// </summary>
	public interface ThreadCollection
	{
	}
}
