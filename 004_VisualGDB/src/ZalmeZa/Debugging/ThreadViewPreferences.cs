namespace ZalmeZa.Debugging
{
	/// <summary>
	/// How the thread view is shown.
	/// </summary>
	[ClassLabel("Debugger/Threads")]
	public class ThreadViewPreferences
	{
		public ColumnSet Columns = new ColumnSet();

		/// <summary>
		/// The optional columns of the view.
		/// </summary>
		public class ColumnSet
		{
			/// <summary>
			/// Where each thread is paused.
			/// </summary>
			public bool Location = true;
		}
	}
}
