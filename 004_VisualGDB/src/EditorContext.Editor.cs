using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using CppProjectEngine.Interfaces;
using ZalmeZa.Editor.Coordinates;

/// <summary>
/// The editor's side of an open file (016 CppEditorAdapter calls these with the editor of the file,
/// its EditorSession; part 005's older CppFileSession did the same over the out-of-process engine):
/// text changes handed on to the project's code sense, typing assistance, indentation of new lines,
/// the debugger's auto expressions, formatting, the #include at the caret, the rename target, the
/// code annotations and the navigation bar of the file's code window.
/// </summary>
public partial class EditorContext
{
	DateTime _LastEdit = DateTime.Now;

	/// <summary>
	/// The closing bracket that typing assistance inserted after the caret last; typing it next
	/// steps over it instead of inserting a second one.
	/// </summary>
	char _InsertedClosingChar;

	IFileEncodingManager _EncodingManager;
	EditorAnnotationSource _Annotations;

	/// <summary>
	/// Renames that are being applied to the project's files while this file started them
	/// (RenamePreview.ApplyChanges counts itself in and out): the files it writes are parsed again
	/// by the same thread that holds the parse result.
	/// </summary>
	public int RenamesInProgress;

	/// <summary>
	/// The editor's text changed: the project reads the editor's (unsaved) text of the file at its
	/// next flush, as the other open files' (005: RegisterOpenBuffer on each change).
	/// </summary>
	public void OnTextChanged(EditorSession editor, SourceChange undoContext, CompletionCallback change)
	{
		lock (_Lock)
			_LastEdit = DateTime.Now;
		CodeSense.RegisterContentProvider(FilePath, this);
	}

	/// <summary>
	/// Milliseconds since the editor last changed the file's text.
	/// </summary>
	public int TimeSinceLastEdit
	{
		get
		{
			lock (_Lock)
				return (int)Math.Min(int.MaxValue, (DateTime.Now - _LastEdit).TotalMilliseconds);
		}
	}

	/// <summary>
	/// The file's code annotations, over its lines (the over-line adornments read them).
	/// </summary>
	public AnnotationSource Annotations
	{
		get
		{
			lock (_Lock)
				return _Annotations ?? (_Annotations = new EditorAnnotationSource(this));
		}
	}

	/// <summary>
	/// Hides or shows again the code annotations of every file (the setting "Temporarily Suspend
	/// Annotations"); the file's annotations are shown again as the setting now says.
	/// </summary>
	public void ToggleAnnotations()
	{
		var settings = CodeSense.Host.Settings;
		settings.CodeJumps.SuspendAnnotations = !settings.CodeJumps.SuspendAnnotations;
		_Annotations?.RaiseChanged();
	}

	/// <summary>
	/// The navigation bar of a code window that shows the file: the scope and member drop-downs of
	/// its last parse result; null when the window has no drop-down bars.
	/// </summary>
	public Adornment CreateNavigationBar(ICodeWindowView view)
	{
		var adornmentView = view as AdornmentViewBase;
		if (adornmentView == null)
			return null;
		return new NavigationBarAdornment(this, adornmentView);
	}

	/// <summary>
	/// The editor's code page of the file, which the encoding hints read; null when the editor has
	/// none (the file is closed).
	/// </summary>
	public void SetEncodingManager(IFileEncodingManager manager)
	{
		lock (_Lock)
			_EncodingManager = manager;
	}

	public IFileEncodingManager EncodingManager
	{
		get
		{
			lock (_Lock)
				return _EncodingManager;
		}
	}

	/// <summary>
	/// The outline of the file's last parse result, without parsing it again; null when it has none.
	/// </summary>
	public ISemanticOutline LastOutline
	{
		get
		{
			lock (_Lock)
				return _Resource?.Target?.Owner;
		}
	}

	static string GetLine(EditorSession editor, int line)
	{
		if (line < 0 || line >= ((TextDocument2)editor).LineCount)
			return null;
		return ((ITextSource)editor).GetLineText(line)?.TrimEnd('\r', '\n');
	}

