namespace CppProjectEngine.CodeExplorer
{
	/// <summary>
	/// The state of the global symbol database as the last poll saw it, and the error that made it
	/// fail (null otherwise).
	/// </summary>
	public class GlobalSymbolState
	{
		/// <summary>
		/// UpToDate: the cache holds the solution's symbols; Pending: it is out of date and an
		/// update waits; Paused: updates are held (the Code Explorer shows it as paused);
		/// NeedRefresh: not polled yet; Failed: the last poll threw, and polling stops.
		/// </summary>
		public enum DatabaseState
		{
			NeedRefresh,
			UpToDate,
			Pending,
			Paused,
			Failed,
		}

		public readonly DatabaseState State;
		public readonly System.Exception Error;

		public GlobalSymbolState(DatabaseState state, System.Exception error)
		{
			State = state;
			Error = error;
		}
	}
}
