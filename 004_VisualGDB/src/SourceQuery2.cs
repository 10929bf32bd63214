/// <summary>
/// What an IResultProvider is asked to fetch.
/// </summary>
public abstract class SourceQuery2
{
	/// <summary>
	/// Every recorded expression of the frame.
	/// </summary>
	public class AllChildren : SourceQuery2
	{
	}
}
