namespace VisualGDBExtensibility
{
	/// <summary>
	/// The debugged target as a session names it (ILifecycle.GetThreadInfo): its display name and
	/// its process ID.
	/// </summary>
	public class ThreadDescription
	{
		public readonly string Name;
		public readonly int ProcessID;

		public ThreadDescription(string name, int processID)
		{
			Name = name;
			ProcessID = processID;
		}
	}
}
