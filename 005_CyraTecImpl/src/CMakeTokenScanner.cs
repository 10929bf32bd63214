/*
 * Classifies one line of CMake text at a time for the editor. The int state carries across lines:
 * the top 8 bits hold the scanner's token kind and the low 24 bits the bracket depth. Tokens that
 * may hold "$" references are expanded, then each token gets a type, flags and category from its
 * kind and depth. Top-level j tokens become keywords.
 */
using System.Collections.Generic;

class CMakeTokenScanner : IMemberProvider
{
	public IEnumerable<ClassifiedToken> GetMembers(ISymbolSource source, string line, ref int state, IEditSession session)
	{
		// For example, a state of 0x03000002 unpacks to kind 3 and depth 2.
		var kind = (CharClass.TokenKind)(state >> 24);
		int depth = state & 0xffffff;

		CharClass.Token[] tokens = charClass.f(line, ref kind);

		// Expansion through charClass.a is done only when the line contains "$"; otherwise the raw
		// tokens are used.
		if (line.IndexOf('$') != -1)
		{
			List<CharClass.Token> expanded = new List<CharClass.Token>();
			foreach (CharClass.Token token in tokens)
			{
				if (token.d == CharClass.TokenKind.h || token.d == CharClass.TokenKind.f || token.d == CharClass.TokenKind.j)
					charClass.a(line, token, expanded);
				else
					expanded.Add(token);
			}

			tokens = expanded.ToArray();
		}

		ClassifiedToken[] result = new ClassifiedToken[tokens.Length];

		for (int index = 0; index < tokens.Length; index++)
		{
			// Depth changes before the token is classified, and a bracket token starting past the
			// line's end is not counted.
			if (tokens[index].d == CharClass.TokenKind.k && tokens[index].c < line.Length)
			{
				if (CharClass.j(line[tokens[index].c]))
					depth++;
				else
				{
					if (depth > 0)
						depth--;
				}
			}

			result[index].start = tokens[index].c;
			// end is inclusive: a minus one.
			result[index].end = tokens[index].a - 1;
			// depth receives the state as it was when the line began, not the updated depth.
			result[index].depth = state;


			switch (tokens[index].d)
			{
				case CharClass.TokenKind.j:
					if (depth == 0)
					{
						result[index].tokenType = TokenType.Kind2;
						result[index].flags = 2u;
						result[index].category |= TokenCategory.Keyword;
					}
					else
					{
						result[index].tokenType = TokenType.Kind1;
						result[index].flags = 1u;
					}

					break;
				case CharClass.TokenKind.l:
				case CharClass.TokenKind.g:
				case CharClass.TokenKind.e:
{
					result[index].tokenType = TokenType.Kind10;
					result[index].flags = 3u;
}
					break;
				case CharClass.TokenKind.k:
					// A "(" right after target_link_libraries also gets the Keyword category, on
					// top of Identifier.
					if (line[tokens[index].c] == '(' && index > 0)
						if (CMakeCompletionSource.IsTargetLinkCommand(line.Substring(tokens[index - 1].c, tokens[index - 1].f())))
							result[index].category |= TokenCategory.Keyword;
					result[index].category |= TokenCategory.Identifier;
					result[index].tokenType = TokenType.Kind1;
					result[index].flags = 1u;
					break;
				case CharClass.TokenKind.f:
				case CharClass.TokenKind.h:
					result[index].tokenType = TokenType.Kind5;
					result[index].flags = 4u;
					break;
				case CharClass.TokenKind.i:
					result[index].tokenType = TokenType.Kind1;
					result[index].flags = 5u;
					// Single-character i and d tokens also get the Keyword category.
					if (tokens[index].f() == 1)
						result[index].category |= TokenCategory.Keyword;
					break;
				case CharClass.TokenKind.d:
					result[index].tokenType = TokenType.Kind1;
					if (tokens[index].f() == 1)
						result[index].category |= TokenCategory.Keyword;
					result[index].flags = 6u;
					break;
				default:
					result[index].tokenType = TokenType.Kind1;
					result[index].flags = 1u;
					break;
			}
		}

		// Packs the depth and the scanner's final kind back into state for the next line.
		state = depth | ((int)kind << 24);
		return result;
	}

	CharClass charClass = new CharClass();
}
