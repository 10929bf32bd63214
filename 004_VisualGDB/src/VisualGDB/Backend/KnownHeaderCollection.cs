namespace VisualGDB.Backend
{
	/// <summary>
	/// Headers that the code-sense engine knows by name (KnownHeaders.xml).
	/// </summary>
	public class KnownHeaderCollection
	{
	}
}
