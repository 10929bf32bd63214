using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

/// <summary>
/// One argument of a CMake command: its value and the text that writes it, and the line it was
/// read from (-1 for an argument made by an edit). Holds the command parser and writer.
/// </summary>
public abstract class CMakeArgument
{
	/// <summary>
	/// The value (quotes and bracket markers removed, escapes kept as written).
	/// </summary>
	public string Text { get; protected set; }

	/// <summary>
	/// The argument as it stands in the file.
	/// </summary>
	public string RawText { get; protected set; }

	public int Line { get; protected set; } = -1;

	public override string ToString() => RawText;

	public class CMakeArgumentValue : CMakeArgument
	{
		/// <summary>
		/// An argument with the given value; with quoteIfNeeded, a value that would not stand as
		/// one unquoted argument (empty, with spaces, parentheses, ';', '#', quotes or '\') is
		/// written quoted.
		/// </summary>
		public CMakeArgumentValue(string value, bool quoteIfNeeded)
		{
			Text = value ?? "";
			RawText = quoteIfNeeded && NeedsQuotes(Text) ? Quote(Text) : Text;
		}

		internal CMakeArgumentValue(string value, string rawText, int line)
		{
			Text = value;
			RawText = rawText;
			Line = line;
		}

		static bool NeedsQuotes(string value)
		{
			if (value.Length == 0)
				return true;
			foreach (char c in value)
				if (char.IsWhiteSpace(c) || c == '(' || c == ')' || c == ';' || c == '#' || c == '"' || c == '\\')
					return true;
			return false;
		}

		// Variable references stay as written; only quotes and backslashes are escaped.
		static string Quote(string value) => "\"" + value.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
	}

	/// <summary>
	/// A comment inside a command's parentheses: the number of arguments before it, and whether
	/// it stood on a line of its own (else it ended the line of the argument before it).
	/// </summary>
	public class Comment
	{
		public int ArgumentsBefore;
		public bool OwnLine;
		public string Text;
	}

	/// <summary>
	/// A command invocation: name(arguments), with the lines it spans.
	/// </summary>
	public class CMakeCommand
	{
		public string Name;
		public List<CMakeArgument> Arguments = new List<CMakeArgument>();
		public List<Comment> Comments = new List<Comment>();
		public int StartLine;
		public int EndLine;
		/// <summary>
		/// The text before the name on the first line, the space between the name and '(', and
		/// the text after ')' on the last line.
		/// </summary>
		public string Indent = "", NameSpacing = "", Suffix = "";
		/// <summary>
		/// The text before ')' on its line when it stands alone there; otherwise null.
		/// </summary>
		public string ClosingIndent;
		string[] _OriginalLines;

		public string GetOriginalText() => _OriginalLines == null ? null : string.Join("\n", _OriginalLines);

		public void WriteTo(StatementWriter writer)
		{
			writer.Write(this);
		}

		public override string ToString() => Name + "(" + string.Join(" ", Arguments.Select(x => x.RawText)) + ")";

		internal void SetOriginalLines(string[] lines)
		{
			_OriginalLines = lines;
		}
	}

	/// <summary>
	/// Parses the command invocations of a CMake file. Lines are numbered from firstLine.
	/// Throws on text that is not valid CMake (an unclosed '(' or quote, text that is no command).
	/// </summary>
	public static List<CMakeCommand> ParseCommands(string[] lines, int firstLine = 0)
	{
		return new Parser(lines, firstLine).Parse();
	}

	class Parser
	{
		readonly string[] _Lines;
		readonly int _FirstLine;
		int _Line, _Column;

		public Parser(string[] lines, int firstLine)
		{
			_Lines = lines;
			_FirstLine = firstLine;
		}

		bool AtEnd => _Line >= _Lines.Length;
		char Current => _Column < _Lines[_Line].Length ? _Lines[_Line][_Column] : '\n';

