/// <summary>
/// A segment of a file that the code-sense engine reported (Document2.Segments), with its
/// fragments translated to line/column coordinates (RangeTranslation).
/// </summary>
public class Segment2
{
	public Document2.SegmentInfo Definition;
	public Fragment[] Fragments;
}
