using System;
using System.IO;
using MeldeTia.Tools;

/// <summary>
/// The code sense of one source file open in an editor (ProjectCodeSense.OpenSourceFile): the
/// project it is parsed in, the editor's document, the translation unit it is parsed as (found in
/// the background by its TranslationUnitLocator) and the parse result it last got. It stays among
/// the project's active files until it is closed. It is the source tree of the parse requests
/// about the file (SourceParseRequest.Source, CppEditorAdapter.Tree).
/// </summary>
public partial class EditorContext : SourceTree
{
	public readonly ProjectCodeSense CodeSense;
	public readonly IDocumentHandle2 Document;

	/// <summary>
	/// The file is open in its own editor, not only as the context of another one.
	/// </summary>
	public readonly bool IsPrimary;

	public readonly string FilePath;

	/// <summary>
	/// The parse result (SharedResource.Version) that last made the file parse again, so that one
	/// result asks for that only once.
	/// </summary>
	public int LastParsedVersion;

	readonly TranslationUnitLocator _Locator;
	readonly object _Lock = new object();
	FileHandle _Handle;
	SharedResource.ResourceHandle _Resource;
	IDisposable _Registration;
	bool _Closed;
	DateTime _LastReparse = DateTime.Now;

	public EditorContext(ProjectCodeSense project, IDocumentHandle2 document, TranslationUnitLocator locator, bool isPrimary)
	{
		CodeSense = project;
		Document = document;
		IsPrimary = isPrimary;
		FilePath = document.Path.FullPath;
		_Locator = locator;
		Actions = new CodeActionSet(this);
		_Registration = project.RegisterActiveFile(this);
	}

	/// <summary>
	/// The code actions offered in the file (FindActionAt).
	/// </summary>
	public readonly CodeActionSet Actions;

	/// <summary>
	/// The outline of the file's last check parse and the references last highlighted in it.
	/// </summary>
	public readonly SourceFileTracker Tracker = new SourceFileTracker();

	/// <summary>
	/// The editor buffer and text version that the last check parse was reported to.
	/// </summary>
	public readonly EditorContentTracker ContentTracker = new EditorContentTracker();

	/// <summary>
	/// Hears of each outline reported to the editor; null when nothing listens.
	/// </summary>
	public IOutlineListener OutlineListener;

	/// <summary>
	/// How the editor indents the file: a tab until the editor says otherwise.
	/// </summary>
	public IndentOptions Indentation = new IndentOptions(4, true);

	/// <summary>
	/// How FindReferences gets the parse result it searches.
	/// </summary>
	public enum ReferenceMode
	{
		/// <summary>
		/// The last parse result while the engine's data did not change and it was complete; else
		/// the file is parsed again.
		/// </summary>
		Default,
		/// <summary>
		/// The last parse result while the engine's data did not change, complete or not; the file
		/// is parsed again when it finds nothing.
		/// </summary>
		IncludeReferencingFile,
		/// <summary>
		/// Only the last parse result; the file is not parsed again.
		/// </summary>
		NoReparse,
	}

	public ILogger Logger => CodeSense.logger;

	/// <summary>
	/// Milliseconds since the file's text last changed as its code sense saw it: since its last
	/// parse result was replaced by a new one (or since it was opened).
	/// </summary>
	public int IdleTime
	{
		get
		{
			lock (_Lock)
				return (int)Math.Min(int.MaxValue, (DateTime.Now - _LastReparse).TotalMilliseconds);
		}
	}

	/// <summary>
	/// The file was closed (Close): it gets no parse results any more.
	/// </summary>
	public bool IsDisposed
	{
		get
		{
			lock (_Lock)
				return _Closed;
		}
	}

	/// <summary>
	/// The translation unit the file is parsed as; a default handle while the locator still
	/// searches for it.
	/// </summary>
	public FileHandle Handle
	{
		get
		{
			lock (_Lock)
			{
				if (_Handle.Path == null && _Locator != null && !_Locator.IsRunning)
				{
					FileHandle unit;
					bool isLocal;
					if (_Locator.TryGetResult(0, out unit, out isLocal))
						_Handle = unit;
				}
				return _Handle;
			}
		}
	}