	/// <summary>
	/// A character is about to be typed (005 HandleCharWithFlag): a closing bracket that typing
	/// assistance inserted is stepped over instead of typed again; a '#' typed in the indentation of
	/// a line moves the line to its first column when preprocessor directives are not indented.
	/// </summary>
	public void OnCharTyped(EditorSession editor, char ch, ref bool handled)
	{
		char inserted = _InsertedClosingChar;
		_InsertedClosingChar = '\0';
		var view = editor as EditorView;
		if (view == null)
			return;

		SourceCoordinates caret = view.Coordinates;
		if (!caret.Valid)
			return;
		string line = GetLine(editor, caret.Line) ?? "";

		if (inserted != '\0' && ch == inserted && caret.CharOffset < line.Length && line[caret.CharOffset] == ch)
		{
			view.Coordinates = caret.WithCharOffset(caret.CharOffset + 1);
			handled = true;
			return;
		}

		if (ch == '#' && CodeSense.Host.Settings.Formatting.Indentation.ResetPreprocessorDirectivesIndent && caret.CharOffset > 0)
		{
			try
			{
				string indent = global::Indentation.GetLeadingWhitespace(line) ?? "";
				if (indent.Length >= caret.CharOffset)
				{
					view.ReplaceTextInRange(SourceRange.MakeSingleLine(caret.Line, 0, indent.Length), "");
					view.Coordinates = new SourceCoordinates(caret.Line, 0);
				}
			}
			catch (Exception ex)
			{
				Logger.LogException(ex, "while trying to change the indentation of a preprocessor directive");
			}
		}
	}

	/// <summary>
	/// A character was typed (005 HandleChar): an opening bracket gets its closing one after the
	/// caret when typing assistance inserts matching brackets (not inside a comment or a string),
	/// and a closing brace typed as the first character of a line takes the indentation of the
	/// line that opened its block.
	/// </summary>
	public void OnCharInserted(EditorSession editor, char ch)
	{
		var view = editor as EditorView;
		if (view == null)
			return;
		SourceCoordinates caret = view.Coordinates;
		if (!caret.Valid)
			return;

		try
		{
			var settings = CodeSense.Host.Settings;
			char closing = ch == '(' ? ')' : ch == '[' ? ']' : '\0';
			if (closing != '\0' && settings.TypingAssist.InsertMatchingBrackets && !IsInCommentOrString(editor, new SourceCoordinates(caret.Line, caret.CharOffset - 1)))
			{
				string line = GetLine(editor, caret.Line) ?? "";
				// Only before the end of the line or whitespace, so that typing in front of an
				// identifier does not add a bracket nobody wants.
				if (caret.CharOffset >= line.Length || char.IsWhiteSpace(line[caret.CharOffset]) || ")];,".IndexOf(line[caret.CharOffset]) >= 0)
				{
					view.ReplaceTextInRange(new SourceRange(caret, caret), closing.ToString());
					view.Coordinates = caret;
					_InsertedClosingChar = closing;
				}
			}
			else if (ch == '}' && settings.Formatting.Indentation.UnindentTypedClosingBraces)
			{
				string line = GetLine(editor, caret.Line) ?? "";
				string indent = global::Indentation.GetLeadingWhitespace(line) ?? "";
				if (indent.Length == caret.CharOffset - 1)
				{
					int openingLine = FindOpeningBraceLine(editor, new SourceCoordinates(caret.Line, caret.CharOffset - 1));
					if (openingLine >= 0)
					{
						string target = global::Indentation.GetLeadingWhitespace(GetLine(editor, openingLine) ?? "") ?? "";
						if (target != indent)
						{
							view.ReplaceTextInRange(SourceRange.MakeSingleLine(caret.Line, 0, indent.Length), target);
							view.Coordinates = new SourceCoordinates(caret.Line, target.Length + 1);
						}
					}
				}
			}
		}
		catch (Exception ex)
		{
			Logger.LogException(ex, "while trying to handle a typed character");
		}
	}

	/// <summary>
	/// The lexer state at a position: inside a comment, a string or a character literal.
	/// </summary>
	bool IsInCommentOrString(EditorSession editor, SourceCoordinates position) => IsInCommentOrString(i => GetLine(editor, i), position);

