namespace ZalmeZa.FileFormats.TraceFiles
{
	/// <summary>
	/// The expression that a tracepoint was made from (a variable or a member that it watches).
	/// </summary>
	public class LinkedExpressionInfo
	{
		/// <summary>
		/// The expression as the user wrote it.
		/// </summary>
		public string OriginalText;
	}
}