	/// <summary>
	/// The file's parse result, shared with earlier callers while the engine's data did not change
	/// (and, with requireComplete, was complete); otherwise the file is parsed again. The handle
	/// must be disposed; null when the file cannot be parsed yet.
	/// </summary>
	public SharedResource.ResourceHandle AcquireParseResult(bool forceReparse, bool requireComplete)
	{
		lock (_Lock)
		{
			if (_Closed)
				return null;

			if (!forceReparse && _Resource?.Target != null && _Resource.Target.UpdateIfChanged(CodeSense.Host, requireComplete))
				return _Resource.Clone();

			FileHandle handle = Handle;
			if (handle.Path == null)
				return null;

			SharedResource resource = CodeSense.CreateParseSession(handle, FilePath, DependencyFlags.Full, CodeSense.ReadSourceText(FilePath));
			if (resource == null)
				return null;

			_Resource?.Dispose();
			_Resource = SharedResource.Acquire(resource);
			_LastReparse = DateTime.Now;
			return _Resource.Clone();
		}
	}

	/// <summary>
	/// The code completion list at a position of the file, as the project's code sense computes it
	/// for the file's translation unit.
	/// </summary>
	public CompletionResultSet GetCompletions(int line, int column, CppProjectEngine.Interfaces.AdditionalCompletionContext context, bool showExceptionStatement, bool filterNonExistingFunctions, bool showPreprocessorCompletions, ImmediateCompletionData immediateCompletionData)
	{
		return CodeSense.GetCompletions(Handle, FilePath, line, column, context, showExceptionStatement, filterNonExistingFunctions, showPreprocessorCompletions, immediateCompletionData);
	}

	/// <summary>
	/// The overloads of the function called at a position of the file (the argument hints of its
	/// translation unit), with the statement being typed substituted when one is given.
	/// </summary>
	public SymbolQuery FindOverloads(ZalmeZa.Editor.Coordinates.SourceCoordinates position, ImmediateCompletionData immediateCompletionData)
	{
		return CodeSense.GetArgumentHints(Handle, FilePath, position.Line, position.CharOffset, immediateCompletionData);
	}

	/// <summary>
	/// The virtual methods of the base classes that the class at a position of the file can
	/// override, as the engine finds them for the file's translation unit at that byte offset.
	/// </summary>
	public SymbolTableData GetOverridableMethods(ZalmeZa.Editor.Coordinates.SourceCoordinates position)
	{
		int offset = CodeSense.ReadSourceText(FilePath).GetOffset(position);
		return CodeSense.GetDataBlock(Handle, FilePath, offset);
	}

	/// <summary>
	/// The tooltip of the token at a position of the file (its entities' descriptions, or a
	/// macro's definition or expansion as the settings ask), with the entities found there.
	/// </summary>
	public TooltipBuilder.TooltipResult BuildTooltip(ZalmeZa.Editor.Coordinates.SourceCoordinates position, Lexer2.TokenType tokenType, string text, TextDocument2 document, out EntityReferences[] references)
	{
		using (SharedResource.ResourceHandle resource = AcquireParseResult(false, false))
			return CodeSense.GetMacroTip(Handle, FilePath, resource?.Target, position, tokenType, text, this, document, out references);
	}

	/// <summary>
	/// The include directories that the engine searched when it last parsed the file; null when it
	/// has no parse result.
	/// </summary>
	public string[] GetIncludeDirectories()
	{
		using (var handle = AcquireParseResult(false, false))
			return handle?.Target?.Result.IncludeDirectories;
	}

	/// <summary>
	/// Records the text that the engine parses for the file from now on (null: the file on disk)
	/// and warns when its line endings are mixed, as the engine's line numbers then differ from the
	/// editor's.
	/// </summary>
	public void ApplyContent(string content)
	{
		string text = content ?? (File.Exists(FilePath) ? File.ReadAllText(FilePath) : null);
		if (text == null)
			return;

		int crlf = 0, lf = 0;
		for (int i = 0; i < text.Length; i++)
		{
			if (text[i] != '\n')
				continue;
			if (i > 0 && text[i - 1] == '\r')
				crlf++;
			else
				lf++;
		}

		if (crlf != 0 && lf != 0)
			CodeSense.logger.Log(string.Format("{0} has inconsistent line endings ({1} CRLF, {2} LF)", FilePath, crlf, lf), Constants.Minor);
	}