		void Next()
		{
			if (_Column < _Lines[_Line].Length)
				_Column++;
			else
			{
				_Line++;
				_Column = 0;
			}
		}

		Exception Error(string message) => new Exception($"CMake syntax error at line {_Line + _FirstLine + 1}, column {_Column + 1}: {message}");

		void SkipSpaces()
		{
			while (!AtEnd && Current != '\n' && char.IsWhiteSpace(Current))
				Next();
		}

		/// <summary>
		/// Returns the length of the '=' run of a bracket opening "[==[" at the current position,
		/// or -1 when none starts there.
		/// </summary>
		int BracketLevel()
		{
			string line = _Lines[_Line];
			if (_Column >= line.Length || line[_Column] != '[')
				return -1;
			int i = _Column + 1;
			while (i < line.Length && line[i] == '=')
				i++;
			return i < line.Length && line[i] == '[' ? i - _Column - 1 : -1;
		}

		/// <summary>
		/// Reads a bracket text starting at '[' and returns the text between the brackets.
		/// </summary>
		string ReadBracket(int level, StringBuilder raw)
		{
			string close = "]" + new string('=', level) + "]";
			for (int i = 0; i < level + 2; i++)
			{
				raw.Append(Current);
				Next();
			}
			var value = new StringBuilder();
			while (true)
			{
				if (AtEnd)
					throw Error("unterminated bracket text");
				string line = _Lines[_Line];
				if (string.CompareOrdinal(line, _Column, close, 0, close.Length) == 0)
				{
					raw.Append(close);
					_Column += close.Length;
					return value.ToString();
				}
				raw.Append(Current);
				value.Append(Current);
				Next();
			}
		}

		string ReadComment()
		{
			var raw = new StringBuilder("#");
			Next();
			int level = BracketLevel();
			if (level >= 0)
			{
				ReadBracket(level, raw);
				return raw.ToString();
			}
			while (!AtEnd && Current != '\n')
			{
				raw.Append(Current);
				Next();
			}
			return raw.ToString();
		}

		public List<CMakeCommand> Parse()
		{
			var result = new List<CMakeCommand>();
			while (!AtEnd)
			{
				SkipSpaces();
				if (AtEnd)
					break;
				char c = Current;
				if (c == '\n')
					Next();
				else if (c == '#')
					ReadComment();
				else if (char.IsLetter(c) || c == '_')
					result.Add(ParseCommand());
				else
					throw Error("expected a command name");
			}
			return result;
		}

		CMakeCommand ParseCommand()
		{
			var command = new CMakeCommand { StartLine = _Line + _FirstLine, Indent = _Lines[_Line].Substring(0, _Column) };
			int startLine = _Line;
			var name = new StringBuilder();
			while (!AtEnd && (char.IsLetterOrDigit(Current) || Current == '_'))
			{
				name.Append(Current);
				Next();
			}
			command.Name = name.ToString();
			int spaceStart = _Column;
			SkipSpaces();
			command.NameSpacing = _Lines[_Line].Substring(spaceStart, _Column - spaceStart);
			if (AtEnd || Current != '(')
				throw Error("expected '(' after " + command.Name);
			Next();

			int depth = 0;
			int lastArgumentLine = -1;
			while (true)
			{
				if (AtEnd)
					throw Error("missing ')' of " + command.Name);
				char c = Current;
				if (c == '\n')
				{
					Next();
					continue;
				}
				if (char.IsWhiteSpace(c))
				{
					SkipSpaces();
					continue;
				}
				if (c == '#')
				{
					bool ownLine = _Lines[_Line].Substring(0, _Column).Trim().Length == 0 && lastArgumentLine != _Line;
					command.Comments.Add(new Comment { ArgumentsBefore = command.Arguments.Count, OwnLine = ownLine, Text = ReadComment() });
					continue;
				}
				if (c == ')' && depth == 0)
				{
					string before = _Lines[_Line].Substring(0, _Column);
					if (_Line != startLine && before.Trim().Length == 0)
						command.ClosingIndent = before;
					Next();
					break;
				}

				int line = _Line + _FirstLine;
				lastArgumentLine = _Line;
				if (c == '(' || c == ')')
				{
					depth += c == '(' ? 1 : -1;
					command.Arguments.Add(new CMakeArgumentValue(c.ToString(), c.ToString(), line));
					Next();
				}
				else if (c == '"')
					command.Arguments.Add(ReadQuoted(line));
				else if (BracketLevel() >= 0)
				{
					var raw = new StringBuilder();
					string value = ReadBracket(BracketLevel(), raw);
					command.Arguments.Add(new CMakeArgumentValue(value, raw.ToString(), line));
				}
				else
					command.Arguments.Add(ReadUnquoted(line));
			}

			command.EndLine = _Line + _FirstLine;
			command.Suffix = _Lines[_Line].Substring(_Column);
			// The rest of the last line belongs to the command only when it is a comment.
			if (command.Suffix.Trim().Length != 0 && !command.Suffix.TrimStart().StartsWith("#"))
				throw Error("expected a new line after " + command.Name + "()");
			command.SetOriginalLines(_Lines.Skip(startLine).Take(_Line - startLine + 1).ToArray());
			_Line++;
			_Column = 0;
			return command;
		}

