namespace ZalmeZa.Debugging
{
	/// <summary>
	/// Settings of a breakpoint that the debugger acts on when it is hit.
	/// </summary>
	public class BasicBreakpointConfiguration
	{
		/// <summary>
		/// What a breakpoint records when it is hit (used for tracing). The flags are independent:
		/// the wider thread and locals flags are meant to be set together with the narrower ones.
		/// </summary>
		public class RecordingJob
		{
			/// <summary>
			/// The stack of the thread that hit the breakpoint.
			/// </summary>
			public bool RecordMainThreadFrames;
			public bool RecordOtherThreadFrames;
			public bool RecordAllThreads;

			/// <summary>
			/// Locals of the top-level frame only.
			/// </summary>
			public bool RecordLocals;
			/// <summary>
			/// Locals of every frame of the stopping thread.
			/// </summary>
			public bool RecordUpwardLocals;
			public bool RecordAllThreadLocals;

			public bool RecordCPURegisters;
			public bool RecordSuggestedWatches;
			/// <summary>
			/// The watch sheet whose expressions are recorded; null for none.
			/// </summary>
			public string RecordedExpressionSheet;
			public LocalizedString[] AdditionalExpressions;

			public bool ResumeAfterRecording;
			/// <summary>
			/// How deep structures and pointers are followed when values are recorded.
			/// </summary>
			public int DataRecordingDepth;
		}
	}
}
