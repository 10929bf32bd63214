/*
 * Tokenizes macro text and expands macro calls the way a C preprocessor does. ParseMacroCall
 * splits text into lines and tokens and overwrites each token's Column with a ParsedTokenType tag.
 * MacroDefinition reads a definition from those tokens and marks parameters, #, ## and __VA_ARGS__
 * in its body. ExpandMacros looks up each Macro-tagged token through a caching resolver,
 * substitutes arguments, and merges pasted and stringized tokens in CondenseTokens. It then
 * expands the result again, up to 100 levels deep. CombineTokens turns any token list back into
 * text.
 */
using MeldeTia.Tools;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using TokenInfo = LexerExtensions.TokenInfo;
using LineText = LexerExtensions.LineText;

public class TextJoiner
{
	Lexer LexicalParser = new Lexer();

	/// <summary>
	/// Every identifier is tagged Macro, whether or not a macro exists for it; the resolver decides
	/// later.
	/// </summary>
	public List<TokenInfo> ParseMacroCall(SourceText offset, int size, int maxFileLineCount = -1, bool appendEOFToLastLines = false, bool appendNewLinesToLastLines = false)
	{
		var result = new List<TokenInfo>();
		var tokens = LexerExtensions.SplitLines(LexicalParser, offset.Text, size, maxFileLineCount);
		foreach (var tk in LexerExtensions.EnumerateTokens(LexicalParser, tokens, appendEOFToLastLines, appendNewLinesToLastLines))
		{
			var tk2 = tk;
			ParsedTokenType type = ParsedTokenType.Normal;
			if (tk2.Token.Type == Lexer2.TokenType.Identifier)
				type = ParsedTokenType.Macro;
			else if (tk2.Token.Type == Lexer2.TokenType.StringLiteral)
				type = ParsedTokenType.String;
			tk2.Column = (int)type;
			result.Add(tk2);
		}
		return result;
	}

	/// <summary>
	/// A line break goes before each line-starting token except the first, and that token keeps its
	/// original whitespace. Other tokens get one space if they had any prefix. For example, "a"
	/// (first, prefix "  ") then "+" (prefix " ") gives "  a +". With skipReturns the output is a
	/// single line, with spaces only.
	/// </summary>
	public static string CombineTokens(IEnumerable<TokenInfo> tokens, bool skipReturns = false)
	{
		if (tokens == null)
			return "";
		var result = new StringBuilder();
		foreach (var tk in tokens)
		{
			if (result.Length != 0 && tk.IsFirstToken && !skipReturns)
				result.Append("\r\n");
			if (tk.IsFirstToken && !skipReturns)
				result.Append(tk.Prefix);
			else if (!string.IsNullOrEmpty(tk.Prefix))
				result.Append(" ");
			result.Append(tk.Value);
		}
		return result.ToString();
	}


	/// <summary>
	/// The first token must be the macro name. Empty input throws, naming identifierRange.
	/// </summary>
	public MacroDefinition ParseMacroDefinition(SourceText offset, int size, string identifierRange)
	{
		var tokens = ParseMacroCall(offset, size, -1, true, false);
		if (tokens == null || tokens.Count == 0)
			throw new Exception("Cannot parse macro definition for " + identifierRange);
		return new MacroDefinition(tokens);
	}