		CMakeArgument ReadQuoted(int line)
		{
			var raw = new StringBuilder("\"");
			var value = new StringBuilder();
			Next();
			while (true)
			{
				if (AtEnd)
					throw Error("unterminated quoted argument");
				char c = Current;
				Next();
				raw.Append(c);
				if (c == '"')
					break;
				if (c == '\\' && !AtEnd)
				{
					c = Current;
					Next();
					raw.Append(c);
					// Only the escaped quote and backslash lose their backslash in the value.
					if (c != '"' && c != '\\')
						value.Append('\\');
				}
				value.Append(c);
			}
			return new CMakeArgumentValue(value.ToString(), raw.ToString(), line);
		}

		/// <summary>
		/// The length of a $(NAME) reference at the current position, or 0 when none starts there.
		/// </summary>
		int MakeVariableLength()
		{
			string text = _Lines[_Line];
			int i = _Column + 1;
			if (i >= text.Length || text[i] != '(')
				return 0;
			i++;
			while (i < text.Length && (char.IsLetterOrDigit(text[i]) || text[i] == '_'))
				i++;
			return i < text.Length && text[i] == ')' ? i - _Column + 1 : 0;
		}

		CMakeArgument ReadUnquoted(int line)
		{
			var raw = new StringBuilder();
			while (!AtEnd)
			{
				char c = Current;
				if (c == '\n' || char.IsWhiteSpace(c) || c == '(' || c == ')' || c == '#')
					break;
				if (c == '"')
				{
					// A quoted part inside an unquoted argument (a"b c"d) stays part of it.
					raw.Append(ReadQuoted(line).RawText);
					continue;
				}
				if (c == '$' && MakeVariableLength() > 0)
				{
					// A make-style reference $(NAME) is part of the argument, not a nested group.
					int length = MakeVariableLength();
					raw.Append(_Lines[_Line], _Column, length);
					_Column += length;
					continue;
				}
				raw.Append(c);
				Next();
				if (c == '\\' && !AtEnd && Current != '\n')
				{
					raw.Append(Current);
					Next();
				}
			}
			return new CMakeArgumentValue(raw.ToString(), raw.ToString(), line);
		}
	}

	/// <summary>
	/// Writes a command in the layout of the statement it replaces: one line stays one line;
	/// several lines keep the number of arguments on the first line, the indent and the number
	/// of arguments per line of the others, the comments between them and the place of ')'.
	/// The text after ')' on the last line is kept.
	/// </summary>
	public class StatementWriter
	{
		readonly CMakeCommand _Original;
		readonly int _FirstLineArguments;
		readonly int _ArgumentsPerLine;
		readonly string _ContinuationIndent;
		readonly List<string> _Lines = new List<string>();

