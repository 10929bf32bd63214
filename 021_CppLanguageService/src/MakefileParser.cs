/*
 * Parses Makefiles for the editor. For each request it works out the variable prefix at the caret,
 * and only when one exists does it read the buffer and its include chain for variable names. When
 * highlighters are requested it pairs brackets across lines. For Check requests it builds
 * collapsible regions for multi-line comment blocks and for rules followed by tab-prefixed recipe
 * lines. Everything is returned in a ParseResult that wraps a MakefileCompletionSource.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Dravidor.LanguageServices;
using Dravidor.LanguageServices.Interfaces;
using ZalmeZa.Editor.Coordinates;

internal class MakefileParser : IParser
{
	private readonly MakefileLanguageService m_Service;

	public MakefileParser(MakefileLanguageService service)
	{
		m_Service = service;
	}

	/// <summary>
	/// Only the text before the caret and its last '$' are examined. A caret right after '$' gives
	/// "". "$(" followed by a name gives that name, as in "$(CC" giving "CC". A '$' followed by
	/// anything but '(' gives null, and so does a line with no '$'.
	/// </summary>
	public string GetVariablePrefix(string line, int index, out bool isExpression)
	{
		isExpression = false;

		if (index > line.Length)
			return null;
		string prefix = line.Substring(0, index);
		int varStart = prefix.LastIndexOf("$");
		if (varStart >= 0)
		{
			if (varStart + "$".Length == prefix.Length)
				return "";

			if (prefix[varStart + "$".Length] == '(')
				varStart += "$".Length + 1;
			else
				return null;

			for (int i = varStart; i < prefix.Length; i++)
			{
				// Letters, digits and underscores form the name; any other character after "$("
				// gives an empty prefix, not null, so completion is still offered with no filter.
				// Example: "$(A_B" gives "A_B", "$(A) " gives "".
				if (!char.IsLetterOrDigit(prefix[i]) && prefix[i] != '_')
					return "";
			}
			isExpression = true;
			return prefix.Substring(varStart);
		}
		return null;
	}

	protected MakefileCompletionSource.MakefileFileInfo ParseFile(string fileName, Dictionary<string, bool> scannedFiles)
	{
		if (!File.Exists(fileName))
			return null;
		var lines = File.ReadAllLines(fileName);
		return ParseLines(fileName, lines, scannedFiles);
	}

	/// <summary>
	/// The file name is recorded before parsing, so a file reached a second time, including through
	/// an include cycle, returns null and is skipped. Continued lines are joined, and the loop
	/// index moves to the last physical line of each joined line.
	/// </summary>
	protected MakefileCompletionSource.MakefileFileInfo ParseLines(string fileName, string[] lines, Dictionary<string, bool> scannedFiles)
	{
		if (scannedFiles.ContainsKey(fileName))
			return null;
		scannedFiles.Add(fileName, true);

		var result = new MakefileCompletionSource.MakefileFileInfo();
		result.includes = new List<MakefileCompletionSource.MakefileFileInfo>();

		var knownMakefileVariables = new Dictionary<string, bool>();

		for (int i = 0; i < lines.Length; i++)
		{
			string line;
			i = MakefileDocument.MakefileLine.JoinContinuedLines(i, ref lines, out line);

			MakefileDocument.DirectiveKind kind;
			if (MakefileDocument.VariableLine.IsAssignment(line))
			{
				var variable = new MakefileDocument.VariableLine(line, i, i);
				knownMakefileVariables[variable.Name] = true;
			}
			else if (MakefileDocument.DirectiveLine.TryParseDirective(line, out kind))
			{
				if (kind == MakefileDocument.DirectiveKind.Include || kind == MakefileDocument.DirectiveKind.IncludeOptional || kind == MakefileDocument.DirectiveKind.SInclude)
				{
					try
					{
						var directive = new MakefileDocument.DirectiveLine(line, i, i);
						string argument = directive.GetArgument();
						if (string.IsNullOrEmpty(argument))
							continue;

						// The include argument is split on spaces. Relative paths are resolved
						// against the including file's directory, missing files yield null, and
						// any exception drops the rest of that directive.
						foreach (string file in argument.Split(new[] { " " }, StringSplitOptions.RemoveEmptyEntries))
						{
							string subFile = file;
							if (!Path.IsPathRooted(subFile))
								subFile = Path.Combine(Path.GetDirectoryName(fileName), subFile);

							var toCheck = ParseFile(subFile, scannedFiles);
							if (toCheck != null)
								result.includes.Add(toCheck);
						}
					}
					catch
					{
					}
				}
			}
		}

		result.variables = new List<string>(knownMakefileVariables.Keys);
		return result;
	}

	public ParseResult Parse(IParseRequest parameters, bool withHighlighters)
	{
		var completions = new MakefileCompletionSource(m_Service);
		var result = new ParseResult(completions);
		var scopes = withHighlighters ? new List<ScopeInfo>() : null;
		if (parameters.Reason == ParseReasonWrapper.Check)
			result.Diagnostics = new List<OutlineNode>();

		// The text is split only on "\n", so each line may still end in '\r'. The caret's line
		// number indexes straight into this array.
		string[] lines = parameters.Input.Text.Split(new[] { "\n" }, StringSplitOptions.None);

		completions.prefix = GetVariablePrefix(lines[parameters.Input.Caret.Line], parameters.Input.Caret.CharOffset, out completions.isBareVariable);
		if (completions.prefix != null)
		{
			var scannedFiles = new Dictionary<string, bool>();
			completions.root = ParseLines(parameters.Input.FileName, lines, scannedFiles);
		}

		if (withHighlighters)
		{
			// Any opener pairs with the next closer regardless of bracket kind. A closer with no
			// open bracket is ignored, and comment or blank lines are skipped entirely.
			var openBraces = new Stack<SourceRange>();
			char[] braceChars = new[] { '[', ']', '(', ')', '{', '}' };
			for (int i = 0; i < lines.Length; i++)
			{
				if (!MakefileDocument.CommentLine.IsCommentOrBlank(lines[i]))
				{
					int j = 0;
					// IndexOfAny resumes at j, and j++ after each match moves past the bracket
					// just handled.
					while (j < lines[i].Length && (j = lines[i].IndexOfAny(braceChars, j)) >= 0)
					{
						switch (lines[i][j])
						{
							case '(':
							case '[':
							case '{':
								openBraces.Push(SourceRange.MakeSingleLine(i, j, j + 1));
								break;
							case ')':
							case ']':
							case '}':
								if (openBraces.Count > 0)
									scopes.Add(new ScopeInfo(new[] { openBraces.Pop(), SourceRange.MakeSingleLine(i, j, j + 1) }));
								break;
						}
						j++;
					}
				}
			}
		}

		if (parameters.Reason == ParseReasonWrapper.Check)
		{
			// length_present tells whether a region is open. A blank line (null comment) or a
			// non-comment line closes the comment block, which is emitted only if it spans more
			// than one line.
			OutlineNode rule = default(OutlineNode);
			OutlineNode comment = default(OutlineNode);

			for (int i = 0; i < lines.Length; i++)
			{
				int i0 = i;
				string line;
				i = MakefileDocument.MakefileLine.JoinContinuedLines(i, ref lines, out line);

				if (MakefileDocument.CommentLine.IsCommentOrBlank(line))
				{
					if (new MakefileDocument.CommentLine(line, i0, i).comment == null)
					{
						if (comment.length_present)
						{
							if (comment.source_range.ExclusiveEnd.Line > comment.source_range.InclusiveStart.Line)
							{
								result.Diagnostics.Add(comment);
								comment = default(OutlineNode);
							}
							else
								comment = default(OutlineNode);
						}
					}
					else if (!comment.length_present)
					{
						comment = new OutlineNode
						{
							source_range = new SourceRange(new SourceCoordinates(i0, 0), new SourceCoordinates(i, lines[i].TrimEnd().Length)),
							collapsed = lines[i0] + " ..."
						};
					}
					else
						comment.source_range = new SourceRange(comment.source_range.InclusiveStart, new SourceCoordinates(i, lines[i].TrimEnd().Length));
				}
				else
				{
					if (comment.length_present)
					{
						if (comment.source_range.ExclusiveEnd.Line > comment.source_range.InclusiveStart.Line)
						{
							result.Diagnostics.Add(comment);
							comment = default(OutlineNode);
						}
						else
							comment = default(OutlineNode);
					}

					// A tab-prefixed recipe line stretches the open rule region to the trimmed end
					// of this line.
					if (MakefileDocument.RecipeLine.StartsWithRecipePrefix(line, "\t") && rule.length_present)
					{
						rule.source_range = new SourceRange(rule.source_range.InclusiveStart, new SourceCoordinates(i, lines[i].TrimEnd().Length));
					}
					else
					{
						if (rule.length_present)
						{
							result.Diagnostics.Add(rule);
							rule = default(OutlineNode);
						}

						if (!MakefileDocument.DirectiveLine.IsDirective(line) && MakefileDocument.RuleLine.IsRuleLine(line))
						{
							var ruleLine = new MakefileDocument.RuleLine(line, i0, i);
							// The region starts at the indent length plus the targets length plus
							// 1; with no indent and targets "all", that is column 4.
							rule = new OutlineNode
							{
								source_range = new SourceRange(new SourceCoordinates(i0, ruleLine.indent.Length + ruleLine.Targets.Length + 1), new SourceCoordinates(i, lines[i].TrimEnd().Length)),
								collapsed = "..."
							};
						}
					}
				}
			}

			// Regions still open at the end of the buffer are emitted here.
			if (rule.length_present)
				result.Diagnostics.Add(rule);
			if (comment.length_present)
				result.Diagnostics.Add(comment);
		}

		// Scopes stays null when highlighters were not requested.
		result.Scopes = scopes?.ToArray();
		return result;
	}
}
