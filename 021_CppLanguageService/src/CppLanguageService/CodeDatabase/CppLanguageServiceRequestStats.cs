namespace CppLanguageService
{
	/// <summary>
	/// What the global symbol list reports with a page of entries: the list index of the page's first
	/// entry, the entries of the request that did not match, whether the page touches either end of the
	/// list, and how many requests are still running.
	/// </summary>
	public struct CppLanguageServiceRequestStats
	{
		public int FirstEntryIndex;
		public int UnmatchedCount;
		public int ActiveRequests;
		public int CompletedRequests;
		public bool ReachedStart;
		public bool ReachedEnd;

		public bool IsAtStart() => ReachedStart;
		public bool IsAtEnd() => ReachedEnd;
	}
}
