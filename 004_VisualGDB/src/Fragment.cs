/// <summary>
/// One part of a segment (Segment2): the engine's byte range and its line/column coordinates.
/// </summary>
public class Fragment : SourceRange2
{
	public Document2.SegmentInfo.FragmentRange Data;
	public Segment2 Parent;
}
