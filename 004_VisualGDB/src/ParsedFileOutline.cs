using System;
using System.Collections.Generic;
using System.Linq;
using ZalmeZa.Editor.Coordinates;

/// <summary>
/// The outline of one file as the engine last parsed it (ProjectCodeSense.CreateParseSession): the
/// text it parsed, its fold regions (the preprocessor blocks, groups and code blocks of
/// ConditionalTracker), the tokens it parsed, and the navigation data of its entities.
/// </summary>
public class ParsedFileOutline : ISemanticOutline
{
	readonly ProjectCodeSense _Project;
	readonly SourceText _Text;
	readonly DependencyReader.ParseResults _Results;
	readonly bool _OutlineCurlyBrackets;
	readonly ILogger _Logger;
	readonly LineStatus[] _SortedTokens;
	public readonly FileHandle Handle;
	NavigationInfo.NavigationNode _Navigation;
	bool _NavigationRead;
	ParsedDocument _Document;

	public ParsedFileOutline(ProjectCodeSense project, string file, SourceText text, DependencyReader.ParseResults results, bool outlineCurlyBrackets, FileHandle handle, ILogger logger)
	{
		_Project = project;
		FilePath = file;
		_Text = text;
		_Results = results;
		_OutlineCurlyBrackets = outlineCurlyBrackets;
		Handle = handle;
		_Logger = logger;
		_SortedTokens = (results.Tokens ?? new LineStatus[0]).OrderBy(t => t.Offset).ToArray();
	}

	public string FilePath { get; }

	public DependencyReader.ParseResults Results => _Results;

	/// <summary>
	/// The task comments of the parsed text (the comments that start with one of the task keywords
	/// of the settings), for the IDE's task list.
	/// </summary>
	public ParserDiagnostic[] SectionList
	{
		get
		{
			var settings = new CppEngine.Outlining.StructuralParserSettings
			{
				TODOKeywords = (_Project.Host.Settings.Comments.TaskKeywords ?? "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries),
			};
			ConditionalTracker.ParseResult blocks = ConditionalTracker.ParseBlocks(FilePath, _Text, _Results, false, settings);
			return (blocks.TodoItems ?? new TodoItem[0]).Select(t => new ParserDiagnostic { Line = t.Position, Description = t.Text }).ToArray();
		}
	}

	/// <summary>
	/// The text that the project reads for the file now is the parsed one.
	/// </summary>
	public bool IsUpToDate
	{
		get
		{
			try
			{
				return _Project.ReadSourceText(FilePath)?.Text == _Text.Text;
			}
			catch
			{
				return false;
			}
		}
	}

	public bool HasLine(int line)
	{
		return line >= 0 && _Text.GetLineOffset(line) < _Text.Text.Length;
	}

	/// <summary>
	/// The last parsed token that starts at or before the position; a default value when none does.
	/// </summary>
	public LineStatus GetLineStatus(SourceCoordinates coordinates)
	{
		int offset = ToOffset(coordinates, SnapSupport.MappingMode.Exact);
		LineStatus result = default(LineStatus);
		foreach (LineStatus token in _SortedTokens)
		{
			if (token.Offset > offset)
				break;
			result = token;
		}
		return result;
	}

	/// <summary>
	/// The fold regions of the file; code blocks (braces) are folded only with outlineCurlyBrackets.
	/// </summary>
	public List<OutlineNode> GetOutlineNodes()
	{
		var settings = new CppEngine.Outlining.StructuralParserSettings
		{
			IncludeGroupingThreshold = _Project.Host.Settings.CodeExplorer.IncludeGroupingThreshold,
			DefineGroupingThreshold = _Project.Host.Settings.CodeExplorer.DefineGroupingThreshold,
		};

		ConditionalTracker.ParseResult blocks = ConditionalTracker.ParseBlocks(FilePath, _Text, _Results, true, settings);
		var context = new DocumentHighlightContext();
		var result = new List<OutlineNode>();
		foreach (PreprocessorSyntaxNode block in blocks.Blocks ?? new PreprocessorSyntaxNode[0])
		{
			if (!_OutlineCurlyBrackets && block is PreprocessorSyntaxNode.BlockNode)
				continue;
			OutlineNode node = block.CreateInfo(context, c => c);
			if (node.length_present)
				result.Add(node);
		}
		return result;
	}

	/// <summary>
	/// Null when the entity export of the file is missing or lacks the blocks that navigation
	/// needs.
	/// </summary>
	public NavigationInfo.NavigationNode Navigation
	{
		get
		{
			if (!_NavigationRead)
			{
				_NavigationRead = true;
				try
				{
					if (_Results.EntityData != null)
						_Navigation = NavigationInfo.Create(_Results.EntityData, _Text).CreateIndex(_Text);
				}
				catch (Exception ex)
				{
					_Logger?.LogException(ex, "while trying to read the entities of " + FilePath, ProbeOptions.None);
				}
			}
			return _Navigation;
		}
	}

	public ParsedDocument Document
	{
		get
		{
			if (_Document == null && _Results.EntityData != null)
				_Document = new ParsedDocument(Document2.y(_Results.EntityData), _Text);
			return _Document;
		}
	}

	/// <summary>
	/// The engine's diagnostics of the parse: severity 0 is an error, 1 a warning, anything else a
	/// note. The engine gives no position with them, so they carry no range.
	/// </summary>
	public MemberInfo[] GetEntries(EditorContext file, EditorSession buffer)
	{
		var path = file.CodeSense.ToDocumentPath(FilePath);
		return (_Results.Errors ?? new EngineMessage.Diagnostic[0]).Select(e => new MemberInfo
		{
			Severity = e.Severity == 0 ? ParseSeverity.Error : e.Severity == 1 ? ParseSeverity.Warning : ParseSeverity.Note,
			Range = SourceRange.Invalid,
			File = path,
			Text = e.Text,
		}).ToArray();
	}

	public int ToOffset(SourceCoordinates coordinates, SnapSupport.MappingMode mode)
	{
		return _Text.GetOffset(coordinates);
	}

	/// <summary>
	/// An offset of the parsed file is moved to the same line and column of its current text.
	/// </summary>
	public void AdjustOffset(string file, ref int offset, SourceText text)
	{
		if (text == null || text.Text == _Text.Text || !CppSession.PathsMatch(file, FilePath))
			return;

		foreach (SourceText.SourceLine line in _Text.GetLines())
		{
			if (offset >= line.ByteOffset && offset < line.EndByteOffset)
			{
				int column = _Text.ToCharOffset(offset) - line.Offset;
				offset = text.GetOffset(new SourceCoordinates(line.Line, column));
				return;
			}
		}
	}

	public override string ToString()
	{
		return FilePath;
	}
}
