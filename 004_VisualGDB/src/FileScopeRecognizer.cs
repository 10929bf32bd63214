/*
 * Recognizes the lines that open an Mbed file scope and hands each one to a fresh parser with
 * priority 1000. CreateScopeState checks the file-scope pattern. The returned parser skips lines
 * until the pattern matches again: the first match sets the scope label, and the next match ends
 * the scope.
 */
using CppEngine.BuildMessageParsers;
using ZalmeZa.Commands;

internal class FileScopeRecognizer : BuildMessageParserBase, IScopeRecognizer
{
	public int Priority
	{
		get
		{
			return 1000;
		}
	}

	public FileScopeRecognizer(CppRegularExpressionCollection.BuildMessageRegexes buildMessage) : base(buildMessage)
	{
	}

	public IBuildLogSource CreateScopeState(string line, ref NamedText text)
	{
		// Only a line that matches the file-scope pattern starts a parser. Every other line
		// returns null.
		if (regexes.Mbed.FileScope.IsMatch(line))
		{
			return new FileScopeRecognizer.FileScopeParser(this);
		}
		return null;
	}

	private class FileScopeParser : IBuildLogSource
	{
		private FileScopeRecognizer recognizer;

		private bool scopeFound;

		private LinkerCommand scope;

		LinkerCommand IBuildLogSource.Scope
		{
			get
			{
				return this.scope;
			}
		}

		public FileScopeParser(FileScopeRecognizer recognizer)
		{
			this.recognizer = recognizer;
		}

		public ScopeParseResult ProcessLine(string line, out CommandLineAction action)
		{
			action = null;
			RegexMatch match = this.recognizer.regexes.Mbed.FileScope.Match(line);
			if (!match.Success)
			{
				return ScopeParseResult.Continue;
			}
			// After the label is set, any further matching line starts the next file, so this
			// scope closes.
			if (this.scopeFound)
			{
				return ScopeParseResult.ScopeEnded;
			}
			this.scopeFound = true;
			this.scope.Label = match.Groups[2].Value;
			// Clears the scope's action and the out value in the same step.
			this.scope.Action = (action = null);
			return ScopeParseResult.Continue;
		}
	}
}