	bool IsInCommentOrString(Func<int, string> getLine, SourceCoordinates position) => CreateCommentMap(getLine, position.Line)(position);

	/// <summary>
	/// Tells for positions of the lines up to lastLine whether they are inside a comment, a string
	/// or a character literal; the lines are tokenized once, from the first.
	/// </summary>
	Func<SourceCoordinates, bool> CreateCommentMap(Func<int, string> getLine, int lastLine)
	{
		var lexer = new Lexer(CodeSense.Host.GetLexerSettings(), true);
		Lexer2.TokenType state = Lexer2.TokenType.Whitespace;
		var lines = new List<Lexer2.Token[]>();
		for (int i = 0; i <= lastLine; i++)
			lines.Add(lexer.Tokenize(getLine(i) ?? "", ref state, false));
		return position =>
		{
			if (position.Line < 0 || position.Line >= lines.Count)
				return false;
			foreach (Lexer2.Token token in lines[position.Line])
				if (token.Start <= position.CharOffset && position.CharOffset < token.End)
					return token.Type == Lexer2.TokenType.Comment || token.Type == Lexer2.TokenType.StringLiteral || token.Type == Lexer2.TokenType.CharacterLiteral;
			return false;
		};
	}

	/// <summary>
	/// The line of the '{' that the brace at a position closes (the nearest unbalanced one before
	/// it); -1 when there is none.
	/// </summary>
	int FindOpeningBraceLine(EditorSession editor, SourceCoordinates closingBrace)
	{
		int depth = 0;
		using (SyntaxSessions.ScanCursor cursor = CreateScanCursor(closingBrace.Line, closingBrace.CharOffset, (TextDocument2)editor, null))
			foreach (SyntaxSessions.ScanToken token in cursor.Scan(false, closingBrace.CharOffset - 1, -1, false))
			{
				string text = cursor.GetText(token);
				if (text == "}")
					depth++;
				else if (text == "{")
				{
					if (depth == 0)
						return token.Line;
					depth--;
				}
			}
		return -1;
	}

	/// <summary>
	/// The indentation of a line (005 GetSuggestion; CodeSource.AutoIndent puts it in front of the
	/// caret's line): inside a multi-line comment the previous line's "*" prefix continues when the
	/// settings ask for it; otherwise the previous non-empty line's indentation, one level deeper
	/// after an opening brace and one level less for a closing one. Between "{" and "}" the line
	/// (the brace's) keeps the block's indentation and closingIndent is the deeper indentation of
	/// the new line that AutoIndent opens above it; otherwise closingIndent is null.
	/// </summary>
	public string GetNewLineIndentation(EditorSession editor, int line, out string closingIndent)
	{
		Func<int, string> getLine = i => GetLine(editor, i);
		return GetIndentation(getLine, CreateCommentMap(getLine, Math.Max(0, line - 1)), line, out closingIndent);
	}

	string GetIndentation(Func<int, string> getLine, Func<SourceCoordinates, bool> inComment, int line, out string closingIndent)
	{
		closingIndent = null;
		var settings = CodeSense.Host.Settings;
		string previous = line > 0 ? getLine(line - 1) : null;

		if (previous != null && settings.Comments.InsertStarForMultilineComments && inComment(new SourceCoordinates(line - 1, Math.Max(0, previous.TrimEnd().Length - 1))))
		{
			string trimmed = previous.TrimStart();
			if (trimmed.StartsWith("/*") || trimmed.StartsWith("*"))
			{
				if (!trimmed.TrimEnd().EndsWith("*/"))
				{
					string lead = global::Indentation.GetLeadingWhitespace(previous) ?? "";
					return trimmed.StartsWith("/*") ? lead + " * " : lead + "* ";
				}
			}
		}

		int baseLine = line - 1;
		while (baseLine >= 0 && string.IsNullOrWhiteSpace(getLine(baseLine)))
			baseLine--;
		if (baseLine < 0)
			return "";

		string baseText = getLine(baseLine);
		string indent = global::Indentation.GetLeadingWhitespace(baseText) ?? "";
		bool opens = baseText.TrimEnd().EndsWith("{") && settings.Formatting.Indentation.IndentBlockContents;
		bool closes = (getLine(line) ?? "").TrimStart().StartsWith("}");
		if (opens && closes)
		{
			// Return between "{" and "}": the brace keeps the block's indentation on the line
			// below, the new line between them gets one level more.
			closingIndent = indent + Indentation.Prefix;
			return indent;
		}
		if (opens)
			return indent + Indentation.Prefix;
		if (closes && indent.EndsWith(Indentation.Prefix))
			return indent.Substring(0, indent.Length - Indentation.Prefix.Length);
		return indent;
	}

