namespace GardaTec.Terminal
{
	/// <summary>
	/// Lists the programs and files that complete a word of a terminal command line, on the local
	/// machine or on a remote target.
	/// </summary>
	public interface ISmartTerminalLookup
	{
		bool IsCaseSensitive { get; }

		/// <summary>
		/// Whether a backslash escapes the next character (so only '/' separates directories).
		/// </summary>
		bool SupportsEscapedSlashes { get; }

		SmartTerminalSuggestion[] RunLookup(TerminalLookupRequest request);
	}
}
