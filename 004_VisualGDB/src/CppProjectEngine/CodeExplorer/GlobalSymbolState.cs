namespace CppProjectEngine.CodeExplorer
{
	/// <summary>
	/// The state of the global symbol database as the last poll saw it, and the error that made it
	/// fail (null otherwise).
	/// </summary>
	public class GlobalSymbolState
	{
		public enum DatabaseState
		{
			NeedRefresh,
			Ready,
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
