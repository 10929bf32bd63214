using System;

namespace ZalmeZa.Debugging.FallbackDocuments
{
	/// <summary>
	/// The document shown when the program stops in a source file whose path (as the debug
	/// information names it) matches no local file. It lists the local files that may be it; the
	/// debugger that opened it handles a chosen file and the buttons (configure source mappings,
	/// locate the file manually, show disassembly).
	/// </summary>
	public class UnmappedSourcePathModel
	{
		private readonly Action<ItemState2> _RunCommand;
		private readonly Action<SourceMatch> _Navigate;

		public UnmappedSourcePathModel(SourceMatch[] suggestedMatches, Action<ItemState2> runCommand, Action<SourceMatch> navigate)
		{
			SuggestedMatches = suggestedMatches;
			_RunCommand = runCommand;
			_Navigate = navigate;
		}

		public SourceMatch[] SuggestedMatches { get; }

		public void RunCommand(ItemState2 command) => _RunCommand(command);

		public void NavigateToSuggestion(SourceMatch match) => _Navigate(match);
	}
}
