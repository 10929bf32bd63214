namespace VisualGDBExtensibility
{
	/// <summary>
	/// The debug session's GDB connection as a plug-in receives it.
	/// </summary>
	public interface IGDBSession
	{
	}
}