		public StatementWriter(string originalText)
		{
			_Original = originalText == null ? null : ParseCommands(originalText.Split('\n').Select(x => x.TrimEnd('\r')).ToArray()).FirstOrDefault();
			if (_Original == null || _Original.StartLine == _Original.EndLine)
				return;

			var argumentsByLine = _Original.Arguments.GroupBy(x => x.Line).ToArray();
			_FirstLineArguments = _Original.Arguments.Count(x => x.Line == _Original.StartLine);
			var continuation = argumentsByLine.Where(x => x.Key != _Original.StartLine).ToArray();
			_ArgumentsPerLine = continuation.Length == 0 ? 1 : continuation.Max(x => x.Count());
			string[] originalLines = originalText.Split('\n');
			string firstContinuation = continuation.Length == 0 ? null : originalLines[continuation[0].Key - _Original.StartLine];
			_ContinuationIndent = firstContinuation == null ? _Original.Indent + "\t" : firstContinuation.Substring(0, firstContinuation.Length - firstContinuation.TrimStart().Length);
		}

		public void Write(CMakeCommand command)
		{
			_Lines.Clear();
			string indent = _Original?.Indent ?? command.Indent ?? "";
			string head = indent + command.Name + (_Original?.NameSpacing ?? "") + "(";
			string suffix = _Original?.Suffix ?? "";
			var comments = command.Comments;

			if (_Original == null || (_Original.StartLine == _Original.EndLine && comments.Count == 0))
			{
				_Lines.Add(head + string.Join(" ", command.Arguments.Select(x => x.RawText)) + ")" + suffix);
				return;
			}

			var line = new StringBuilder(head);
			bool lineHasArguments = false;
			int onLine = 0;
			int perLine = _FirstLineArguments;
			for (int i = 0; i <= command.Arguments.Count; i++)
			{
				foreach (var comment in comments.Where(x => x.ArgumentsBefore == i || (i == command.Arguments.Count && x.ArgumentsBefore > i)))
				{
					if (comment.OwnLine)
					{
						FlushLine(line, ref lineHasArguments);
						line.Append(_ContinuationIndent + comment.Text);
						FlushLine(line, ref lineHasArguments, true);
						onLine = 0;
						perLine = _ArgumentsPerLine;
					}
					else
					{
						line.Append((lineHasArguments ? " " : "") + comment.Text);
						FlushLine(line, ref lineHasArguments, true);
						onLine = 0;
						perLine = _ArgumentsPerLine;
					}
				}
				if (i == command.Arguments.Count)
					break;

				// With no argument on the first line, the first one already starts a new line.
				if (onLine >= perLine)
				{
					FlushLine(line, ref lineHasArguments);
					onLine = 0;
					perLine = _ArgumentsPerLine;
				}
				if (line.Length == 0)
					line.Append(_ContinuationIndent);
				else if (lineHasArguments)
					line.Append(' ');
				line.Append(command.Arguments[i].RawText);
				lineHasArguments = true;
				onLine++;
			}

			if (_Original.ClosingIndent != null)
			{
				FlushLine(line, ref lineHasArguments);
				line.Append(_Original.ClosingIndent);
			}
			else if (line.Length == 0)
				line.Append(_ContinuationIndent.Length > 0 ? _ContinuationIndent : indent);
			line.Append(")" + suffix);
			_Lines.Add(line.ToString());
		}

		void FlushLine(StringBuilder line, ref bool lineHasArguments, bool force = false)
		{
			if (line.Length > 0 || force)
				_Lines.Add(line.ToString());
			line.Clear();
			lineHasArguments = false;
		}

		public string[] GetLines() => _Lines.ToArray();
	}
}
