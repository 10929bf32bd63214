namespace ZalmeZa.Parsing
{
	/// <summary>
	/// Where parse requests go: Submit serves the request before it returns (its Result is read
	/// right after), SupportsType tells whether a request type is served at all.
	/// </summary>
	public interface ISourceParseRequestSink
	{
		void Submit(SourceParseRequest request);

		bool SupportsType<T>();
	}
}
