namespace VisualGDB.Backend.Embedded.MemoryExplorer
{
	/// <summary>
	/// The state of the memory explorer tool window (the program's memory use by section and
	/// symbol), owned by its MemoryExplorerHost.
	/// </summary>
	public class MemoryExplorerController
	{
	}
}
