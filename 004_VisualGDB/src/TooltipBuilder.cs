using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

/// <summary>
/// Makes the text of a code tooltip from what the engine returned for a symbol (TooltipData): the
/// comment lines before the declaration, the declaration and the comment lines after it, each part
/// cut to the lengths of the completion settings (a negative limit means no limit).
/// </summary>
public class TooltipBuilder
{
	readonly int _MaxLineLength;
	readonly int _MaxPrecedingCommentLines;
	readonly int _MaxFollowingCommentLines;
	readonly int _MaxDeclarationLines;
	readonly bool _CondenseFunctionSummaries;

	public TooltipBuilder(int maxLineLength, int maxPrecedingCommentLines, int maxFollowingCommentLines, int maxDeclarationLines, bool condenseFunctionSummaries)
	{
		_MaxLineLength = maxLineLength;
		_MaxPrecedingCommentLines = maxPrecedingCommentLines;
		_MaxFollowingCommentLines = maxFollowingCommentLines;
		_MaxDeclarationLines = maxDeclarationLines;
		_CondenseFunctionSummaries = condenseFunctionSummaries;
	}

	/// <summary>
	/// The declaration goes first and the comments after it. A compact tip holds the declaration
	/// only; without showDeclaration a tip that has comments holds only them. Structured comments
	/// lose their comment markers and @-commands. Null when the engine returned no text.
	/// </summary>
	public TooltipResult Build(TooltipData data, int priority, bool compact, bool parseStructuredComments, bool showDeclaration)
	{
		string[] lines = data?.Lines?.Select(l => l.TrimEnd()).ToArray();
		if (lines == null || lines.All(l => l == ""))
			return null;

		int first = 0;
		while (first < lines.Length && (lines[first] == "" || IsComment(lines[first])))
			first++;
		int last = lines.Length;
		while (last > first && (lines[last - 1] == "" || IsComment(lines[last - 1])))
			last--;

		List<string> preceding = Limit(lines.Take(first).Where(l => l != ""), _MaxPrecedingCommentLines, true);
		List<string> declaration = Limit(lines.Skip(first).Take(last - first), _MaxDeclarationLines, false);
		List<string> following = Limit(lines.Skip(last).Where(l => l != ""), _MaxFollowingCommentLines, false);

		if (_CondenseFunctionSummaries && declaration.Count > 1)
			declaration = new List<string> { Regex.Replace(string.Join(" ", declaration), @"\s+", " ").Trim() };

		var result = new TooltipResult();
		List<string> comments = preceding.Concat(following).ToList();
		if (parseStructuredComments)
			comments = comments.Select(StripCommentMarkers).Where(l => l != "").ToList();

		if (compact || showDeclaration || comments.Count == 0)
			result.Lines.AddRange(declaration.Select(Shorten));
		if (!compact)
			result.Lines.AddRange(comments.Select(Shorten));
		return result.Lines.Count == 0 ? null : result;
	}

	static bool IsComment(string line)
	{
		string text = line.TrimStart();
		return text.StartsWith("//") || text.StartsWith("/*") || text.StartsWith("*");
	}

	static List<string> Limit(IEnumerable<string> lines, int max, bool keepLast)
	{
		List<string> list = lines.ToList();
		if (max < 0 || list.Count <= max)
			return list;
		return keepLast ? list.Skip(list.Count - max).ToList() : list.Take(max).ToList();
	}

	/// <summary>
	/// "/// @brief Adds two values." becomes "Adds two values."; "@param a first value" becomes
	/// "a: first value".
	/// </summary>
	static string StripCommentMarkers(string line)
	{
		string text = Regex.Replace(line.Trim(), @"^(/{2,}!?|/\*+!?|\*+/?|\*)", "").Trim();
		if (text.EndsWith("*/"))
			text = text.Substring(0, text.Length - 2).Trim();
		Match param = Regex.Match(text, @"^[@\\]param(\[\w+\])?\s+(\w+)\s*(.*)$");
		if (param.Success)
			return param.Groups[2].Value + ": " + param.Groups[3].Value;
		return Regex.Replace(text, @"^[@\\](brief|details|short)\s*", "");
	}

	string Shorten(string line)
	{
		if (_MaxLineLength <= 0 || line.Length <= _MaxLineLength)
			return line;
		return line.Substring(0, _MaxLineLength) + "...";
	}

	/// <summary>
	/// The lines of a tooltip; several tips (one per overload or entity) can be joined into one.
	/// </summary>
	public class TooltipResult
	{
		public readonly List<string> Lines = new List<string>();

		public static TooltipResult FromText(string text)
		{
			var result = new TooltipResult();
			result.Lines.AddRange((text ?? "").Replace("\r", "").Split('\n'));
			return result;
		}

		/// <summary>
		/// The other tip's lines follow this one's after an empty line.
		/// </summary>
		public void Append(TooltipResult other)
		{
			if (other == null || other.Lines.Count == 0)
				return;
			if (Lines.Count != 0)
				Lines.Add("");
			Lines.AddRange(other.Lines);
		}

		/// <summary>
		/// Keeps the first maxLines lines and marks the cut with "..."; 0 or less keeps all.
		/// </summary>
		public void LimitLines(int maxLines)
		{
			if (maxLines <= 0 || Lines.Count <= maxLines)
				return;
			Lines.RemoveRange(maxLines, Lines.Count - maxLines);
			Lines.Add("...");
		}

		public override string ToString() => string.Join("\r\n", Lines);
	}
}