	/// <summary>
	/// Returns the input array unchanged when it holds no # or ## tags. Otherwise ## makes the next
	/// token append to the previous value (a ## b gives ab). # wraps the next token in quotes and
	/// tags it String (# x gives "x"). Adjacent Strings merge into one literal ("ab" "cd" gives
	/// "abcd").
	/// </summary>
	static TokenInfo[] CondenseTokens(TokenInfo[] tokens)
	{
		if (tokens == null)
			return new TokenInfo[0];

		bool hasTokenPasting = false;
		for (int i = 0; i < tokens.Length; i++)
			if (tokens[i].Column == (int)ParsedTokenType.TokenPaste ||
				tokens[i].Column == (int)ParsedTokenType.Stringization)
			{
				hasTokenPasting = true;
				break;
			}

		if (!hasTokenPasting)
			return tokens;

		var result = new List<TokenInfo>(tokens.Length);
		bool waitForOperand = false;

		for (int i = 0; i < tokens.Length; i++)
		{
			var tk = tokens[i];
			ParsedTokenType type = (ParsedTokenType)tokens[i].Column;
			if (type == ParsedTokenType.TokenPaste)
			{
				waitForOperand = true;
				continue;
			}
			else if (type == ParsedTokenType.Stringization)
			{
				// A trailing # has no operand and is dropped.
				if (i == tokens.Length - 1)
					continue;
				tk = tokens[++i];
				if (tk.Value.Length == 0 || (tk.Value[0] != '\'' && tk.Value[0] != '"'))
					tk.Value = "\"" + tk.Value;
				if (tk.Value.Length == 0 || (tk.Value[tk.Value.Length - 1] != '\'' && tk.Value[tk.Value.Length - 1] != '"'))
					tk.Value = tk.Value + "\"";
				tk.Column = (int)ParsedTokenType.String;
			}
			if (result.Count > 0)
			{
				if (waitForOperand || (tk.Column == (int)ParsedTokenType.String && result[result.Count - 1].Column == (int)ParsedTokenType.String))
				{
					var prev = result[result.Count - 1];
					// Drops the closing quote of prev and the opening quote of tk so the merge
					// yields one literal.
					if (tk.Column == (int)ParsedTokenType.String && prev.Column == (int)ParsedTokenType.String && tk.Value.Length > 0 && prev.Value.Length > 0)
						prev.Value = prev.Value.Substring(0, prev.Value.Length - 1) + tk.Value.Substring(1);//Avoiding ""
					else
						prev.Value += tk.Value;
					waitForOperand = false;
					result[result.Count - 1] = prev;
					continue;
				}
			}
			result.Add(tk);
		}
		return result.ToArray();
	}

	/// <summary>
	/// Each nested expansion lowers levels by one, and at zero the range expands to nothing, which
	/// stops self-referencing macros from recursing forever. lastKnownOrigin pins every nested
	/// lookup to the line of the outermost call.
	/// </summary>
	TokenInfo[] ExpandMacroRange(TokenInfo[] tokens, MacroResolver resolver, int start, int end, int levels = 100, LineText lastKnownOrigin = null)
	{
		var result = new List<TokenInfo>();
		if (tokens == null || levels <= 0)
			return result.ToArray();

		for (int i = start; i < Math.Min(end, tokens.Length); i++)
		{
			if (tokens[i].Column != (int)ParsedTokenType.Macro)
			{
				result.Add(tokens[i]);
				continue;
			}

			// Nested tokens are resolved against the outer call site, not the line where they were
			// defined.
			var thisOrigin = lastKnownOrigin == null ? tokens[i].Line : lastKnownOrigin;

			var definition = resolver == null ? null : resolver(tokens[i].Value, thisOrigin);
			if (definition == null)
				result.Add(tokens[i]);
			else
			{
				bool hasPrecedingWhitespace = tokens[i].IsFirstToken;
				string originalWhitespace = tokens[i].Prefix;

				List<TokenInfo[]> arguments = null;
				List<TokenInfo> variadicArguments = null;

				if (definition.IsFunctionStyle)
				{
					arguments = new List<TokenInfo[]>();
					variadicArguments = new List<TokenInfo>();

					int parenthesisCount = 0;
					i++;
					// A function-style name without "(" emits an error token and steps back, so
					// the next token is processed normally.
					if (i < tokens.Length && tokens[i].Value != "(")
					{
						result.Add(new TokenInfo() { Column = (int)ParsedTokenType.Error, Value = "<<Missing '(' in macro expansion>>" });
						i--;
						continue;
					}
					i++;
					int argStart = i;

					// Splits arguments at top-level commas, with nested parentheses counted. For
					// M(a, (b, c), d) with FixedArgCount 1, the arguments are [a] and the variadic
					// list is [(b, c) , d].
					for (; i < Math.Min(end, tokens.Length); i++)
					{
						if (tokens[i].Value == "(")
							parenthesisCount++;
						else if (tokens[i].Value == ")" && parenthesisCount != 0)
							parenthesisCount--;
						else if (parenthesisCount == 0 && (tokens[i].Value == "," || tokens[i].Value == ")"))
						{
							var actualArgument = new TokenInfo[i - argStart];
							for (int j = 0; j < actualArgument.Length; j++)
								actualArgument[j] = tokens[argStart + j];
							if (arguments.Count < definition.FixedArgCount)
								arguments.Add(actualArgument);
							else
							{
								// Re-inserts the comma that separated variadic arguments.
								if (variadicArguments.Count > 0 && argStart > 0)
									variadicArguments.Add(tokens[argStart - 1]);
								variadicArguments.AddRange(actualArgument);

							}
							argStart = i + 1;
							if (tokens[i].Value == ")")
								break;
						}
					}

					// Arguments are pre-expanded only inside a nested expansion. At the top level
					// they are expanded with the body in the pass below.
					if (lastKnownOrigin != null)
					{
						for (int j = 0; j < arguments.Count; j++)
							arguments[j] = ExpandMacroRange(arguments[j], resolver, 0, int.MaxValue, levels - 1, thisOrigin);
						variadicArguments = new List<TokenInfo>(ExpandMacroRange(variadicArguments.ToArray(), resolver, 0, int.MaxValue, levels - 1, thisOrigin));
					}
				}

				TokenInfo[] expanded = definition.IsFunctionStyle ? definition.Expand(arguments, variadicArguments) : definition.Body;
				expanded = CondenseTokens(expanded);
				var subTokens = ExpandMacroRange(expanded, resolver, 0, int.MaxValue, levels - 1, thisOrigin);
				// The first expanded token takes over the macro name's whitespace and line-start
				// flag so CombineTokens keeps the original spacing.
				if (subTokens.Length > 0)
				{
					subTokens[0].Prefix = originalWhitespace;
					if (hasPrecedingWhitespace)
						subTokens[0].IsFirstToken = true;
				}
				result.AddRange(subTokens);
			}
		}
		return result.ToArray();
	}

