namespace GardaTec.Graphs.Backend
{
	/// <summary>
	/// Formats the X labels of a graph whose X values are times (a graph sheet's time context).
	/// </summary>
	public interface ITimeFormatter
	{
		/// <summary>
		/// The label text, or null to leave the value to the default number formatting.
		/// </summary>
		string FormatTime(GridLabelFormattingRequest request);

		bool IsTimeBased { get; }

		/// <summary>
		/// The kind of the series that sets the time axis, or null.
		/// </summary>
		IGrapher Grapher { get; }
	}
}
