namespace GardaTec.Graphs.Backend
{
	/// <summary>
	/// A series of graph points that may keep, for each point, the sample it was made from; the
	/// CSV export writes that sample's text in place of the plotted Y value.
	/// </summary>
	public interface ChartSeries : ConnectionInfo
	{
		/// <summary>
		/// The sample behind the point at index, or null when the point has none.
		/// </summary>
		ScalarSample GetSourceValueText(int index);
	}
}
