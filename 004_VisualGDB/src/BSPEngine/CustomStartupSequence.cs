namespace BSPEngine
{
	/// <summary>
	/// The GDB commands of a custom startup sequence, in steps that are checked one by one.
	/// </summary>
	public class CustomStartupSequence
	{
		public Step[] Steps;

		/// <summary>
		/// Where the program stops first once the sequence ran (a hardware breakpoint); null for
		/// nowhere.
		/// </summary>
		public string InitialHardBreakpointExpression;

		public class Step
		{
			public string[] Commands;

			/// <summary>
			/// An expression whose value (as RESULT) the condition checks after the commands; with a
			/// leading '@', a regular expression instead whose first group is taken from the stub's
			/// output.
			/// </summary>
			public string ResultCheckExpression;
			public Condition ResultCheckCondition;

			/// <summary>
			/// The last command must end with "^done".
			/// </summary>
			public bool CheckResult;

			public string ErrorMessage;

			/// <summary>
			/// A failure of this step starts the sequence over (at most three times in all).
			/// </summary>
			public bool CanRetry;

			/// <summary>
			/// The step's share of the progress bar.
			/// </summary>
			public int ProgressWeight = 1;
		}
	}
}