	/// <summary>
	/// The expressions around a line that the debugger's Autos window shows (005 GetLinesText):
	/// each identifier of the lines with the member accesses before it ("a.b", "p->c"), once each,
	/// in the order they stand; numbers and keywords are left out.
	/// </summary>
	public List<string> GetAutoExpressions(EditorSession editor, SourceCoordinates position, int lineCount)
	{
		var result = new List<string>();
		var seen = new HashSet<string>();
		int first = Math.Max(0, position.Line);
		int count = Math.Max(1, lineCount);
		using (SyntaxSessions.ScanCursor cursor = CreateScanCursor(first, 0, (TextDocument2)editor, null))
		{
			var tokens = cursor.Scan(true, 0, count - 1, false).ToList();
			for (int i = 0; i < tokens.Count; i++)
			{
				if (tokens[i].Token.Type != Lexer2.TokenType.Identifier)
					continue;
				string name = cursor.GetText(tokens[i]);
				if (string.IsNullOrEmpty(name) || char.IsDigit(name[0]))
					continue;

				// The member accesses before the identifier belong to the expression.
				string expression = name;
				int j = i;
				while (j >= 2 && (cursor.GetText(tokens[j - 1]) == "." || cursor.GetText(tokens[j - 1]) == "->") && tokens[j - 2].Token.Type == Lexer2.TokenType.Identifier)
				{
					expression = cursor.GetText(tokens[j - 2]) + cursor.GetText(tokens[j - 1]) + expression;
					j -= 2;
				}

				// An identifier followed by '(' is a call, not a value.
				if (i + 1 < tokens.Count && cursor.GetText(tokens[i + 1]) == "(")
					continue;
				if (seen.Add(expression))
					result.Add(expression);
			}
		}
		return result;
	}

	/// <summary>
	/// The span of the expression at a position (the debugger's data tip): the identifier there
	/// with the member accesses before it; null when the position is not on an identifier.
	/// </summary>
	public SourceRange? FindExpressionAt(EditorSession editor, SourceCoordinates position)
	{
		if (!position.Valid)
			return null;
		using (SyntaxSessions.ScanCursor cursor = CreateScanCursor(position.Line, position.CharOffset, (TextDocument2)editor, null))
		{
			SyntaxSessions.ScanToken[] current = cursor.GetCurrentTokens().Where(t => t.Token.Type == Lexer2.TokenType.Identifier).ToArray();
			if (current.Length == 0)
				return null;
			SyntaxSessions.ScanToken token = current[current.Length - 1];
			SourceCoordinates start = token.Start;
			var before = cursor.Scan(false, token.Token.Start - 1, 0, false).ToList();
			for (int i = 0; i + 1 < before.Count; i += 2)
			{
				string op = cursor.GetText(before[i]);
				if ((op != "." && op != "->") || before[i + 1].Token.Type != Lexer2.TokenType.Identifier)
					break;
				start = before[i + 1].Start;
			}
			return new SourceRange(start, token.End);
		}
	}

	/// <summary>
	/// The file that the #include directive at a position names (005 TaskCommentHelper.u): a quoted
	/// name is looked up beside this file first, then in the include directories that the engine
	/// searched for it; null when the line holds no #include or nothing is found.
	/// </summary>
	public string FindIncludedFile(EditorSession editor, SourceCoordinates position)
	{
		string line = GetLine(editor, position.Line);
		Match m = Regex.Match(line ?? "", "^\\s*#\\s*(?:include|include_next|import)\\s*([\"<])([^\">]+)[\">]");
		if (!m.Success)
			return null;

		string name = m.Groups[2].Value.Trim();
		var directories = new List<string>();
		if (m.Groups[1].Value == "\"")
			directories.Add(PathUtilities2.IsUnixPath(FilePath) ? FilePath.Substring(0, Math.Max(1, FilePath.LastIndexOf('/'))) : Path.GetDirectoryName(FilePath));
		directories.AddRange(GetIncludeDirectories() ?? new string[0]);
		return CodeSense.FindSourceFile(directories.ToArray(), name);
	}

