
/*
 * Four suggestion kinds; Unknown is 0, so an unset field holds it.
 */
namespace GardaTec.Terminal
{
	public enum SmartTerminalSuggestionKind
	{
		Unknown,
		Command,
		File,
		Directory
	}
}
