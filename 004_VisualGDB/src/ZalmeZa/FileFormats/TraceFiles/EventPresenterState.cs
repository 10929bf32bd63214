namespace ZalmeZa.FileFormats.TraceFiles
{
	/// <summary>
	/// What an event list shows around an event: the event shown just before it after filtering.
	/// </summary>
	public class EventPresenterState
	{
		public ITraceEvent PreviousShownEvent { get; set; }
	}
}