	/// <summary>
	/// Edits that format a range of the editor's text (005 GetReplacements): with a clang-format
	/// configuration for the file, its edits; otherwise each line of the range re-indented as a new
	/// line there would be. selectionAfterFormatting stays null: the editor keeps its selection.
	/// </summary>
	public IEnumerable<TextChange> FormatRange(EditorSession editor, SourceRange range, FormatMode mode, out SourceRange? selectionAfterFormatting)
	{
		selectionAfterFormatting = null;
		try
		{
			PathUtilities2.FormattingResult settings = CodeSense.GetFormattingSettings(FilePath);
			if (settings != null && settings.Error == null && settings.Settings != null)
			{
				bool toEnd = range.ExclusiveEnd.Line >= ((TextDocument2)editor).LineCount - 1;
				var edits = FormatSourceFile(CodeSense.Host.CreateCustomFormattingEngine(settings.Settings), FilePath, editor, range, toEnd);
				// After a paste only the pasted text is formatted, not what follows it.
				if (mode == FormatMode.AfterPaste && edits != null)
					edits = edits.Where(e => e.Range.InclusiveStart.Line <= range.ExclusiveEnd.Line).ToList();
				return edits;
			}

			// Top down: each line is indented after the lines above it as they will be, so the
			// reformatted lines are read in place of the editor's.
			var result = new List<TextChange>();
			var reindented = new Dictionary<int, string>();
			Func<int, string> getLine = i => reindented.TryGetValue(i, out string text) ? text : GetLine(editor, i);
			// Comments and strings stay where they are when lines are re-indented.
			Func<SourceCoordinates, bool> inComment = CreateCommentMap(i => GetLine(editor, i), range.ExclusiveEnd.Line);
			for (int line = Math.Max(1, range.InclusiveStart.Line); line <= range.ExclusiveEnd.Line; line++)
			{
				string text = GetLine(editor, line);
				if (string.IsNullOrWhiteSpace(text) || text.TrimStart().StartsWith("#"))
					continue;
				string current = global::Indentation.GetLeadingWhitespace(text) ?? "";
				// Comment lines keep their layout.
				if (inComment(new SourceCoordinates(line, current.Length)))
					continue;
				string ignored;
				string indent = GetIndentation(getLine, inComment, line, out ignored);
				if (current == indent)
					continue;
				reindented[line] = indent + text.Substring(current.Length);
				result.Add(new TextChange(SourceRange.MakeSingleLine(line, 0, current.Length), indent, TextChange.LineEndingMode.Original));
			}
			return result;
		}
		catch (Exception ex)
		{
			Logger.LogException(ex, "while trying to reformat selection");
			return null;
		}
	}

	/// <summary>
	/// The symbol that a rename started at a position would rename: the identifier there, its
	/// range and the entity it names in the parse result; null when the position is on no entity.
	/// </summary>
	public RenameTarget? FindRenameTarget(SharedResource parse, EditorSession editor, SourceCoordinates position)
	{
		if (parse?.Owner == null || !position.Valid)
			return null;
		string line = GetLine(editor, position.Line);
		if (line == null)
			return null;

		var lexer = new Lexer(CodeSense.Host.GetLexerSettings(), false);
		Lexer2.TokenType state = Lexer2.TokenType.Whitespace;
		foreach (Lexer2.Token token in lexer.Tokenize(line, ref state, false))
		{
			if (token.Type != Lexer2.TokenType.Identifier || position.CharOffset < token.Start || position.CharOffset > token.End)
				continue;
			SymbolInfo[] entities = CodeSense.GetReferenceEntities(Handle, FilePath, parse, new SourceCoordinates(position.Line, token.Start), Lexer2.TokenType.Identifier, null, ReferenceFilter.Default);
			if (entities == null || entities.Length == 0)
				return null;
			return new RenameTarget(token.GetText(line), SourceRange.MakeSingleLine(position.Line, token.Start, token.End), entities[0]);
		}
		return null;
	}

