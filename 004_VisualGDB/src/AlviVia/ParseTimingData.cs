namespace AlviVia
{
	/// <summary>
	/// The timing report that the engine hands with a parsed file (ISmartNavigationBar.SetContext):
	/// why the file was reparsed or reused, the total time, and one entry per step of the parse.
	/// Read with RawBlockReader, so the fields are read in the order they stand here.
	/// </summary>
	public class ParseTimingData
	{
		public enum TimingEntryKind
		{
			AreUpToDate,
			CompareFileTimes,
			CompiledPrecompiledHeader,
			OpenOrReopenAST,
			MainSourceFile,
			AnalysisOfReferences,
			LightweightAnalysisOfReferences,
		}

		public class TimingEntry
		{
			public TimingEntryKind Type;
			public int MsecTaken;
			public string EntityFileName;
		}

		/// <summary>
		/// -1 when the precompiled data was reused and nothing was reparsed.
		/// </summary>
		public int ReuseReason;
		public string ReuseReasonText;
		public string ReparseCause;
		/// <summary>
		/// In 100-nanosecond ticks.
		/// </summary>
		public ulong TotalTicks;
		public TimingEntry[] Entries;
	}
}
