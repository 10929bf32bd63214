/// <summary>
/// Combines two integers into an IResultProvider, and looks up a FrameRecord for a LocateQuery,
/// which may return null.
/// </summary>
public interface IRangeCalculator
{
	IResultProvider Combine(int first, int second);
	FrameRecord? Locate(LocateQuery query);
}