	/// <summary>
	/// A fresh cache is created for each call, so definitions are never reused across calls.
	/// </summary>
	public TokenInfo[] ExpandMacros(TokenInfo[] tokens, MacroResolver resolver)
	{
		ResolverState state = new ResolverState();
		state.baseResolver = resolver;
		state.resolver = new Dictionary<string, PerLocationMacroDefinition>();
		return ExpandMacroRange(tokens, new MacroResolver(state.Resolve), 0, int.MaxValue, 100);
	}

	public class SourceText
	{
		public readonly string FileName;
		public readonly string Text;

		public SourceText(string fileName, string text)
		{
			FileName = fileName;
			Text = text;
		}
	}

	struct PerLocationMacroDefinition
	{
		public MacroDefinition Definition;
		public LineText SourcePath;
	}

	public delegate MacroDefinition MacroResolver(string macroName, LineText path);

	/// <summary>
	/// Caches one definition per macro name. A hit needs the same LineText instance (reference
	/// equality), and any other path calls baseResolver and replaces the entry. Null results are
	/// cached too.
	/// </summary>
	sealed class ResolverState
	{
		public MacroResolver baseResolver;
		public Dictionary<string, PerLocationMacroDefinition> resolver;
		public MacroDefinition Resolve(string macroName, LineText path)
		{
			if (resolver.TryGetValue(macroName, out PerLocationMacroDefinition rv) && ReferenceEquals(rv.SourcePath, path))
				return rv.Definition;

			var rvm = baseResolver == null ? null : baseResolver(macroName, path);
			resolver[macroName] = new PerLocationMacroDefinition() { SourcePath = path, Definition = rvm };
			return rvm;

		}

	}

	public enum ParsedTokenType
	{
		Normal = 0,
		Macro = 1,
		String = 2,
		TokenPaste = 3,
		Stringization = 4,
		VariadicArguments = 5,
		Error = 6,
		/// <summary>
		/// Parameter n is stored as 256 + n, so any Column of 256 or more marks an argument
		/// reference.
		/// </summary>
		MacroArgument = 256,
	}

	public class MacroDefinition
	{
		public readonly string Name;
		public readonly TokenInfo[] Body;
		public readonly bool IsFunctionStyle;
		public readonly bool IsVariadic;
		public readonly int FixedArgCount;

