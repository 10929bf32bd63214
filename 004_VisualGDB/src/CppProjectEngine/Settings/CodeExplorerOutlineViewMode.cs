/*
 * Code explorer outline modes: structure, references, relations or a list.
 */
namespace CppProjectEngine.Settings
{
	public enum CodeExplorerOutlineViewMode
	{
		Structure,
		References,
		Relations,
		List
	}
}
