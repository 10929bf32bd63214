using MeldeTia;

namespace ZalmeZa.Debugging.FallbackDocuments
{
	/// <summary>
	/// The document shown for a debug session that has ended: its summary and the logs that it
	/// kept.
	/// </summary>
	public class DebugSessionModel2
	{
		public readonly string SummaryDocument;
		public readonly SimpleNamedLog[] NamedLogs;

		public DebugSessionModel2(string summaryDocument, SimpleNamedLog[] namedLogs)
		{
			SummaryDocument = summaryDocument;
			NamedLogs = namedLogs;
		}
	}
}
