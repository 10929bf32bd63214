/*
 * Pairs a thread/frame location with a label and tags, and prints the label.
 */
using VisualGDBExtensibility;

public struct FrameRecord
{
	public ThreadAndFrame Location;
	public string Label;
	public string[] Tags;

	public override string ToString()
	{
		return Label;
	}
}
