namespace ZalmeZa.FileFormats.TraceFiles
{
	/// <summary>
	/// Works out when an event of a trace happened, as a trace source hands it out per event.
	/// </summary>
	public interface IEventTimestampCalculator
	{
	}
}
