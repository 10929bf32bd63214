/*
 * Selects whether discovery results are shown as remote items, files or directories.
 */
namespace CppProjectEngine.Interfaces
{
	public enum HeaderDiscoveryViewMode
	{
		RemoteItems,
		Files,
		Directories,
	}
}