	/// <summary>
	/// A token walk over the file from (line, column): over the given lines, or else over the
	/// editor's document.
	/// </summary>
	public SyntaxSessions.ScanCursor CreateScanCursor(int line, int column, TextDocument2 document, string[] lines)
	{
		var lexer = new Lexer(CodeSense.Host.GetLexerSettings(), false);
		var position = new ZalmeZa.Editor.Coordinates.SourceCoordinates(line, column);
		if (lines != null)
			return new SyntaxSessions.ScanCursor(position, lines.Length, i => lines[i], lexer);

		var source = document as ITextSource;
		return new SyntaxSessions.ScanCursor(position, document.LineCount, i => source?.TextInRange(ZalmeZa.Editor.Coordinates.SourceRange.MakeSingleLine(i, 0, document.GetLineLength(i)), true), lexer);
	}

	/// <summary>
	/// The entities that the token at a position names, each with its references of the given
	/// kinds; null when none. The last parse result is searched first (see ReferenceMode); when it
	/// finds nothing the file is parsed again. With filterMacros, macros are left out of a result
	/// that also holds other entities.
	/// </summary>
	public EntityReferences[] FindReferences(ZalmeZa.Editor.Coordinates.SourceCoordinates position, Lexer2.TokenType tokenType, string text, bool exactLocation, ReferenceFilter filter, FindOptions options, bool filterMacros, ReferenceMode mode)
	{
		EntityReferences[] matches = null;
		try
		{
			using (var handle = AcquireParseResult(false, mode == ReferenceMode.Default))
				if (handle?.Target != null)
					matches = CodeSense.GetReferenceLists(Handle, FilePath, handle.Target, position, tokenType, text, exactLocation, filter, options);
		}
		catch (Exception ex)
		{
			Logger.Log("Could not look up entity references in the previous parse result: " + ex.Message, Constants.Minor);
		}

		if ((matches == null || matches.Length == 0) && mode != ReferenceMode.NoReparse)
			using (var handle = AcquireParseResult(true, false))
				if (handle?.Target != null)
					matches = CodeSense.GetReferenceLists(Handle, FilePath, handle.Target, position, tokenType, text, exactLocation, filter, options);

		if (filterMacros && matches != null && matches.Length > 1)
		{
			var others = Array.FindAll(matches, m => !m.IsMacro);
			if (others.Length != 0)
				matches = others;
		}
		return matches;
	}

	/// <summary>
	/// The entity that the token at a position names (the first one when several match); a default
	/// value when none does or the file is not parsed yet.
	/// </summary>
	public SymbolInfo GetSymbolAt(ZalmeZa.Editor.Coordinates.SourceCoordinates position)
	{
		using (var handle = AcquireParseResult(false, false))
		{
			if (handle?.Target == null)
				return default(SymbolInfo);
			var entities = CodeSense.GetReferenceEntities(Handle, FilePath, handle.Target, position, Lexer2.TokenType.Identifier, null, ReferenceFilter.Default);
			return entities != null && entities.Length != 0 ? entities[0] : default(SymbolInfo);
		}
	}

	/// <summary>
	/// The file of the other kind with the same name (the source file of a header, for source):
	/// this file when it is of that kind already, or when the project has no such file.
	/// </summary>
	public string FindCounterpartFile(bool source)
	{
		if (CMakeProjectModel.IsSourceFile(FilePath) == source)
			return FilePath;
		string baseName = Path.GetFileNameWithoutExtension(FilePath);
		foreach (string file in CodeSense.GetSourceFilePaths())
			if (StringComparer.InvariantCultureIgnoreCase.Equals(Path.GetFileNameWithoutExtension(file), baseName) && CMakeProjectModel.IsSourceFile(file) == source)
				return file;
		return FilePath;
	}

	/// <summary>
	/// Writes lines into a file of the project before the given line (-1: at its end), into the
	/// text that the project reads for it (an editor's unsaved text included); an editor that has
	/// the file open reloads it, and the project parses it again.
	/// </summary>
	public void InsertLines(string path, int line, string[] insertedLines)
	{
		CodeSense.FlushUnsavedContents();
		SourceText source = File.Exists(path) ? CodeSense.ReadSourceText(path) : null;
		string text = source?.Text ?? "";
		string newLine = text.Contains("\r\n") ? "\r\n" : "\n";
		var lines = new System.Collections.Generic.List<string>(text.Split(new[] { newLine }, StringSplitOptions.None));
		// A file that ends with a line break splits into a last empty line; the new lines go
		// before it, so the file still ends with a line break.
		int end = lines.Count > 0 && lines[lines.Count - 1] == "" ? lines.Count - 1 : lines.Count;
		lines.InsertRange(line < 0 || line > end ? end : line, insertedLines);
		File.WriteAllText(path, string.Join(newLine, lines), new System.Text.UTF8Encoding(source?.HasBom ?? false));

		foreach (var file in CodeSense.ActiveFilesSnapshot)
			if (StringComparer.InvariantCultureIgnoreCase.Equals(file.FilePath, path))
			{
				file.Document.Update(UpdateKinds.Full);
				CodeSense.OnSourceFileChanged(file);
			}
	}

