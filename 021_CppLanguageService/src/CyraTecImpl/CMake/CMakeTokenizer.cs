/*
 * Colors one line at a time for the editor and sets completion and brace-matching triggers on
 * tokens. An integer state kept by the host links each line to the next. Its high 8 bits hold the
 * scanner's token kind and its low 24 bits hold the bracket nesting depth. Identifiers at depth 0
 * are treated as command names and get the keyword color plus a member-select trigger; deeper
 * identifiers are plain text. Lines containing '$' have composite tokens split so variable
 * references can be colored separately.
 */
using System.Collections.Generic;

namespace CyraTecImpl.CMake
{
	class CMakeTokenizer : ITokenizer
	{
		public IEnumerable<LexerToken> TokenizeLine(ILineContext parser, string line, ref int state, ISourceFile context)
		{
			// Unpacks the state: shifting right by 24 gives the scanner kind and masking with
			// 0xFFFFFF gives the depth. For example, 0x03000002 gives kind value 3 and depth 2.
			var cs = (CMakeScanner.ScannerTokenKind)(state >> 24);
			int nestingBalance = state & 0xFFFFFF;
			var tokens = m_Impl.Parse(line, ref cs);
			LexerToken[] result;

			// Lines without '$' keep bracket arguments, strings and identifiers as whole tokens.
			if(line.IndexOf('$') != -1)
			{
				var outputTokens = new List<CMakeScanner.ScanToken>();
				foreach (var token in tokens)
					if (token.Token == CMakeScanner.ScannerTokenKind.BracketArgument || token.Token == CMakeScanner.ScannerTokenKind.Quotes || token.Token == CMakeScanner.ScannerTokenKind.Identifier)
						m_Impl.SplitNonCompositeTokens(line, token, outputTokens);
					else
						outputTokens.Add(token);
				tokens = outputTokens.ToArray();
			}

			result = new LexerToken[tokens.Length];
			for(int i=0; i<tokens.Length; i++)
			{
				if(tokens[i].Token == CMakeScanner.ScannerTokenKind.Bracket)
				{
					var offset = tokens[i].Start;
					if (offset < line.Length)
					{
						if (CMakeScanner.IsBrace(line[offset]))
							nestingBalance++;
						//A ) without commands involved - make sure that we don't consume the rest of the file
						else if(nestingBalance > 0)
							nestingBalance--;
					}
				}

				result[i].StartIndex = tokens[i].Start;
				// The host expects an inclusive end index, while scanner End is exclusive, hence
				// the -1.
				result[i].EndIndex = tokens[i].End-1;
				// Every token on the line carries the state the line started with; the updated
				// state is written back only after the loop.
				result[i].State = state;
				switch(tokens[i].Token)
				{
					case CMakeScanner.ScannerTokenKind.ShellComment:
					case CMakeScanner.ScannerTokenKind.BracketComment:
					case CMakeScanner.ScannerTokenKind.UnterminatedBracketComment:
						result[i].TokenType = TokenClass.Comment;
						result[i].TokenColor = (uint)CMakeLanguageService.CMakeTokenColor.Comment;
						break;
					case CMakeScanner.ScannerTokenKind.Quotes:
					case CMakeScanner.ScannerTokenKind.BracketArgument:
						result[i].TokenType = TokenClass.Literal;
						result[i].TokenColor = (uint)CMakeLanguageService.CMakeTokenColor.String;
						break;
					case CMakeScanner.ScannerTokenKind.Identifier:
						if (nestingBalance == 0)
						{
							result[i].TokenType = TokenClass.Keyword;
							result[i].TokenColor = (uint)CMakeLanguageService.CMakeTokenColor.Keyword;
							result[i].Trigger = TokenTriggerFlags.MemberSelect;
						}
						else
						{
							result[i].TokenType = TokenClass.Text;
							result[i].TokenColor = (uint)CMakeLanguageService.CMakeTokenColor.Text;
						}
						break;
					case CMakeScanner.ScannerTokenKind.Bracket:
						// A '(' right after target_link_libraries gets a member-select trigger,
						// which matches the target-list case in CMakeStructureNode.GetCompletions.
						if (line[tokens[i].Start] == '(' && i > 0 && CMakeStructureNode.IsTargetLinkCommand(line.Substring(tokens[i - 1].Start, tokens[i - 1].GetLength())))
							result[i].Trigger = TokenTriggerFlags.MemberSelect;
						result[i].Trigger |= TokenTriggerFlags.MatchBraces;
						result[i].TokenType = TokenClass.Text;
						result[i].TokenColor = (uint)CMakeLanguageService.CMakeTokenColor.Text;
						break;
					case CMakeScanner.ScannerTokenKind.Variable:
						result[i].TokenType = TokenClass.Text;
						result[i].TokenColor = (uint)CMakeLanguageService.CMakeTokenColor.VariableReference;
						// Only a variable token one character long gets the member-select trigger.
						if (tokens[i].GetLength() == 1)
							result[i].Trigger = TokenTriggerFlags.MemberSelect;
						break;
					case CMakeScanner.ScannerTokenKind.VariableInString:
						if (tokens[i].GetLength() == 1)
							result[i].Trigger = TokenTriggerFlags.MemberSelect;
						result[i].TokenType = TokenClass.Text;
						result[i].TokenColor = (uint)CMakeLanguageService.CMakeTokenColor.VariableReferenceInString;
						break;
					default:
						result[i].TokenType = TokenClass.Text;
						result[i].TokenColor = (uint)CMakeLanguageService.CMakeTokenColor.Text;
						break;
				}
			}

			// Repacks depth and scanner kind for the next line. The depth has to stay below 2^24
			// to fit in its bits.
			state = nestingBalance | ((int)cs << 24);
			return result;
		}

		CMakeScanner m_Impl = new CMakeScanner();
	}
}
