namespace ZalmeZa.Terminal
{
	/// <summary>
	/// Tags a line that a caller inserted, so that it can replace that line later; compared by
	/// reference.
	/// </summary>
	public class LineMarker
	{
	}
}