	/// <summary>
	/// A position of the text that a parse result was made from, in the text that the project
	/// reads for the file now (edits made since the parse move it); invalid when the text there
	/// changed.
	/// </summary>
	public SourceCoordinates TranslateToCurrentText(SharedResource parse, SourceCoordinates position)
	{
		if (parse?.Owner == null)
			return SourceCoordinates.Invalid;
		if (parse.Owner.IsUpToDate)
			return position;
		SourceText now = CodeSense.ReadSourceText(FilePath);
		int offset = parse.Owner.ToOffset(position, SnapSupport.MappingMode.Exact);
		if (offset < 0 || now == null)
			return SourceCoordinates.Invalid;
		parse.Owner.AdjustOffset(FilePath, ref offset, now);
		SourceRange range = CodeSense.GetSourceRangeForOffset(FilePath, offset);
		return range.InclusiveStart;
	}

	/// <summary>
	/// The identifier that a rename replaces, where it stands and the entity it names.
	/// </summary>
	public struct RenameTarget
	{
		public readonly string Name;
		public readonly SourceRange Range;
		public readonly SymbolInfo Entity;

		public RenameTarget(string name, SourceRange range, SymbolInfo entity)
		{
			Name = name;
			Range = range;
			Entity = entity;
		}

		/// <summary>
		/// The kind of the entity as the rename dialog names it ("Function", "Field", ...).
		/// </summary>
		public string KindName
		{
			get
			{
				switch (Entity.Kind)
				{
					case SymbolKind.Function:
					case SymbolKind.StaticFunction:
					case SymbolKind.FunctionTemplate:
						return "Function";
					case SymbolKind.Method:
					case SymbolKind.StaticMethod:
					case SymbolKind.VirtualMethod:
					case SymbolKind.PureVirtualMethod:
					case SymbolKind.Constructor:
						return "Method";
					case SymbolKind.Class:
					case SymbolKind.ClassTemplate:
						return "Class";
					case SymbolKind.Struct:
						return "Struct";
					case SymbolKind.Field:
					case SymbolKind.StaticField:
						return "Field";
					case SymbolKind.Variable:
					case SymbolKind.LocalVariable:
						return "Variable";
					case SymbolKind.Parameter:
						return "Parameter";
					case SymbolKind.EnumConstant:
						return "Enum value";
					case SymbolKind.o:
						return "Enum";
					case SymbolKind.h:
						return "Macro";
					case SymbolKind.Namespace:
						return "Namespace";
					case SymbolKind.Typedef:
						return "Typedef";
					default:
						return "Symbol";
				}
			}
		}
	}
	/// <summary>
	/// When the file's parse result was last replaced (or the file opened): a list built from the
	/// parse result stays valid while this does not change.
	/// </summary>
	public DateTime GetTimestamp()
	{
		lock (_Lock)
			return _LastReparse;
	}

	/// <summary>
	/// Keeps the file's parse result (parsing the file when it has none yet) until the result is
	/// disposed, so that the analyses made meanwhile read the same one.
	/// </summary>
	public IDisposable Lock(bool parseIfMissing, bool shared)
	{
		SharedResource.ResourceHandle handle = parseIfMissing ? AcquireParseResult(false, false) : null;
		return new ActionDisposable(() => handle?.Dispose());
	}

	/// <summary>
	/// What an analysis of the file reads from the engine.
	/// </summary>
	public enum AnalysisScope
	{
		/// <summary>
		/// The symbols that the file declares (the AI host's symbol search over open files).
		/// </summary>
		GlobalSymbols,
	}

	/// <summary>
	/// An analysis of the file by the engine (in-process: its entity export of the file's
	/// translation unit, read now); wait reads the export again even when the engine holds one.
	/// </summary>
	public AnalysisSession OpenAnalysisSession(AnalysisScope scope, bool wait)
	{
		FileHandle handle = Handle;
		Document2 document = handle.Path == null ? null : CodeSense.GetExtendedRdbData(handle, FilePath, DependencyFlags.h | DependencyFlags.o, wait);
		return new AnalysisSession(this, scope, document);
	}

