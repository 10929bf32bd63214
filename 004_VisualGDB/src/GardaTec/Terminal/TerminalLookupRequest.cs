using ZalmeZa.Commands;
using ZalmeZa.Documents;

namespace GardaTec.Terminal
{
	/// <summary>
	/// A lookup of completions in a directory, with the environment set of the terminal and the
	/// background task that can cancel it.
	/// </summary>
	public class TerminalLookupRequest
	{
		public readonly DocumentPath Directory;
		public readonly NamedEnvironment Environment;
		public readonly UiDispatcher.BackgroundTask Cancellation;
		public readonly TerminalLookupFlags Flags;

		public TerminalLookupRequest(DocumentPath directory, NamedEnvironment environment, UiDispatcher.BackgroundTask cancellation, TerminalLookupFlags flags)
		{
			Directory = directory;
			Environment = environment;
			Cancellation = cancellation;
			Flags = flags;
		}
	}
}
