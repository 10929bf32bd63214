namespace ZalmeZa.FileFormats.TraceFiles
{
	/// <summary>
	/// What live and recorded tracepoints have in common: the name shown to the user.
	/// </summary>
	public interface ITracepointBase
	{
		string UserFriendlyName { get; }
	}
}