		/// <summary>
		/// A macro is function-style only when "(" immediately follows the name in the line text,
		/// so "F(x)" has a parameter list but "F (x)" is object-like. For "MAX(a,b) body", a maps
		/// to 0 and b to 1, FixedArgCount is 2, and Body is the remaining tokens.
		/// </summary>
		public MacroDefinition(List<TokenInfo> tokens)
		{
			Name = tokens[0].Value;

			int offset = 1;

			Dictionary<string, int> argumentMap = null;

			IsFunctionStyle = false;
			if (tokens[0].Line != null)
			{
				var token = tokens[0].Token;
				if (token.End < tokens[0].Line.Text.Length && tokens[0].Line.Text[token.End] == '(')
					IsFunctionStyle = true;
			}

			if (IsFunctionStyle)
			{
				argumentMap = new Dictionary<string, int>();
				if (tokens.Count < 2 || tokens[1].Value != "(")
					throw new Exception("Invalid macro argument list for " + Name);

				offset = 2;
				bool found = false;

				for (; offset < tokens.Count; offset++)
				{
					switch (tokens[offset].Value)
					{
						case ",": continue;
						case ")": found = true; break;
						case "...":
							IsVariadic = true;
							// Only the parameters named before "..." count as fixed.
							FixedArgCount = argumentMap.Count;
							break;
						default:
							if (tokens[offset].Line == null || tokens[offset].Token.Type != Lexer2.TokenType.Identifier)
								throw new Exception("Unexpected " + tokens[offset].Value + " while parsing argument list for " + Name);
							break;
					}
					if (found)
					{
						offset++;
						break;
					}
					// Reached for parameter names and "..."; commas skip it via continue.
					argumentMap[tokens[offset].Value] = argumentMap.Count;
				}
				if (!IsVariadic)
					FixedArgCount = argumentMap.Count;
				if (!found)
					throw new Exception("Could not find a closing ')' while parsing argument list for " + Name);
			}

			Body = new TokenInfo[tokens.Count - offset];
			for (int i = 0; i < Body.Length; i++)
			{
				var tk = tokens[i + offset];
				// The body's leading whitespace is cleared so an expansion takes the call site's
				// spacing instead.
				if (i == 0)
					tk.Prefix = null;
				if (tk.Value == "#")
					tk.Column = (int)ParsedTokenType.Stringization;
				else if (tk.Value == "##")
					tk.Column = (int)ParsedTokenType.TokenPaste;
				else if (tk.Value == "__VA_ARGS__")
					tk.Column = (int)ParsedTokenType.VariadicArguments;
				else
				{
					int arg;
					if (argumentMap != null && argumentMap.TryGetValue(tk.Value, out arg))
						tk.Column = (int)ParsedTokenType.MacroArgument + arg;
				}
				Body[i] = tk;
			}
		}

		/// <summary>
		/// Replaces each parameter reference with its argument tokens, and __VA_ARGS__ with the
		/// variadic list. The first substituted token takes the placeholder's spacing. A reference
		/// past the supplied arguments yields an error token.
		/// </summary>
		internal TokenInfo[] Expand(List<TokenInfo[]> args, List<TokenInfo> variadicArgs)
		{
			List<TokenInfo> body = new List<TokenInfo>();

			foreach (var bodyItem in Body)
			{
				if (bodyItem.Column >= (int)ParsedTokenType.MacroArgument)
				{
					int argIndex = bodyItem.Column - (int)ParsedTokenType.MacroArgument;
					if (argIndex >= args.Count)
						body.Add(new TokenInfo() { Column = (int)ParsedTokenType.Error, Value = "<<missing argument value>>" });
					else
					{
						if (args[argIndex].Length > 0)
						{
							args[argIndex][0].Prefix = bodyItem.Prefix;
							args[argIndex][0].IsFirstToken = bodyItem.IsFirstToken;
						}
						body.AddRange(args[argIndex]);
					}
				}
				else if (bodyItem.Column == (int)ParsedTokenType.VariadicArguments)
				{
					if (variadicArgs.Count > 0)
					{
						var first = variadicArgs[0];
						first.Prefix = bodyItem.Prefix;
						first.IsFirstToken = bodyItem.IsFirstToken;
						variadicArgs[0] = first;
					}
					body.AddRange(variadicArgs);
				}
				else
					body.Add(bodyItem);
			}
			return body.ToArray();
		}
	}
}
