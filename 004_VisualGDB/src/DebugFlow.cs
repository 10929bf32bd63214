public class DebugFlow
{
	public class ContinueRequest : DebugFlow
	{
		public int ThreadId;

		/// <summary>
		/// Null leaves the choice of resuming one thread or all threads unset.
		/// </summary>
		public bool? IsAllThreads;

		/// <summary>
		/// If true, a reverse continue is performed
		/// </summary>
		public bool IsReverse;

		/// <summary>
		/// Describes the command.
		/// </summary>
		/// <returns></returns>
		public override string ToString() => string.Format("Continue(threadId={0}, isReverse={1})", this.ThreadId, this.IsReverse);
	}

	public class StepRequest : DebugFlow
	{
		public int ThreadId;

		/// <summary>
		/// Null leaves the step direction unset; IsReverse covers this for continue requests.
		/// </summary>
		public bool? IsForward;

		/// <summary>
		/// Kind of single stepping to perform
		/// </summary>
		public StepKind Kind;

		/// <summary>
		/// Null leaves the stepping unit unset, as Granularity does for its value.
		/// </summary>
		public SteppingMode? Mode;

		public int? Granularity;

		/// <summary>
		/// Describes the command.
		/// </summary>
		/// <returns></returns>
		public override string ToString() => string.Format("Step(kind={0}, threadId={1})", this.Kind, this.ThreadId);
	}

	public enum SteppingMode
	{
		Instruction,
		Line,
		Statement
	}

	public enum StepKind
	{
		Over,
		Into,
		Out2,
		Run
	}
}