	/// <summary>
	/// The code action offered at a position of the file's editor document, with the span that the
	/// editor marks for it: one offered already, or a new one for the entity there (an
	/// implementation for a declared function); null when there is none.
	/// </summary>
	public CodeActionBase FindActionAt(ISourceDocument document, ZalmeZa.Editor.Coordinates.SourceCoordinates position, out ActionError error)
	{
		error = default(ActionError);
		CodeActionBase action = Actions.FindAt(position);
		if (action != null)
			return action;

		FileHandle handle = Handle;
		if (handle.Path == null)
			return null;

		ResolveContext resolve = ResolveContext.Resolve(CodeSense.GetExtendedRdbData(handle, FilePath, DependencyFlags.h | DependencyFlags.o, false), CodeSense.ReadSourceText(FilePath), document, position);
		if (resolve == null)
			return null;

		action = CreateImplementationAction.TryCreate(this, resolve, document, position, out error);
		if (action != null)
			Actions.Add(action, error, document);
		return action;
	}

	/// <summary>
	/// Leaves the project's active files; the project reverts the file to its saved text.
	/// </summary>
	public void Close()
	{
		lock (_Lock)
		{
			if (_Closed)
				return;
			_Closed = true;
			_Resource?.Dispose();
			_Resource = null;
		}

		ActionDisposable.DisposeAndClear(ref _Registration);
		CodeSense.OnSourceFileClosed(Handle, this);
	}

	/// <summary>
	/// Runs clang-format over a range of the editor's text (the whole text for a default range)
	/// and gives its edits, the last first so that they can be applied in order; null when the
	/// formatter gives no result. Flag 2 is passed when formatting reaches the end of the file. The
	/// formatter works on UTF-8 bytes: the offsets are turned into bytes and back.
	/// </summary>
	public static System.Collections.Generic.List<TextChange> FormatSourceFile(RemoteTextBuffer formatter, string filePath, EditorSession editor, ZalmeZa.Editor.Coordinates.SourceRange range, bool toEnd)
	{
		var document = (ISourceDocument)editor;
		string text = document.TextInRange(ZalmeZa.Editor.Coordinates.SourceRange.EntireDocument, false) ?? "";
		int start = 0, end = text.Length;
		if (!range.Equals(default(ZalmeZa.Editor.Coordinates.SourceRange)))
		{
			start = document.GetPositionOf(range.InclusiveStart);
			end = document.GetPositionOf(range.ExclusiveEnd);
		}
		if (end < start)
		{
			int swap = end;
			end = start;
			start = swap;
		}

		var encoding = System.Text.Encoding.UTF8;
		byte[] bytes = encoding.GetBytes(text);
		int byteStart = encoding.GetByteCount(text.Substring(0, start));
		int byteEnd = byteStart + encoding.GetByteCount(text.Substring(start, end - start));
		int cursor = 0;
		byte[] replacementData = null;
		byte[] result = formatter.Format(filePath, bytes, byteStart, byteEnd - byteStart, ref cursor, ref replacementData, toEnd ? 2 : 0);
		if (result == null)
			return null;

		var edits = new System.Collections.Generic.List<TextChange>();
		foreach (var replacement in System.Linq.Enumerable.OrderByDescending(RemoteTextBuffer.DecodeReplacements(result, replacementData ?? new byte[0]), r => r.Offset))
		{
			var from = document.GetCoordinates(encoding.GetCharCount(bytes, 0, replacement.Offset));
			var to = document.GetCoordinates(encoding.GetCharCount(bytes, 0, replacement.End()));
			edits.Add(new TextChange(new ZalmeZa.Editor.Coordinates.SourceRange(from, to), replacement.Text, TextChange.LineEndingMode.Original));
		}
		return edits;
	}

	public override string ToString()
	{
		return FilePath;
	}
}
