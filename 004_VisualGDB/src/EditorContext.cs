using System;
using System.IO;
using MeldeTia.Tools;

/// <summary>
/// The code sense of one source file open in an editor (ProjectCodeSense.OpenSourceFile): the
/// project it is parsed in, the editor's document, the translation unit it is parsed as (found in
/// the background by its TranslationUnitLocator) and the parse result it last got. It stays among
/// the project's active files until it is closed.
/// </summary>
public class EditorContext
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

	public EditorContext(ProjectCodeSense project, IDocumentHandle2 document, TranslationUnitLocator locator, bool isPrimary)
	{
		CodeSense = project;
		Document = document;
		IsPrimary = isPrimary;
		FilePath = document.Path.FullPath;
		_Locator = locator;
		_Registration = project.RegisterActiveFile(this);
	}

	public ILogger Logger => CodeSense.logger;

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
				if (_Handle.d == null && _Locator != null && !_Locator.IsRunning)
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
			if (handle.d == null)
				return null;

			SharedResource resource = CodeSense.CreateParseSession(handle, FilePath, DependencyFlags.Full, CodeSense.ReadSourceText(FilePath));
			if (resource == null)
				return null;

			_Resource?.Dispose();
			_Resource = SharedResource.Acquire(resource);
			return _Resource.Clone();
		}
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

	public override string ToString()
	{
		return FilePath;
	}
}
