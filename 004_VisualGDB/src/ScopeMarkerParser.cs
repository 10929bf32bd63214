/// <summary>
/// Recognizes a scope opened by a line matching the Lint StartOfScope regex, and CreateScopeState
/// returns a new ScopeState for such a line or null otherwise. The ScopeState is then fed lines,
/// keeps group 1 of the opening match as the scope's label, and continues until a line matches
/// EndOfScope.
/// </summary>
public class ScopeMarkerParser : BuildMessageParserBase, IScopeRecognizer
{
	public ScopeMarkerParser(CppEngine.BuildMessageParsers.CppRegularExpressionCollection.BuildMessageRegexes regexes) : base(regexes) { }
	public int Priority { get { return 2000; } }

	public IBuildLogSource CreateScopeState(string messageReadFromCompiler, ref NamedText pathPrefix)
	{
		if (regexes.Lint.StartOfScope.IsMatch(messageReadFromCompiler))
			return new ScopeState(this);
		return null;
	}

	public class ScopeState : IBuildLogSource
	{
		ScopeMarkerParser m_Parent;
		LinkerCommand m_ParseResult;
		bool m_HasStuff;
		
		public ScopeState(ScopeMarkerParser parent)
		{
			m_Parent = parent;
		}

		LinkerCommand IBuildLogSource.Scope { get { return m_ParseResult; } }

		public ScopeParseResult ProcessLine(string line, out ZalmeZa.Commands.CommandLineAction specialAction)
		{
			specialAction = null;
			// Until the opening line has matched, any line that fails to match ends the scope at
			// once.
			if (!m_HasStuff)
			{
				var m = m_Parent.regexes.Lint.StartOfScope.Match(line);
				if (m.Success)
				{
					m_HasStuff = true;
					m_ParseResult.Label = m.Groups[1].Value;
					return ScopeParseResult.Continue;
				}
				else return ScopeParseResult.ScopeEnded;
			}
			else
			{
				if (m_Parent.regexes.Lint.EndOfScope.Match(line).Success)
					return ScopeParseResult.ScopeEnded;
				else return ScopeParseResult.Continue;
			}
		}
	}
}