	/// <summary>
	/// One analysis of the file (OpenAnalysisSession); disposing it releases what it read.
	/// </summary>
	public class AnalysisSession : IDisposable
	{
		readonly EditorContext _File;
		readonly AnalysisScope _Scope;
		Document2 _Document;

		internal AnalysisSession(EditorContext file, AnalysisScope scope, Document2 document)
		{
			_File = file;
			_Scope = scope;
			_Document = document;
		}

		public AnalysisResult GetResult() => new AnalysisResult(_File, _Scope, _Document);

		public void Dispose()
		{
			_Document = null;
		}
	}

	/// <summary>
	/// What an analysis found.
	/// </summary>
	public class AnalysisResult
	{
		readonly EditorContext _File;
		readonly AnalysisScope _Scope;
		readonly Document2 _Document;

		internal AnalysisResult(EditorContext file, AnalysisScope scope, Document2 document)
		{
			_File = file;
			_Scope = scope;
			_Document = document;
		}

		/// <summary>
		/// The symbols that the file declares, in the engine's global symbol list layout that
		/// SymbolStreamReader reads (little-endian 32-bit integers, strings as their UTF-8 byte count
		/// and bytes): the symbol count and the offset of the file table, then per symbol its flags
		/// (0: a name to parse), its kind (a byte), the index of its file in the file table and its
		/// unique name; the file table holds its entry count, its size and (index, path) pairs. Null
		/// when the analysis was not of the global symbols or the engine exported nothing.
		/// </summary>
		public byte[] GetGlobalSymbolList()
		{
			if (_Scope != AnalysisScope.GlobalSymbols || _Document?.t == null)
				return null;

			var symbols = new List<Document2.EntityEntry>();
			var seen = new HashSet<uint>();
			foreach (Document2.EntityIndex.EntityRange range in _Document.t.Ranges)
			{
				if (range.Has(Document2.EntityIndex.RangeFlags.Lambda) || !seen.Add(range.Address))
					continue;
				Document2.EntityEntry entry = _Document.w(range.Address);
				if (!string.IsNullOrEmpty(entry.k))
					symbols.Add(entry);
			}

			using (var stream = new MemoryStream())
			using (var writer = new BinaryWriter(stream))
			{
				writer.Write(symbols.Count);
				writer.Write(0);
				foreach (Document2.EntityEntry entry in symbols)
				{
					writer.Write(0);
					writer.Write((byte)entry.Kind);
					writer.Write(0);
					WriteString(writer, entry.k);
				}

				int tableOffset = (int)stream.Position;
				writer.Write(1);
				writer.Write(1);
				writer.Write(0);
				WriteString(writer, _File.FilePath);
				writer.Flush();

				byte[] data = stream.ToArray();
				BitConverter.GetBytes(tableOffset).CopyTo(data, 4);
				return data;
			}
		}

		static void WriteString(BinaryWriter writer, string text)
		{
			byte[] bytes = System.Text.Encoding.UTF8.GetBytes(text ?? "");
			writer.Write(bytes.Length);
			writer.Write(bytes);
		}
	}
	/// <summary>
	/// The errors of the file's last parse (the engine's background scan of it) as problems that
	/// an AI edit can be asked to fix (016 CppBuildErrorTracker's background scan); the engine gives
	/// them without a position. Empty when the file has no parse result.
	/// </summary>
	public ZalmeZa.Parsing.SemanticOutline.ActionableReference[] GetParseErrors()
	{
		using (SharedResource.ResourceHandle handle = AcquireParseResult(false, false))
		{
			var entries = handle?.Target?.Owner?.GetEntries(this, null);
			if (entries == null)
				return new ZalmeZa.Parsing.SemanticOutline.ActionableReference[0];
			return entries.Where(e => e.Severity == ParseSeverity.Error)
				.Select(e => new ZalmeZa.Parsing.SemanticOutline.ActionableReference { FilePath = FilePath, Range = e.Range, Message = e.Text })
				.ToArray();
		}
	}
}
