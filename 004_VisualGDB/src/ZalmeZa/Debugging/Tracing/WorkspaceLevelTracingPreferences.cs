namespace ZalmeZa.Debugging.Tracing
{
	/// <summary>
	/// What the tracepoint list keeps per workspace: the folders of the list that the user
	/// expanded or collapsed.
	/// </summary>
	public class WorkspaceLevelTracingPreferences
	{
		public StoredExpansion[] TracepointNodeState;
	}
}
