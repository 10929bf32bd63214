namespace VisualGDBExtensibility
{
	/// <summary>
	/// Where a debug session (ILifecycle.State) stands: the target runs, is stopped, has exited, or
	/// the session failed and can go no further.
	/// </summary>
	public enum DebugState
	{
		Running,
		Stopped,
		Exited,
		Failed,
	}
}
