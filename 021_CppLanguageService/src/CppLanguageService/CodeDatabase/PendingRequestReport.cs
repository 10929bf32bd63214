namespace CppLanguageService
{
	/// <summary>
	/// The progress line of the global symbol list while its requests run: "N requests pending" and the
	/// share of the requests already done (-1 when nothing has completed yet).
	/// </summary>
	public class PendingRequestReport
	{
		public readonly string Status;
		public readonly double Progress;

		public PendingRequestReport(CppLanguageServiceRequestStats stats, string operation)
		{
			int total = stats.ActiveRequests + stats.CompletedRequests;
			Status = (operation ?? "Updating symbol cache") + ": " + stats.ActiveRequests + (stats.ActiveRequests == 1 ? " request pending" : " requests pending");
			Progress = (total > 0 && stats.CompletedRequests > 0) ? (double)stats.CompletedRequests / total : -1;
		}
	}
}
