/// <summary>
/// The data behind one plotted graph (the tag of its GraphView.GraphHandle): the original value
/// at a plotted point, and the values within an X range, for the viewer's marker and range
/// functions.
/// </summary>
internal interface ValueTimeline
{
	string Name { get; }

	/// <summary>
	/// Null when the point was not taken from this graph's data.
	/// </summary>
	ITimeStamp LookupValue(SamplePoint point);

	object[] GetValues(double left, double right);
}
