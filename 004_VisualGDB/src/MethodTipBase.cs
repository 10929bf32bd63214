using System;
using System.Collections.Generic;
using ZalmeZa.Editor.Coordinates;

/// <summary>
/// A signature tip over the overloads that the code sense found for a call (SymbolQuery): the
/// bracket that opens the call's arguments, found in the text before the position the tip was
/// asked for, and the argument the caret is in. The tip stays valid while the caret stays inside
/// the brackets of that call (IsValidFor); the language service then keeps it instead of asking
/// again.
/// </summary>
public class MethodTipBase
{
	public enum BracketType
	{
		Round,
		Angle,
	}

	public struct BracketPosition
	{
		public int Line;
		public int Offset;
	}

	protected readonly SymbolQuery.Overload[] Signatures;

	/// <summary>
	/// Where the call's argument list opens; Line is -1 when no open bracket precedes the position.
	/// </summary>
	public readonly BracketPosition OpenBracket;

	public readonly BracketType BracketKind;

	/// <summary>
	/// The zero-based argument that the caret was last found in.
	/// </summary>
	public int CurrentIndex { get; private set; }

	public MethodTipBase(SymbolQuery query, string text, SourceCoordinates location)
	{
		Signatures = query.Overloads;
		OpenBracket = new BracketPosition { Line = -1, Offset = -1 };

		var lines = SplitLines(text);
		// Backwards from the position to the first bracket that nothing after it closes. For
		// `f(a, g(b), c` the bracket after `f` is found, not the one after `g`.
		int depth = 0;
		for (int line = Math.Min(location.Line, lines.Length - 1); line >= 0 && OpenBracket.Line < 0; line--)
		{
			string lineText = lines[line];
			int start = line == location.Line ? Math.Min(location.CharOffset, lineText.Length) - 1 : lineText.Length - 1;
			for (int i = start; i >= 0; i--)
			{
				char ch = lineText[i];
				if (ch == ')' || ch == ']' || ch == '}')
					depth++;
				else if (ch == '(' || ch == '[' || ch == '{')
				{
					if (depth > 0)
						depth--;
					else if (ch == '(')
					{
						OpenBracket = new BracketPosition { Line = line, Offset = i };
						BracketKind = BracketType.Round;
						break;
					}
					else
						return;
				}
				else if (ch == '<' && depth == 0 && i > 0 && IsIdentifierChar(lineText[i - 1]))
				{
					OpenBracket = new BracketPosition { Line = line, Offset = i };
					BracketKind = BracketType.Angle;
					break;
				}
				else if (ch == ';' && depth == 0)
					return;
			}
		}

		MatchArgument(location.Line, location.CharOffset, text, null);
	}

	static string[] SplitLines(string text) => (text ?? "").Replace("\r", "").Split('\n');

	static bool IsIdentifierChar(char ch) => char.IsLetterOrDigit(ch) || ch == '_';

	/// <summary>
	/// Finds the argument that (line, column) of text is in, counting the separators outside
	/// nested brackets and literals after the open bracket; they are added to separators when it is
	/// given. False when the position is not inside this call's brackets (before the bracket, or
	/// after the bracket that closes it).
	/// </summary>
	public bool MatchArgument(int line, int column, string text, List<SourceCoordinates> separators)
	{
		if (OpenBracket.Line < 0 || line < OpenBracket.Line || (line == OpenBracket.Line && column <= OpenBracket.Offset))
			return false;

		char close = BracketKind == BracketType.Angle ? '>' : ')';
		var lines = SplitLines(text);
		int depth = 0;
		int index = 0;
		char quote = '\0';
		for (int l = OpenBracket.Line; l <= line && l < lines.Length; l++)
		{
			string lineText = lines[l];
			int from = l == OpenBracket.Line ? OpenBracket.Offset + 1 : 0;
			int to = l == line ? Math.Min(column, lineText.Length) : lineText.Length;
			for (int i = from; i < to; i++)
			{
				char ch = lineText[i];
				if (quote != '\0')
				{
					if (ch == '\\')
						i++;
					else if (ch == quote)
						quote = '\0';
				}
				else if (ch == '"' || ch == '\'')
					quote = ch;
				else if (ch == '(' || ch == '[' || ch == '{' || (ch == '<' && BracketKind == BracketType.Angle))
					depth++;
				else if (depth > 0 && (ch == ')' || ch == ']' || ch == '}' || (ch == '>' && BracketKind == BracketType.Angle)))
					depth--;
				else if (ch == close)
					return false;
				else if (ch == ',' && depth == 0)
				{
					index++;
					separators?.Add(new SourceCoordinates(l, i));
				}
			}
		}

		CurrentIndex = index;
		return true;
	}

	public bool IsValidFor(int line, int column, string text) => MatchArgument(line, column, text, null);

	public int GetItemCount() => Signatures?.Length ?? 0;

	public MethodOverload[] GetItems()
	{
		var result = new MethodOverload[GetItemCount()];
		for (int i = 0; i < result.Length; i++)
		{
			var signature = Signatures[i];
			result[i] = new MethodOverload
			{
				Name = signature.Name,
				Description = signature.Comment == null ? null : string.Concat(Array.ConvertAll(signature.Comment, c => c.ToString())).Trim(),
				ReturnType = signature.ReturnType,
				Parameters = Array.ConvertAll(signature.Parameters ?? new SymbolQuery.Parameter[0], p => new MethodOverload.OverloadParameter
				{
					Name = p.Name,
					Display = string.IsNullOrEmpty(p.Name) ? p.Type : p.Type + " " + p.Name,
				}),
			};
		}
		return result;
	}

	public DelimiterOptions GetDeclarationSource()
	{
		var position = new SourceCoordinates(OpenBracket.Line, OpenBracket.Offset);
		return BracketKind == BracketType.Angle ? new DelimiterOptions { OpenBracket = '<', CloseBracket = '>', Position = position } : new DelimiterOptions { OpenBracket = '(', CloseBracket = ')', Position = position };
	}
}
