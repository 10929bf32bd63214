using System;
using System.Collections.Generic;
using System.Linq;
using Dravidor.PropertyEngine;

/// <summary>
/// The line reader shared by the rule-definition parsers. It splits the text into indented lines,
/// drops blank lines and '#' comments, expands variables, and keeps only the lines whose
/// conditions hold for the given keywords:
///     %if KEYWORD1|!KEYWORD2      (any alternative holds; '!' negates)
///     %else
///     %endif
/// Errors are collected in h rather than thrown, so one bad line does not stop the rest.
/// </summary>
public abstract class ParserBase
{
	readonly HashSet<string> _Keywords;
	readonly BSPEngine.IVariableExpander _Expander;
	readonly bool _RequireConditionalIndentation;

	public readonly List<ParserSetting> h = new List<ParserSetting>();

	protected ParserBase(HashSet<string> keywords, BSPEngine.IVariableExpander expander, bool requireConditionalIndentation)
	{
		_Keywords = keywords ?? new HashSet<string>();
		_Expander = expander;
		_RequireConditionalIndentation = requireConditionalIndentation;
	}

	protected void m(string message, TargetBacktraceEntry location)
	{
		h.Add(new ParserSetting(message, location));
	}

	/// <summary>
	/// Splits "key&lt;separator&gt;value" at the first separator and trims both halves; without
	/// the separator the key is keyIfMissing and the value null.
	/// </summary>
	public static KeyValuePair<string, string> c(string text, char separator, string keyIfMissing = null)
	{
		var kv = KeyValueSplitter.SplitAtNearestSeparator(text, separator, keyIfMissing, null);
		return new KeyValuePair<string, string>(kv.Key?.Trim(), kv.Value?.Trim());
	}

	/// <summary>
	/// A tab is one level; spaces count one level per 4 (a partial group is a level of its own).
	/// </summary>
	static int MeasureIndentation(string line, out int length)
	{
		int tabs = 0, spaces = 0;
		for (length = 0; length < line.Length; length++)
		{
			if (line[length] == '\t')
				tabs++;
			else if (line[length] == ' ')
				spaces++;
			else
				break;
		}
		return tabs + (spaces + 3) / 4;
	}

	bool EvaluateCondition(string condition)
	{
		foreach (var alternative in condition.Split('|').Select(a => a.Trim()).Where(a => a != ""))
		{
			if (alternative.StartsWith("!"))
			{
				if (!_Keywords.Contains(alternative.Substring(1).Trim()))
					return true;
			}
			else if (_Keywords.Contains(alternative))
				return true;
		}
		return false;
	}

	/// <summary>
	/// One meaningful line of a rule definition: its indentation level (a), where it stands (b)
	/// and its text without the indentation (c).
	/// </summary>
	public struct SourceLine
	{
		public int a;
		public TargetBacktraceEntry b;
		public string c;

		public SourceLine(int indentation, TargetBacktraceEntry location, string content)
		{
			a = indentation;
			b = location;
			c = content;
		}

		public override string ToString() => new string('\t', a) + c;
	}

	class ConditionalBlock
	{
		public bool ParentActive, Condition, InElse;
		public int Indentation;
		public TargetBacktraceEntry Location;

		public bool Active => ParentActive && (InElse ? !Condition : Condition);
	}

	/// <summary>
	/// Returns the lines that stay after the conditions are applied. Lines starting with '%' other
	/// than the conditional directives are handed on for the parser to report. When conditional
	/// lines must be indented, a line under a directive has to stand deeper than it and loses one
	/// level.
	/// </summary>
	protected SourceLine[] b(string text)
	{
		var result = new List<SourceLine>();
		var blocks = new Stack<ConditionalBlock>();
		var rawLines = (text ?? "").Split('\n');

		for (int i = 0; i < rawLines.Length; i++)
		{
			string line = rawLines[i].TrimEnd('\r', ' ', '\t');
			int indentation = MeasureIndentation(line, out int length);
			string content = line.Substring(length);
			var location = new TargetBacktraceEntry { LineNumber = i + 1 };

			if (content == "" || content.StartsWith("#"))
				continue;

			bool active = blocks.Count == 0 || blocks.Peek().Active;

			if (content.StartsWith("%"))
			{
				var directive = c(content.Substring(1), ' ', content.Substring(1));
				switch (directive.Key)
				{
					case "if":
						if (directive.Value == null)
							m("Missing condition", location);
						blocks.Push(new ConditionalBlock { ParentActive = active, Condition = EvaluateCondition(directive.Value ?? ""), Indentation = indentation, Location = location });
						continue;
					case "else":
						if (blocks.Count == 0 || blocks.Peek().InElse)
							m("Unexpected %else", location);
						else
							blocks.Peek().InElse = true;
						continue;
					case "endif":
						if (blocks.Count == 0)
							m("Unexpected %endif", location);
						else
							blocks.Pop();
						continue;
				}
			}

			if (!active)
				continue;

			if (_RequireConditionalIndentation && blocks.Count > 0)
			{
				if (indentation <= blocks.Peek().Indentation)
				{
					m("Conditional lines should be indented", location);
					continue;
				}
				indentation -= blocks.Count;
			}

			if (_Expander != null)
				content = _Expander.ExpandVariables(content);

			result.Add(new SourceLine(indentation, location, content));
		}

		foreach (var block in blocks)
			m("Missing %endif", block.Location);

		return result.ToArray();
	}
}
