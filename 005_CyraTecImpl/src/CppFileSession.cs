/*
 * Keeps one open C/C++ file in step with a Clang-based backend and turns editor events into
 * IntelliSense, navigation and typing-assist actions. At construction it settles the master
 * translation unit, either at once or by polling a background lookup on a UI timer, and it builds
 * the logging contexts and helper objects the other members use. Parses are run by ReparseFile,
 * serialized by parseLock, and stored in currentParse under stateLock. Edits that arrive during a
 * parse are collected in pendingEdits and replayed onto the new parse, so its positions match the
 * buffer. Formatting uses the clang-format session when one was created and the token-based
 * indentation code when it was not. Dispose stops the pending lookup, releases the parse,
 * formatter and timer, and detaches the session from the backend and the service's file cache.
 */
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.TextManager.Interop;
using MeldeTia.Tools;
using Dravidor.LanguageServices.Interfaces;
using ZalmeZa;
using GalleRio;
using GalleRio.CppEngine;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using VisualGDB.Backend.AdvancedAnalysis;
using IHighLevelHeaderDiscoveryTip = CppProjectEngine.Interfaces.IHighLevelHeaderDiscoveryTip;
using ITopSourceBarModel = CppProjectEngine.Interfaces.ITopSourceBarModel;
using IDeclarationSearchBarModel = CppProjectEngine.Interfaces.IDeclarationSearchBarModel;
using KeywordKind = CharClassifier.KeywordKind;
using LineToken = SourceRangeHelper.LineToken;
using TokenizedLines = SourceRangeHelper.TokenizedLines;
using CppProjectEngine.Interfaces;
using ZalmeZa.Editor.Coordinates;

internal class CppFileSession : IEditSession, IDisposable, ISmartTagLocator
{
	private CodeSenseBackend backend;
	private readonly ClangIntelliSenseService service;
	private readonly string projectFile;
	private readonly string filePath;
	private readonly AutoCloseBracketHandler bracketHandler;
	public readonly ContextLogger.ILogContext CodeCompletionLog;
	public readonly ContextLogger.ILogContext FileOperationsLog;
	public readonly ContextLogger.ILogContext FormattingLog;
	public readonly ContextLogger.ILogContext SmartTagsLog;
	public readonly ContextLogger.ILogContext CodeMapLog;
	/// <summary>
	/// Background lookup of the unit that includes this file. It is non-null only while a lookup is
	/// outstanding, is guarded by masterUnitLock, and is cleared by the timer tick once the lookup
	/// completes, or by Dispose.
	/// </summary>
	private PendingMasterUnit pendingMasterUnit;
	/// <summary>
	/// A Windows Forms timer, so OnMasterUnitTimerTick runs on the UI thread at the default 100 ms
	/// interval. It exists only while a lookup is being polled.
	/// </summary>
	private System.Windows.Forms.Timer masterUnitTimer;
	/// <summary>
	/// Set from backend.IsFileOpen when the constructor adopts a unit at once, and set to false by
	/// WaitForMasterUnit; the timer tick does not set it back to true. Read through IsNotBuilt.
	/// </summary>
	private bool isBuilt;
	/// <summary>
	/// Filled in together with MasterUnit by the pending lookup; IsStandaloneSource combines it
	/// with the unit's validity and path.
	/// </summary>
	private bool isDirectSource;
	/// <summary>
	/// The session reference for the latest parse, owned by this object. It is swapped only under
	/// stateLock, and the old reference is disposed after the lock is released.
	/// </summary>
	private SearchSession.SessionReference currentParse;
	private readonly SmartTagHost smartTagHost;
	private readonly CodeAnnotationManager2 annotations;
	public readonly SymbolCacheStore SymbolCache;
	/// <summary>
	/// Node created once and handed to the service, so the service can link and unlink this session
	/// in its file cache (SetActiveDocument, RemoveFromFileCache).
	/// </summary>
	private readonly LinkedListNode<CppFileSession> cacheNode;
	private readonly CodeSenseBackend.ClangFormatSession clangFormat;
	private bool disposed;
	/// <summary>
	/// Created lazily by WaitForMasterUnit. Null means no background lookup was ever started, and
	/// Dispose and ReparseFile check for that before locking.
	/// </summary>
	private object masterUnitLock;
	private ITopSourceBarModel encodingTip;
	private ITopSourceBarModel detachedSourceTip;
	private IDeclarationSearchBarModel declarationSearchBar;
	/// <summary>
	/// Non-null only from the moment ReparseFile snapshots the text until it installs the new
	/// parse. ApplyRange appends every edit made in that window so it can be replayed.
	/// </summary>
	private List<ISmartTagSpanProvider> pendingEdits;
	private readonly ar referenceHighlighter;
	/// <summary>
	/// Set by SetLastTypedChar and consumed by the next HandleCharWithFlag call, which resets it
	/// whatever the outcome.
	/// </summary>
	private char lastTypedChar;
	/// <summary>
	/// Passed by ref to the rename dialog, so the choice made there carries over to later renames
	/// in this session.
	/// </summary>
	private bool renameOption;
	private IPositionTracker positioner;
	/// <summary>
	/// Set at construction and on every ApplyRange; ElapsedMilliseconds measures from it.
	/// </summary>
	private DateTime lastEditTime;
	private int indentSize;
	private bool useTabs;
	/// <summary>
	/// Serializes whole ReparseFile runs, so two parses of this file never overlap or race to
	/// install their results.
	/// </summary>
	private object parseLock;
	/// <summary>
	/// Guards currentParse and pendingEdits. The text snapshot and the creation of the edit list
	/// share one critical section, so no edit can fall between them.
	/// </summary>
	private object stateLock;
	public int Generation;

	public CppFileSession(ClangIntelliSenseService service, string projectFile, CodeSenseBackend backend, string filePath, PendingMasterUnit pending)
	{
		// The indent defaults of 4 and tabs are overwritten a few lines below by the IDE's
		// settings.
		this.lastEditTime = DateTime.Now;
		this.indentSize = 4;
		this.useTabs = true;
		this.parseLock = new object();
		this.stateLock = new object();
		this.Generation = -1;
		this.cacheNode = new LinkedListNode<CppFileSession>(this);
		// The handler is created only when the setting is on at construction time. The
		// BracketMatchingEnabled setter can toggle an existing handler but cannot create one
		// later.
		if (service.Settings.TypingAssist.InsertMatchingBrackets)
			this.bracketHandler = new AutoCloseBracketHandler();
		this.service = service;
		this.projectFile = projectFile;
		this.backend = backend;
		this.filePath = filePath;
		this.SymbolCache = new SymbolCacheStore();
		this.CodeCompletionLog = service.Logger.CreateContext(ContextLogger.Component.CodeCompletion, null, false);
		this.FileOperationsLog = service.Logger.CreateContext(ContextLogger.Component.FileOperations, null, false);
		this.FormattingLog = service.Logger.CreateContext(ContextLogger.Component.Formatting, null, false);
		this.SmartTagsLog = service.Logger.CreateContext(ContextLogger.Component.SmartTags, null, false);
		this.CodeMapLog = service.Logger.CreateContext(ContextLogger.Component.CodeMap, null, false);
		this.smartTagHost = new SmartTagHost(service, this, this.SmartTagsLog);
		this.annotations = new CodeAnnotationManager2(this);
		this.referenceHighlighter = new ar(this);
		// Replaces the defaults above with the editor's current indent size and tab choice before
		// anything formats.
		service.IdeServices.n(out this.indentSize, out this.useTabs);
		this.FormattingLog.Info2(string.Format("Indentation size: {0}, will insert ", this.indentSize) + (this.useTabs ? "tabs" : "spaces"));
		FileHandle unit = default(FileHandle);
		// When pending.t returns true, the unit it fills in becomes MasterUnit and isBuilt comes
		// from the backend. Otherwise the file's own handle stands in as MasterUnit until the
		// timer finds a unit that includes it.
		if (pending.t(0, ref unit, ref this.isDirectSource))
		{
			this.MasterUnit = unit;
			this.isBuilt = backend.IsFileOpen(unit);
		}
		else
		{
			this.isDirectSource = false;
			this.FileOperationsLog.InfoFormat("{0} is not built directly. Looking up for files including it in the background...", this.filePath);
			this.MasterUnit = backend.GetFileHandle(filePath);
			this.WaitForMasterUnit(pending);
		}
		// A failure to check the encoding must not abort construction, so it is swallowed here;
		// Positioner's setter runs the check again later.
		try
		{
			this.UpdateEncodingState(null);
		}
		catch
		{
		}
		// On failure clangFormat stays null, and every formatting path in this class then falls
		// back to the built-in indentation code.
		try
		{
			this.clangFormat = this.backend.GetClangFormatSession(this.filePath);
		}
		catch (Exception ex)
		{
			this.CoreLog.ReportException(ex, "while trying to create a code formatting backend");
		}
	}

	public FileHandle MasterUnit { get; private set; }

	/// <summary>
	/// Starts, or restarts, polling for a master unit. Any earlier lookup is stopped and disposed
	/// before the new one is stored, so at most one lookup and one timer belong to the session at a
	/// time.
	/// </summary>
	private void WaitForMasterUnit(PendingMasterUnit pending)
	{
		if (this.masterUnitLock == null)
			this.masterUnitLock = new object();
		this.isBuilt = false;
		// Disposes the previous timer first, so a restart never leaves two tick handlers running.
		this.masterUnitTimer?.Dispose();
		lock (this.masterUnitLock)
		{
			if (this.pendingMasterUnit != null)
			{
				// The earlier lookup is passed 100 through s and then disposed while the lock is
				// held, so the timer tick cannot pick it up halfway.
				this.pendingMasterUnit.s(100);
				this.pendingMasterUnit.Dispose();
			}
			this.pendingMasterUnit = pending;
		}
		this.masterUnitTimer = new System.Windows.Forms.Timer();
		this.masterUnitTimer.Tick += this.OnMasterUnitTimerTick;
		this.masterUnitTimer.Enabled = true;
	}

	/// <summary>
	/// Runs on the UI thread each tick. It adopts the lookup's result once pendingMasterUnit.t
	/// reports one, refreshes the detached-source tip, and hands the change of unit to a background
	/// thread.
	/// </summary>
	private void OnMasterUnitTimerTick(object sender, EventArgs e)
	{
		try
		{
			FileHandle newUnit = default(FileHandle);
			FileHandle previousUnit = default(FileHandle);
			PendingMasterUnit completed = null;
			// The read and the clearing of pendingMasterUnit happen under masterUnitLock, so they
			// cannot interleave with WaitForMasterUnit or Dispose replacing it.
			lock (this.masterUnitLock)
			{
				bool isDirect = false;
				// With no pending lookup the null-conditional yields null, which becomes false,
				// and the tick leaves the unit unchanged.
				if (this.pendingMasterUnit?.t(0, ref newUnit, ref isDirect) ?? false)
				{
					this.isDirectSource = isDirect;
					previousUnit = this.MasterUnit;
					this.MasterUnit = newUnit;
					completed = this.pendingMasterUnit;
					this.pendingMasterUnit = null;
				}
			}
			// The timer is stopped only once a lookup has completed. Until then it keeps ticking
			// and asking again.
			if (completed != null)
			{
				this.masterUnitTimer.Enabled = false;
				this.FileOperationsLog.InfoFormat("Found a source file that includes {0}: {1}.", this.filePath, newUnit.Path ?? "");
				completed.Dispose();
			}
			// Shows the tip only when the resulting unit is invalid, its path is empty and the
			// warning setting is on; a ".h" or ".hpp" name, in any letter case, selects the header
			// wording. The tip is re-evaluated on every tick.
			if (!this.MasterUnit.IsValid && string.IsNullOrEmpty(this.MasterUnit.Path) && this.backend.Plugin.Settings.ErrorReporting.WarnAboutDetachedSources)
				this.detachedSourceTip = new DetachedSourceTip(this, this.filePath.EndsWith(".h", StringComparison.InvariantCultureIgnoreCase) || this.filePath.EndsWith(".hpp", StringComparison.InvariantCultureIgnoreCase));
			else
				this.detachedSourceTip = null;
			// previousUnit is valid only when this tick replaced a valid unit. The backend is then
			// told about the change on a worker thread, and the reparse request is posted back to
			// the UI thread.
			if (previousUnit.IsValid)
				new Thread(delegate()
				{
					try
					{
						this.backend.ReportTuChange(previousUnit, this.filePath);
						this.LanguageService.PostToUiThread(this.RequestReparseAfterMasterChange);
					}
					catch
					{
					}
				}).Start();
		}
		catch (System.Runtime.Remoting.RemotingException)
		{
			// Drops the lookup after a remoting failure, so later ticks stop calling it.
			this.pendingMasterUnit = null;
		}
		catch (Exception ex)
		{
			this.FileOperationsLog.ReportException(ex, "while trying to apply new master TU for " + this.filePath);
		}
	}

	/// <summary>
	/// Searches symbols within the current master unit, not just this file.
	/// </summary>
	public SymbolEntry[] FindSymbols(string name, string[] scopes)
	{
		return this.backend.p(this.MasterUnit, name, scopes);
	}

	/// <summary>
	/// Tears down in dependency order: the pending lookup first, then the parse, which is detached
	/// under stateLock and disposed outside it, then the formatter and timer, and finally the
	/// backend registration and cache entry. disposed is set last and checked by
	/// ReportParseResults.
	/// </summary>
	public void Dispose()
	{
		if (this.masterUnitLock != null)
		{
			lock (this.masterUnitLock)
			{
				if (this.pendingMasterUnit != null)
				{
					this.pendingMasterUnit.s(100);
					this.pendingMasterUnit.Dispose();
					this.pendingMasterUnit = null;
				}
			}
		}
		SearchSession.SessionReference previous;
		lock (this.stateLock)
		{
			previous = this.currentParse;
			this.currentParse = null;
		}
		previous?.Dispose();
		this.clangFormat?.Dispose();
		this.masterUnitTimer?.Dispose();
		this.backend.HandleSourceFileClosed(this.MasterUnit, this);
		this.service.RemoveFromFileCache(this.cacheNode);
		this.referenceHighlighter?.Dispose();
		((IDisposable)this.declarationSearchBar)?.Dispose();
		this.disposed = true;
	}

	/// <summary>
	/// Defers the reparse request to the UI thread through the service; RestartReparse does the
	/// work there.
	/// </summary>
	public void ScheduleReparse()
	{
		this.LanguageService.PostToUiThread(this.RestartReparse);
	}

	/// <summary>
	/// Project-wide logger from the backend, used for failures that do not belong to one of the
	/// per-feature contexts.
	/// </summary>
	public ContextLogger.ILogContext CoreLog
	{
		get
		{
			return this.backend.ProjectLogger;
		}
	}

	/// <summary>
	/// Times the backend completion request on the code-completion log. Line and column are logged
	/// 1-based. A null result is logged as a warning but still returned; exceptions are logged and
	/// then rethrown to the caller.
	/// </summary>
	public op2 GetCompletions(int line, int column, bool flag1, bool flag2, bool flag3, CodeSenseBackend.ImmediateCompletionRequest request, string prefix = null)
	{
		try
		{
			op2 result;
			using (this.CodeCompletionLog.TimeOperation("Code Completion at {0}:({1},{2})", Path.GetFileName(this.filePath), line + 1, column + 1))
				result = this.backend.RequestCompletions(this.MasterUnit, this.filePath, line, column, flag1, flag2, flag3, request, prefix);
			if (result == null)
				this.CodeCompletionLog.Warn("Code completion yielded a null result");
			else
				this.CodeCompletionLog.InfoFormat("Code completion yielded {0} suggestions (raw time: {1}/{2}/{3}/{4} msec)", result.i(), result.a.b, result.a.a, result.a.d, result.a.c);
			return result;
		}
		catch (Exception ex)
		{
			this.CodeCompletionLog.ReportException(ex, "while trying to perform code completion");
			throw;
		}
	}

	/// <summary>
	/// Same pattern as GetCompletions, applied to argument hints: times and logs the request, then
	/// returns the result. An empty or null h array is only logged as a warning.
	/// </summary>
	public hf1 GetSignatureHelp(int line, int column, CodeSenseBackend.ImmediateCompletionRequest request)
	{
		try
		{
			StaticHelpers.DoNothing();
			hf1 result;
			using (this.CodeCompletionLog.TimeOperation("Function argument hint request at {0}:({1},{2})", Path.GetFileName(this.filePath), line + 1, column + 1))
				result = this.backend.GetArgumentHints(this.MasterUnit, this.filePath, line, column, request);
			if (result.h == null || result.h.Length == 0)
				this.CodeCompletionLog.Warn("Argument hint request yielded no results");
			else
				this.CodeCompletionLog.InfoFormat("Found {0} callable functions", result.h.Length);
			return result;
		}
		catch (Exception ex)
		{
			this.CodeCompletionLog.ReportException(ex, "while trying to build function argument hint");
			throw;
		}
	}

	/// <summary>
	/// Queries the backend with MasterUnit, so the answer reflects the unit that includes this file
	/// rather than the file alone.
	/// </summary>
	public string[] GetIncludeSearchPaths()
	{
		try
		{
			return this.backend.GetIncludedFiles(this.MasterUnit);
		}
		catch (Exception ex)
		{
			this.CodeCompletionLog.ReportException(ex, "while trying to query include search path");
			throw;
		}
	}

	/// <summary>
	/// Releases this session's source file in the backend and always reports success.
	/// </summary>
	public void Commit(out bool committed)
	{
		this.backend.ReleaseSourceFile(this);
		committed = true;
	}

	/// <summary>
	/// Milliseconds since the last ApplyRange, or since construction when nothing has been edited
	/// yet.
	/// </summary>
	public int ElapsedMilliseconds
	{
		get
		{
			return (int)(DateTime.Now - this.lastEditTime).TotalMilliseconds;
		}
	}

	/// <summary>
	/// Code page 0 counts as UTF-8, and so does Encoding.UTF8.CodePage (65001). When no Positioner
	/// is set, UpdateEncodingState reads 0 and shows no encoding tip.
	/// </summary>
	private static bool IsUtf8CodePage(int codePage)
	{
		return codePage == 0 || codePage == Encoding.UTF8.CodePage;
	}

	/// <summary>
	/// Chooses the encoding-related top-bar tip. Lone carriage returns take precedence. After that,
	/// wide characters in a file whose code page is not UTF-8 produce the encoding tip, and
	/// otherwise the tip is cleared. Passing null text loads the file through the backend.
	/// </summary>
	public void UpdateEncodingState(string text)
	{
		if (text == null)
			text = this.backend.LoadSourceText(this.filePath).Text;
		if (ClangIntelliSenseService.HasLoneCarriageReturn(text))
		{
			// An existing tip object is kept rather than rebuilt, so repeated checks do not
			// replace the model the bar is bound to.
			if (this.encodingTip == null)
				this.encodingTip = new LineEndingFixModel(this);
		}
		else
		{
			if (this.service.Settings.Other.ShowUnsupportedEncodingHints && this.ContainsWideChars(text))
			{
				if (!IsUtf8CodePage(this.Positioner?.Position ?? 0))
				{
					if (this.encodingTip == null)
						this.encodingTip = new EncodingFixModel(this);
					// Returns early so that the clearing below is skipped while the encoding tip
					// applies.
					return;
				}
			}
			this.encodingTip = null;
		}
	}

	/// <summary>
	/// Any UTF-16 unit above 255 counts. For example 'é' (233) does not count, while '€' (8364)
	/// does.
	/// </summary>
	private bool ContainsWideChars(string text)
	{
		for (int i = 0; i < text.Length; i++)
			if (text[i] > 255)
				return true;
		return false;
	}

	/// <summary>
	/// Starts a fresh translation-unit lookup for this file and polls it; the Refresh button of
	/// DetachedSourceTip calls this.
	/// </summary>
	private void RefreshMasterUnit()
	{
		this.WaitForMasterUnit(this.backend.RequestTranslationUnit(this.FilePath, false, default(FileHandle), false, false));
	}

	/// <summary>
	/// Picks one model for the bar above the editor. The declaration search bar wins while it stays
	/// relevant and is dropped once IsRelevant becomes false; after it come the encoding tip and
	/// then the detached-source tip.
	/// </summary>
	public ITopSourceBarModel TopSourceBar
	{
		get
		{
			// On a null bar the null-conditional yields null, not false, so nothing is cleared.
			if (this.declarationSearchBar?.IsRelevant == false)
				this.declarationSearchBar = null;
			ITopSourceBarModel searchBar = this.declarationSearchBar;
			return searchBar ?? this.encodingTip ?? this.detachedSourceTip;
		}
	}

	/// <summary>
	/// Propagates one buffer edit to every tracker, in a fixed order, and then to the backend.
	/// Exceptions are logged so that an edit event never fails back into the editor.
	/// </summary>
	public void ApplyRange(ITextBuffer buffer, SourceCoordinates start, SourceCoordinates oldEnd, SourceCoordinates newEnd, bool flag)
	{
		try
		{
			this.lastEditTime = DateTime.Now;
			ISmartTagSpanProvider edit = new ISmartTagSpanProvider(start, oldEnd, newEnd);
			this.bracketHandler?.UpdateAfterEdit(start, oldEnd, newEnd);
			this.smartTagHost?.a(buffer, edit);
			this.SymbolCache.e(buffer, edit);
			this.annotations.Render(buffer, edit);
			// Under stateLock the edit is queued for a reparse in flight and is also applied to
			// the current parse context, so the context keeps mapping positions onto the edited
			// buffer.
			lock (this.stateLock)
			{
				this.pendingEdits?.Add(edit);
				this.currentParse?.Session?.Context?.ApplyEdit(start, oldEnd, newEnd);
			}
			// Re-registers the live buffer with the backend and tells the service this path
			// changed.
			this.backend.RegisterOpenBuffer(this.filePath, buffer.GetTextLines(), this);
			this.service.NotifyChanged(this.filePath);
		}
		catch (Exception ex)
		{
			this.CoreLog.ReportException(ex, "while trying to process source change event");
		}
	}

	/// <summary>
	/// Registers an editor buffer for this file with the backend without recording an edit.
	/// </summary>
	public void BindLines(IVsTextLines lines)
	{
		try
		{
			this.backend.RegisterOpenBuffer(this.filePath, lines, this);
		}
		catch (Exception ex)
		{
			this.CoreLog.ReportException(ex, "while trying to process source change event");
		}
	}

	internal void ResetEngine()
	{
		this.backend.RefreshOpenBuffers();
	}

	/// <summary>
	/// Asks the backend for the description of completion entry index. On failure it logs under the
	/// parser component and returns an empty string with a null description instead of throwing.
	/// </summary>
	internal string GetSuggestionDescription(int line, int column, bool flag1, op2 completions, int index, bool flag2, out a63 description)
	{
		try
		{
			return this.backend.j7(this.filePath, line, column, flag1, completions, index, flag2, out description, null, false)?.ToString();
		}
		catch (Exception ex)
		{
			this.service.Logger.Log(ContextLogger.EntryType.Exception, ContextLogger.Component.CppParser, ex.Message + " while trying to retrieve description for a suggestion entry", ex, default(TimeSpan?));
			description = null;
			return "";
		}
	}

	public string FilePath
	{
		get
		{
			return this.filePath;
		}
	}

	public ClangIntelliSenseService LanguageService
	{
		get
		{
			return this.service;
		}
	}

	public int IndentSize
	{
		get
		{
			return this.indentSize;
		}
	}

	public bool UseTabs
	{
		get
		{
			return this.useTabs;
		}
	}

	/// <summary>
	/// Classifies a line for indentation from its text alone. After tabs and spaces are trimmed, a
	/// leading '#' means Preprocessor. Otherwise the longest prefix of characters accepted by
	/// CharClassifier.e is compared with the keywords below.
	/// </summary>
	private static LineKind ClassifyLine(string line)
	{
		string trimmed = line.Trim(new char[]
		{
			'\t',
			' '
		});
		if (trimmed.StartsWith("#"))
			return LineKind.Preprocessor;
		int length;
		for (length = 0; length < trimmed.Length; length++)
		{
			if (!CharClassifier.e(trimmed[length]))
				break;
		}
		if (length == -1)
			length = trimmed.Length;
		switch (trimmed.Substring(0, length))
		{
		case "case":
		case "default":
			return LineKind.CaseLabel;
		case "private":
		case "protected":
		case "public":
			return LineKind.AccessSpecifier;
		default:
			// The remainder after the prefix must be exactly ':' once trimmed. So "retry :" gives
			// Label, while "x: y" stays Plain.
			if (length != 0 && trimmed.Substring(length).Trim() == ":")
				return LineKind.Label;
			break;
		}
		return LineKind.Plain;
	}

	/// <summary>
	/// Tests whether the caret position falls in a comment, string or character literal. It
	/// classifies token.depth when that is non-zero, and otherwise the value from
	/// buffer.GetLineLength(line).
	/// </summary>
	private bool IsInsideCommentOrString(IVsTextView view, ITextBuffer buffer, int line, int column)
	{
		ClassifiedToken token = buffer.GetToken(line, column);
		KeywordKind kind;
		if (token.depth != 0)
			kind = v4.c(token.depth);
		else
			kind = v4.c(buffer.GetLineLength(line));
		return kind == KeywordKind.Comment || kind == KeywordKind.StringLiteral || kind == KeywordKind.CharLiteral;
	}

	/// <summary>
	/// Typing-assist entry point for each typed character. A '{' may close an indented block or be
	/// handed to the bracket handler; ':' re-indents labels; '*' and '!' drive comment helpers;
	/// ';', '}', '{' and 'e' trigger statement auto-formatting or brace un-indenting.
	/// </summary>
	public void HandleChar(IVsTextView view, char ch, ITextBuffer buffer)
	{
		// True when bracket auto-completion must not act on this '{', either because a matching
		// '}' already exists or because the brace was placed after a block.
		bool suppressed = false;
		if (ch == '{')
		{
			try
			{
				int line, column;
				if (ErrorHandler.Succeeded(view.GetCaretPos(out line, out column)))
				{
					// A '}' already waiting below at the brace's column means the pair is
					// complete, so no second brace is added.
					if (this.HasMatchingClosingBrace(buffer, line, column))
						suppressed = true;
					int blockStart, blockLength;
					// When enabled, a '{' typed before an indented run of lines whose braces
					// balance gets its '}' after that run instead of right after the caret.
					if (!suppressed && this.service.Settings.TypingAssist.InsertBracesAroundIndentedStatements && this.FindIndentedBlock(buffer, line, column, out blockStart, out blockLength) && this.AreBracesBalanced(view, buffer, blockStart, blockLength))
					{
						suppressed = true;
						int lastLine = blockStart + blockLength - 1;
						string lastLineText;
						if (ErrorHandler.Succeeded(view.GetTextStream(lastLine, 0, lastLine + 1, 0, out lastLineText)))
						{
							// Keeps the block's own line ending. For example "    x++;\r\n" trims
							// to 8 characters, so lineEnding is "\r\n" and the inserted brace uses
							// the same style.
							string lineEnding = lastLineText.Substring(lastLineText.TrimEnd(new char[]
							{
								'\r',
								'\n'
							}).Length);
							// The closing brace takes its indent from the line above the caret,
							// the line that owns the block.
							string indent = y7.b(buffer.GetLine(line - 1));
							string insertion = lineEnding + indent + "}";
							// Zero characters are replaced at the end of the block's last line, so
							// the text becomes newline, indent and "}". The new line is then
							// re-indented with the same trigger that '}' uses, and the method
							// returns without running the bracket handler.
							view.ReplaceTextOnLine(lastLine, lastLineText.Length - lineEnding.Length, 0, insertion, insertion.Length);
							this.ReformatStatement(view, buffer, lastLine + 1, indent.Length, va2.f);
							return;
						}
					}
				}
			}
			catch (Exception ex)
			{
				this.FormattingLog.ReportException(ex, "while trying to check whether an opening brace needs completing");
			}
		}
		if (ch == '{')
			this.FormattingLog.InfoFormat("Opening brace typed: bracket matching {0}, this occurence will be {1}", this.bracketHandler != null ? "enabled" : "disabled", suppressed ? "suppressed" : "processed");
		// The bracket handler sees every typed character, not only braces, unless this '{' was
		// suppressed above.
		if (this.bracketHandler != null && !suppressed)
			this.bracketHandler.OnTypedChar(view, ch, buffer);
		if (ch == ':')
		{
			try
			{
				int line, column;
				if (ErrorHandler.Succeeded(view.GetCaretPos(out line, out column)))
				{
					// A ':' inside a comment or literal never changes indentation.
					if (this.IsInsideCommentOrString(view, buffer, line, column))
						return;
					string lineText = buffer.GetLine(line);
					string oldIndent = y7.b(lineText);
					string newIndent;
					// With clang-format the line is measured as it stands, with no placeholder
					// inserted; a null answer keeps the current indent.
					if (this.clangFormat != null)
						newIndent = this.ComputeClangFormatIndent(buffer, line, null) ?? oldIndent;
					else
					{
						LineKind kind = ClassifyLine(lineText);
						// Without clang-format, only labels, case labels, access specifiers or a
						// line that so far holds only a scope prefix ending in "::" are
						// re-indented.
						if (kind != LineKind.Plain || this.IsScopePrefixOnly(lineText, column))
						{
							string closingIndent;
							newIndent = this.ComputeIndentation(view, buffer, line, this.indentSize, this.useTabs, kind, out closingIndent, false);
						}
						else
							newIndent = oldIndent;
					}
					// The line is rewritten only when the indent changes, and the caret moves by
					// the difference. For example, an old indent of 8 and a new one of 4 give a
					// delta of -4, so column 14 becomes 10.
					if (newIndent != oldIndent)
					{
						view.ReplaceTextOnLine(line, 0, oldIndent.Length, newIndent, newIndent.Length);
						int delta = newIndent.Length - oldIndent.Length;
						view.SetCaretPos(line, column + delta);
					}
				}
			}
			catch (Exception ex)
			{
				this.FormattingLog.ReportException(ex, "while trying to reformat a line triggered by ':'");
			}
		}
		else if (ch != ';' && ch != '}' && ch != '{' && ch != 'e')
		{
			if (ch == '*')
			{
				int line, column;
				// Auto-closing a block comment needs the setting on, the caret at column 2 or
				// later, and the position classified as Comment.
				if (this.backend.Plugin.Settings.Comments.AutoCloseBlockComments && ErrorHandler.Succeeded(view.GetCaretPos(out line, out column)) && column >= 2 && v4.c(buffer.GetToken(line, column).depth) == KeywordKind.Comment)
				{
					string lineText = buffer.GetLine(line);
					// The character before the typed '*' must be '/'. For example, typing '*'
					// after "x /" leaves the caret at column 4 with '/' at index 2.
					if (lineText.Length >= column && lineText[column - 2] == '/')
					{
						bool followedByText = false;
						if (lineText.Length > column && !char.IsWhiteSpace(lineText[column]))
							followedByText = true;
						if (!followedByText)
						{
							buffer.ApplyEdits(new KeyValuePair<TextSpan, string>[]
							{
								new KeyValuePair<TextSpan, string>(TextSpanConverter.f(SourceRange.f(new SourceCoordinates(line, column))), "*/")
							}, view, default(SourceRange?));
							view.SetCaretPos(line, column);
							return;
						}
					}
				}
			}
			else
			{
				int line, column;
				if (ch == '!' && this.backend.Plugin.Settings.Comments.GenerateDoxygenCommentTemplates && ErrorHandler.Succeeded(view.GetCaretPos(out line, out column)) && column >= 3 && v4.c(buffer.GetToken(line, column).depth) == KeywordKind.Comment)
				{
					string lineText = buffer.GetLine(line);
					if (lineText.Length >= column && lineText[column - 3] == '/')
					{
						if (lineText[column - 2] == '/' || lineText[column - 2] == '*')
						{
							try
							{
								// Uses the existing parse without forcing a reparse; when none is
								// available no comment is generated.
								using (SearchSession.SessionReference reference = this.AcquireParseResult(false, false))
								{
									if (reference?.Session?.Context != null)
										this.InsertDoxygenComment(reference.Session.Context, view, buffer, new SourceCoordinates(line, column), lineText[column - 2] == '*');
								}
							}
							catch (Exception ex)
							{
								this.backend.Plugin.LogException(ex, "while trying to build a structured function comment");
							}
						}
					}
				}
			}
		}
		else
		{
			// Re-reads settings before deciding, since the auto-format switches below are read
			// live from them.
			this.service.SynchronizeSettings();
			int line, column;
			if (!ErrorHandler.Succeeded(view.GetCaretPos(out line, out column)))
				return;
			if (this.IsInsideCommentOrString(view, buffer, line, column))
				return;
			bool autoFormat = false;
			// va2.b is the trigger for a character that no case below matches.
			va2 trigger = va2.b;
			switch (ch)
			{
			case ';':
				autoFormat = this.service.Settings.Formatting.AutoFormat.Semicolon;
				trigger = va2.d;
				break;
			case '}':
				autoFormat = this.service.Settings.Formatting.AutoFormat.ClosingBrace;
				trigger = va2.f;
				break;
			case '{':
				autoFormat = this.service.Settings.Formatting.AutoFormat.BraceCompletion;
				trigger = va2.g;
				break;
			case 'e':
			{
				string elseLine = buffer.GetLine(line);
				// 'e' formats only when the text before the caret ends with "else". The trigger is
				// still set to va2.h, but without that match autoFormat stays false.
				if (column <= elseLine.Length && elseLine.Substring(0, column).EndsWith("else"))
					autoFormat = this.service.Settings.Formatting.AutoFormat.ElseKeyword;
				trigger = va2.h;
				break;
			}
			}
			string lineText = buffer.GetLine(line);
			// A '{' is formatted only when the next non-blank character on the line is '}'. The
			// column moves past that brace so the pair is covered; for "if (x) {}" with the caret
			// at 8, column becomes 9.
			if (autoFormat && ch == '{')
			{
				int pos;
				for (pos = column; pos < lineText.Length; pos++)
					if (lineText[pos] != ' ' && lineText[pos] != '\t')
						break;
				if (pos < lineText.Length && lineText[pos] == '}')
					column = pos + 1;
				else
					autoFormat = false;
			}
			// Typing ';' into "(;)" with the caret before ')' turns it into "();". For example,
			// "foo(;)" becomes "foo();".
			if (ch == ';' && lineText != null && column >= 2 && column < lineText.Length && lineText[column] == ')' && lineText[column - 1] == ';' && lineText[column - 2] == '(' && this.service.Settings.TypingAssist.MoveSemicolonOutsideBrackets)
			{
				int pos;
				// Steps back over whitespace before '('. If the token found there is classified
				// Keyword, the text is left alone.
				for (pos = column - 3; pos > 0 && char.IsWhiteSpace(lineText[pos]); pos--)
				{
				}
				if (pos > 0 && v4.c(buffer.GetToken(line, pos).depth) != KeywordKind.Keyword)
					view.ReplaceTextOnLine(line, column - 1, 2, ");", 2);
			}
			if (autoFormat)
			{
				// For else the reformat starts at the 'e' of "else", four columns back; for the
				// other triggers it starts at the typed character.
				if (trigger == va2.h)
					this.ReformatStatement(view, buffer, line, column - 4, trigger);
				else
					this.ReformatStatement(view, buffer, line, column - 1, trigger);
				return;
			}
			else if ((this.bracketHandler == null | suppressed) && (ch == '{' || ch == '}') && !this.service.Settings.Formatting.Indentation.IndentBraces && this.service.Settings.Formatting.Indentation.UnindentTypedClosingBraces)
			{
				if (lineText == null)
				{
					this.FormattingLog.InfoFormat("Failed to get line #{0}", line);
					return;
				}
				this.FormattingLog.Info2("Automatically un-indenting a line with '{': '" + lineText + "'");
				string indent = y7.b(lineText);
				// Proceeds only when the y7.b prefix is exactly column - 1 characters long, so
				// nothing but that prefix precedes the typed brace.
				if (indent == null || indent.Length != column - 1)
					return;
				// One unit is a tab, or indentSize spaces; with spaces and size 4 the unit is "
				// ", and four characters are removed from the start of the line.
				string unit = this.useTabs ? "\t" : new string(' ', this.indentSize);
				this.FormattingLog.InfoFormat("Indentation: '{0}', expected: '{1}'", indent.Replace("\t", "\\t"), unit.Replace("\t", "\\t"));
				if (!indent.StartsWith(unit))
					return;
				view.ReplaceTextOnLine(line, 0, unit.Length, "", 0);
			}
		}
	}

	/// <summary>
	/// Checks that lines line through line+count-1 contain balanced braces and no preprocessor
	/// tokens. It returns false when the first line starts inside a comment or literal. For example
	/// "{ }" nets 0 and passes, while a lone "if (a) {" nets 1 and fails.
	/// </summary>
	private bool AreBracesBalanced(IVsTextView view, ITextBuffer buffer, int line, int count)
	{
		string indent = y7.b(buffer.GetLine(line));
		if (this.IsInsideCommentOrString(view, buffer, line, indent.Length))
			return false;
		Tokenizer tokenizer = new Tokenizer(this.service.GetAnnotatedKeywords(), false);
		using (TokenizedLines lines = new TokenizedLines(this, null, line, 0, buffer))
		{
			int depth = 0;
			foreach (Tokenizer.g token in tokenizer.d(lines.EnumerateLineTokens(line, 0, null), true, false))
			{
				// Tokens on or after line+count are outside the block, so counting stops there.
				if (token.b.a >= line + count)
					break;
				if (token.c.b == KeywordKind.Bracket)
				{
					switch (token.e)
					{
					case "{":
						depth++;
						break;
					case "}":
						depth--;
						break;
					}
				}
				else if (token.c.b == KeywordKind.Preprocessor)
					return false;
			}
			if (depth != 0)
				return false;
		}
		return true;
	}

	/// <summary>
	/// Looks below the caret for an existing '}' at the typed brace's column. Blank and null lines
	/// are skipped, and only the first non-blank line is tested. For example, "    {" typed at
	/// column 5 matches a following "    }".
	/// </summary>
	private bool HasMatchingClosingBrace(ITextBuffer buffer, int line, int column)
	{
		for (int lineCount = buffer.GetLineCount(), i = line + 1; i < lineCount; i++)
		{
			string text = buffer.GetLine(i);
			if (text != null)
			{
				string indent = y7.b(text);
				if (text.Length > indent.Length && indent.Length == column - 1 && text[column - 1] == '}')
				{
					this.FormattingLog.InfoFormat("Found a closing bracket at the same indentation level (line {0}, level {1}). Bracket matching suppressed.", line, column - 1);
					return true;
				}
				// A non-blank line that is not the matching brace ends the search.
				if (indent.Length != text.Length)
					break;
			}
		}
		return false;
	}

	/// <summary>
	/// Finds the run of lines below the caret that are indented deeper than the owning line. When
	/// the caret line is just "{", the owning line is the one above it. count covers everything
	/// from line+1 through the last deeper line, including blank lines inside the run.
	/// </summary>
	private bool FindIndentedBlock(ITextBuffer buffer, int line, int column, out int firstLine, out int count)
	{
		firstLine = count = 0;
		string text = buffer.GetLine(line);
		if (text == null)
			return false;
		if (text.Trim() == "{")
		{
			text = buffer.GetLine(line - 1);
			if (text == null)
				return false;
		}
		string baseIndent = y7.b(text);
		firstLine = line + 1;
		int lastLine = -1;
		string blockIndent = null;
		for (int lineCount = buffer.GetLineCount(), i = line + 1; i < lineCount; i++)
		{
			text = buffer.GetLine(i);
			if (text != null)
			{
				string indent = y7.b(text);
				if (indent.Length == text.Length)
				{
					// A blank first line below the caret means there is no block.
					if (i == line + 1)
						return false;
				}
				else
				{
					if (indent.Length > baseIndent.Length && indent.StartsWith(baseIndent))
					{
						if (blockIndent == null)
							blockIndent = baseIndent;
						else if (!indent.StartsWith(blockIndent))
						{
							count = lastLine - firstLine + 1;
							break;
						}
					}
					else
					{
						// The first line that is not deeper ends the block. If no deeper line has
						// been seen yet, there is no block.
						if (lastLine > 0)
						{
							count = lastLine - firstLine + 1;
							break;
						}
						return false;
					}
					lastLine = i;
				}
			}
		}
		// When the scan reaches the end of the buffer without meeting a shallower line, count
		// stays 0 and the result is false. For example, after "    if (x) {" with two lines at
		// indent 8 followed by one at indent 4, count is 2.
		return count > 0;
	}

	/// <summary>
	/// Builds a Doxygen comment from a snippet template for the function whose record lies on the
	/// line after the caret. The template is expanded with the current indent, a return line and
	/// one line per argument, and passed to buffer.SetMetadata with a range spanning the whole
	/// caret line.
	/// </summary>
	private void InsertDoxygenComment(ClangSourceAnalyzer parseResult, IVsTextView view, ITextBuffer buffer, SourceCoordinates position, bool blockComment)
	{
		if (parseResult?.RdbInfo?.d?.c == null || parseResult?.RdbInfo?.i == null)
			return;

		string nextLine = buffer.GetLine(position.Line + 1);
		if (nextLine == null)
			return;
		int length = nextLine.Length;
		int start = parseResult.GetOffset(new SourceCoordinates(position.Line + 1, 0), default(LocationMapper.MappingMode));
		int end = parseResult.GetOffset(new SourceCoordinates(position.Line + 1, length), default(LocationMapper.MappingMode));
		// Gives up when the next line cannot be mapped into the parsed text; a start offset of 0
		// also counts as unmapped here.
		if (end == -1 || start == 0)
			return;

		// Takes the first function record whose c offset lies in the half-open range [start, end)
		// of the next line.
		RdbInfoBlock.f.b function = parseResult.RdbInfo.d.c.FirstOrDefault(f => f.c >= start && f.c < end);
		if (function.b == null)
			return;
		string[] argNames = function.b.Select(index => StripScope(parseResult.RdbInfo.i[index].a)).ToArray();
		// Chooses the block or line snippet file from the "CommentTemplates" directory located
		// next to the path from BackgroundTaskQueue.e2.
		string templatePath = Path.Combine(Path.GetDirectoryName(BackgroundTaskQueue.e2()), "CommentTemplates\\" + (blockComment ? "DoxygenBlock.snippet" : "DoxygenLine.snippet"));
		if (!File.Exists(templatePath))
		{
			this.backend.Plugin.ReportError(new Exception(templatePath + " does not exist"));
			return;
		}
		string lineText = buffer.GetLine(position.Line);
		string indent = y7.b(lineText);
		StringBuilder comment = new StringBuilder();
		foreach (string templateLine in File.ReadAllLines(templatePath))
		{
			string text = templateLine.Replace("%indent%", indent);
			// Template lines containing %return% are kept only when function.a is true.
			if (text.Contains("%return%"))
			{
				if (!function.a)
					continue;
				text = text.Replace("%return%", "return");
			}
			// An %argname% line is repeated once per argument. For example, arguments "a" and "b"
			// produce two lines, and a function with no arguments drops the line.
			if (text.Contains("%argname%"))
			{
				foreach (string argName in argNames)
					comment.AppendLine(text.Replace("%argname%", argName));
			}
			else
				comment.AppendLine(text);
		}
		BackgroundTaskQueue.c1();
		buffer.SetMetadata(comment.ToString(), new SourceRange(new SourceCoordinates(position.Line, 0), new SourceCoordinates(position.Line, lineText.Length)));
	}

	/// <summary>
	/// Removes everything up to and including the first "::". "ns::x" becomes "x", "a::b::c"
	/// becomes "b::c", and a name without "::" comes back unchanged.
	/// </summary>
	private static string StripScope(string name)
	{
		int index = name.IndexOf("::");
		if (index == -1)
			return name;
		return name.Substring(index + 2);
	}

	/// <summary>
	/// True when "::" ends just before the caret and every earlier character is a space, a tab or a
	/// character CharClassifier.e accepts.
	/// </summary>
	private bool IsScopePrefixOnly(string line, int column)
	{
		if (column >= 2 && line[column - 1] == ':' && line[column - 2] == ':')
		{
			for (int i = 0; i < column - 2; i++)
				if (!CharClassifier.e(line[i]) && line[i] != '\t' && line[i] != ' ')
					return false;
			return true;
		}
		return false;
	}

	/// <summary>
	/// Re-indents the statement at (line, column) after a trigger character and applies the edits
	/// in one batch. For brace completion it may also add ';' after a type body and adjust the
	/// caret between the braces. Any failure is logged and leaves the buffer as it was.
	/// </summary>
	private void ReformatStatement(IVsTextView view, ITextBuffer buffer, int line, int column, va2 trigger)
	{
		try
		{
			using (TokenizedLines lines = new TokenizedLines(this, null, line, column, buffer))
			{
				bool hasLeadingToken = false;
				// Only the first token is examined. If it is neither an operator, a bracket nor a
				// keyword, the statement is left untouched.
				foreach (LineToken token in lines.EnumerateTokens(false, column, -1, false))
				{
					if (token.Token.b == KeywordKind.Operator || token.Token.b == KeywordKind.Bracket || token.Token.b == KeywordKind.Keyword)
						break;
					hasLeadingToken = true;
					break;
				}
				if (!hasLeadingToken)
				{
					Tokenizer tokenizer = new Tokenizer(this.service.GetAnnotatedKeywords(), false);
					IndentationEngine.ScopeInfo scope = IndentationEngine.FindScope(lines, line, column);
					SourceCoordinates position = new SourceCoordinates(line, column);
					// Only the first statement found at the position is formatted.
					List<e8> statements = IndentationEngine.ComputeEdits(lines, this.skipComments, scope, tokenizer, position, position, true, this.service.Settings.Formatting, null);
					e8 statement = null;
					if (statements != null && statements.Count > 0)
						statement = statements[0];
					if (statement != null)
					{
						gm1 selection = null;
						List<KeyValuePair<TextSpan, string>> edits;
						// With clang-format the statement's extent is formatted and the selection
						// is tracked through the edits; otherwise the indentation engine computes
						// the edits with the session's indent settings.
						if (this.clangFormat != null)
						{
							selection = new gm1(TextSpanConverter.b(view));
							edits = this.ComputeClangFormatEdits(buffer, new TextSpan { iStartLine = statement.i_2().b.a, iStartIndex = statement.i_2().c.e, iEndLine = statement.a_2().b.a, iEndIndex = statement.a_2().c.a }, false);
						}
						else
						{
							IndentationEngine engine = new IndentationEngine(scope, this.service.Settings.Formatting, statement.i_2().b.a, statement.a_2().b.a, trigger);
							engine.ApplyIndent(statement);
							edits = engine.ComputeIndents(buffer, this.indentSize, this.useTabs);
						}
						bool extraNewline = false;
						// After a '{' completion, the body is found according to the statement's
						// type. Control blocks use the control-block newline setting; type bodies
						// use the semicolon and type newline settings.
						if (trigger == va2.g && edits != null)
						{
							bool addSemicolon = false;
							xf3 body = null;
							e8 inner = statement;
							if (statement is oj)
								inner = (statement as oj).a;
							if (inner is ew && (inner as ew).a.Length != 0)
							{
								body = ((kx)(inner as ew).a[0]).e as xf3;
								extraNewline = this.service.Settings.Formatting.NewLines.ControlBlocksExtraNewline;
							}
							else if (inner is kx)
							{
								body = (inner as kx).e as xf3;
								extraNewline = this.service.Settings.Formatting.NewLines.ControlBlocksExtraNewline;
							}
							else if (inner is p52)
							{
								body = (inner as p52).g;
								addSemicolon = this.service.Settings.Formatting.AutoFormat.AddSemicolonToTypeBodies;
								extraNewline = this.service.Settings.Formatting.NewLines.TypesExtraNewline;
							}
							else if (inner is v11)
							{
								ql2 declaration = (inner as v11).f;
								body = new xf3 { h = ((sw)declaration).g, b = ((sw)declaration).e };
								addSemicolon = this.service.Settings.Formatting.AutoFormat.AddSemicolonToTypeBodies;
								extraNewline = this.service.Settings.Formatting.NewLines.TypesExtraNewline;
							}
							if (body != null)
							{
								// A ';' is added after a type body only when it is enabled and the
								// character after the closing brace is not already ';'.
								if (addSemicolon && body.b.f())
								{
									string closingLine = body.b.b.d;
									if (closingLine.Length <= body.b.c.a || closingLine[body.b.c.a] != ';')
									{
										bool insertSemicolon = true;
										SourceCoordinates semicolonPosition = new SourceCoordinates(body.b.b.a, body.b.c.a);
										for (int i = 0; i < edits.Count; i++)
										{
											// The semicolon must not collide with the formatter's
											// edits. If an edit covers the position it is dropped;
											// if an edit starts or ends there, ';' is prefixed to
											// that edit's text; otherwise a new insertion goes
											// first in the list.
											SourceCoordinates.SpanComparisonResult comparison = TextSpanConverter.e(semicolonPosition, edits[i].Key);
											if (comparison == SourceCoordinates.SpanComparisonResult.Inside || comparison == SourceCoordinates.SpanComparisonResult.Overlaps)
											{
												insertSemicolon = false;
												break;
											}
											else if (comparison == SourceCoordinates.SpanComparisonResult.StartsAt || comparison == SourceCoordinates.SpanComparisonResult.EndsAt)
											{
												KeyValuePair<TextSpan, string> edit = edits[i];
												edits[i] = new KeyValuePair<TextSpan, string>(edit.Key, ";" + edit.Value);
												insertSemicolon = false;
												break;
											}
										}
										if (insertSemicolon)
											edits.Insert(0, new KeyValuePair<TextSpan, string>(TextSpanConverter.c(semicolonPosition), ";"));
									}
								}
							}
						}
						if (selection != null)
							foreach (var edit in edits.EnsureNotNull())
								selection.d(TextSpanConverter.a(edit));
						buffer.ApplyEdits(edits, view, selection?.f());
						int caretLine, caretColumn;
						// Caret fix-up when brace completion left the caret on a different line,
						// sitting on '}'. Either an indented blank line is opened above it, or the
						// caret moves to the end of the line with '{'.
						if (trigger == va2.g && ErrorHandler.Succeeded(view.GetCaretPos(out caretLine, out caretColumn)) && caretLine != line)
						{
							string caretText = buffer.GetLine(caretLine);
							if (caretColumn < caretText.Length && caretText[caretColumn] == '}' && caretLine > 0)
							{
								string previousLine = buffer.GetLine(caretLine - 1);
								// The extra line is opened only when its setting is on and the
								// line above contains '{'. It gets the indent that clang-format,
								// or the built-in code, gives a line in that position.
								if (extraNewline && previousLine.IndexOf('{') != -1)
								{
									string indent;
									if (this.clangFormat != null)
									{
										using (this.CoreLog.TimeOperation(string.Format("Determining indentation for line #{0} using clang-format...", line)))
											indent = this.ComputeClangFormatIndent(buffer, caretLine, ClangFormatConstants.StatementTerminator);
									}
									else
									{
										string closingIndent;
										indent = this.ComputeIndentation(view, buffer, caretLine - 1, this.indentSize, this.useTabs, LineKind.Plain, out closingIndent, true);
									}
									if (indent == null)
										indent = "";
									IVsTextLines textLines;
									if (ErrorHandler.Succeeded(view.GetBuffer(out textLines)))
									{
										// Inserts the indent plus the buffer's newline at column 0
										// of the caret line, through a BSTR that is freed even
										// when ReplaceLines throws. The caret then lands at the
										// end of the indent on the new line.
										string insertion = indent + buffer.GetNewLine(caretLine - 1);
										TextSpan[] changedSpan = new TextSpan[1];
										IntPtr text = Marshal.StringToBSTR(insertion);
										try
										{
											textLines.ReplaceLines(caretLine, 0, caretLine, 0, text, insertion.Length, changedSpan);
										}
										finally
										{
											Marshal.FreeBSTR(text);
										}
										view.SetCaretPos(caretLine, indent.Length);
									}
								}
								else
								{
									int previousLength = previousLine.Length;
									view.SetCaretPos(caretLine - 1, previousLength);
								}
							}
						}
					}
				}
			}
		}
		catch (Exception ex)
		{
			this.FormattingLog.ReportException(ex, "while trying to automatically reformat a statement");
		}
	}

	/// <summary>
	/// Drops the cached parse, ignoring errors while it is disposed, and tells the backend the file
	/// changed, so the next query has to parse again.
	/// </summary>
	public void DiscardCache()
	{
		try
		{
			SearchSession.SessionReference previous;
			lock (this.stateLock)
			{
				previous = this.currentParse;
				this.currentParse = null;
			}
			try
			{
				previous?.Dispose();
			}
			catch
			{
			}
			this.backend.NotifyFileChanged(this.MasterUnit, this.filePath);
		}
		catch (Exception ex)
		{
			this.CoreLog.ReportException(ex, "while trying to discard cached data");
		}
	}

	/// <summary>
	/// Switches an existing bracket handler on or off. When the handler was never created, nothing
	/// happens.
	/// </summary>
	public bool BracketMatchingEnabled
	{
		set
		{
			if (this.bracketHandler != null)
				this.bracketHandler.IsEnabled = value;
		}
	}

	/// <summary>
	/// Runs when a view of this file becomes active. It tells the backend, the service and the
	/// engine status which file and unit are current, always claims the event, and refreshes
	/// annotations.
	/// </summary>
	public void CanHandle(IVsTextView view, out bool handled)
	{
		this.backend.HandleActiveDocumentChanged(this.filePath, this.MasterUnit);
		this.service.SetActiveDocument(view, this.cacheNode);
		this.service.EngineStatus.UpdateLastKnownTU(this.MasterUnit);
		handled = true;
		this.FlushChanges();
	}

	public void FlushChanges()
	{
		this.annotations.Refresh();
	}

	/// <summary>
	/// Returns a new reference to the current parse, owned by the caller who must dispose it, or
	/// null. The reference is taken under stateLock so the parse cannot be swapped out in between.
	/// Unless skipCheck is set, the session must pass TryRefresh.
	/// </summary>
	public SearchSession.SessionReference AcquireParseResult(bool allowReparse = false, bool skipCheck = false)
	{
		SearchSession session;
		SearchSession.SessionReference reference;
		lock (this.stateLock)
		{
			session = this.currentParse?.Session;
			if (session == null)
				return null;
			reference = new SearchSession.SessionReference(session);
		}
		try
		{
			if (!skipCheck && !reference.Session.TryRefresh(this.service, allowReparse))
			{
				reference.Dispose();
				return null;
			}
		}
		catch
		{
			lock (this.stateLock)
			{
				if (this.currentParse?.Session == reference.Session)
				{
					this.currentParse.Dispose();
					this.currentParse = null;
				}
			}
			reference?.Dispose();
			return null;
		}
		return reference;
	}

	/// <summary>
	/// Parses the file again, installs the result as currentParse and returns a separate reference
	/// that the caller must dispose. With reportResults and a view and buffer, it also posts
	/// ReportParseResults to the UI thread.
	/// </summary>
	public SearchSession.SessionReference ReparseFile(IVsTextView view, ITextBuffer buffer, bool reportResults, bool full)
	{
		lock (this.parseLock)
		{
			hx1 flags = hx1.All;
			// A partial parse drops FullReferences when the backend supports lightweight
			// references.
			if (!full && this.backend.SupportsLightweightReferences)
				flags &= ~hx1.FullReferences;
			FileHandle unit = this.MasterUnit;
			bool masterUnitPending = false;
			if (this.masterUnitLock != null)
				lock (this.masterUnitLock)
					masterUnitPending = this.pendingMasterUnit != null;
			CodeSenseBackend.SourceText text;
			// The text snapshot and the new pendingEdits list are created together, so every edit
			// made after the snapshot is recorded for replay.
			lock (this.stateLock)
			{
				text = this.backend.LoadSourceText(this.filePath);
				this.pendingEdits = new List<ISmartTagSpanProvider>();
			}
			SearchSession session;
			using (this.FileOperationsLog.TimeOperation("Reparsing {0}", this.MasterUnit))
				session = this.backend.ParseSourceFile(unit, this.filePath, flags, text);
			if (session == null)
				return null;
			// While a master-unit lookup is still pending, the new context is marked disabled.
			session.Context.IsDisabled = masterUnitPending;
			SearchSession.SessionReference previous;
			lock (this.stateLock)
			{
				// Replays edits made during the parse so its positions match the current buffer.
				// Taking the list out also ends recording for later ApplyRange calls.
				List<ISmartTagSpanProvider> edits = Interlocked.Exchange(ref this.pendingEdits, null);
				if (edits != null)
					foreach (ISmartTagSpanProvider edit in edits)
						session.Context.ApplyEdit(edit.a, edit.g, edit.b);
				previous = this.currentParse;
				this.currentParse = new SearchSession.SessionReference(session);
			}
			try
			{
				previous?.Dispose();
			}
			catch
			{
			}
			if (reportResults && view != null && buffer != null)
				this.LanguageService.PostToUiThread(() => this.ReportParseResults(view, buffer));
			return new SearchSession.SessionReference(session);
		}
	}

	/// <summary>
	/// Pushes the current parse into the editor: reference highlights, smart tags at the caret,
	/// recoloring of all lines (-1, -1), errors, task comments and outlining, unless outlining is
	/// disabled. It then hands the context to the annotations. A missing parse does nothing, and
	/// failures are logged.
	/// </summary>
	public void ReportParseResults(IVsTextView view, ITextBuffer buffer)
	{
		try
		{
			using (SearchSession.SessionReference reference = this.AcquireParseResult(false, false))
			{
				if (reference?.Session == null)
					return;
				this.referenceHighlighter.c(view, buffer, reference.Session.Context, this.MasterUnit.Path, reference.Session.Context.SymbolIndex);
				if (view != null)
				{
					try
					{
						// A session disposed while this call was queued must not touch smart tags.
						if (this.disposed)
							return;
						int line, column;
						view.GetCaretPos(out line, out column);
						this.smartTagHost.e(view, buffer, new SourceCoordinates(line, column));
					}
					catch
					{
					}
					IVsTextLines textLines;
					view.GetBuffer(out textLines);
					(textLines as IVsTextColorState)?.ReColorizeLines(-1, -1);
					if (textLines != null)
					{
						buffer.SetSpans(reference.Session.Context.GetErrorList(this, buffer, textLines));
						buffer.ApplyReplacements(this.backend.ProjectFile, reference.Session.Context.TaskComments);
						if (!this.service.Settings.Other.DisableOutlining)
							buffer.SetRecords(reference.Session.Context.GetFoldingRegions());
					}
					buffer.Attach(view);
				}
				this.annotations?.SetContext(reference.Session.Context);
			}
		}
		catch (Exception ex)
		{
			this.CoreLog.ReportException(ex, "while trying to report parse results to VS");
		}
	}

	/// <summary>
	/// Returns a usable parse, reparsing only when needed. A cached parse is accepted if it
	/// refreshes and either mode is not Default or Validate passes. NoReparse returns null instead
	/// of parsing. Otherwise ReparseFile runs without reporting results.
	/// </summary>
	public SearchSession.SessionReference GetOrParse(ParseMode mode, bool full)
	{
		using (SearchSession.SessionReference reference = this.AcquireParseResult(full, false))
		{
			if (reference != null)
			{
				if (reference.Session?.TryRefresh(this.service, full) == true)
				{
					if (mode != ParseMode.Default || reference.Session.Validate())
						return reference.Duplicate();
				}
			}
		}
		if (mode == ParseMode.NoReparse)
			return null;
		return this.ReparseFile(null, null, false, full);
	}

	/// <summary>
	/// Resolves the entity at a position to symbol matches. When a master path is known and the
	/// location is not exact, the search widens to that file's unit and always parses it fresh.
	/// Otherwise the cached parse is tried first, with its match offsets mapped back onto the
	/// current text, before a reparse. Errors are logged and rethrown.
	/// </summary>
	public CodeSenseBackend.SymbolMatch[] FindEntityReferences(SourceCoordinates position, KeywordKind kind, string text, bool exactLocation, y41 scope, SearchFlags flags, bool filterMacros, ParseMode mode)
	{
		try
		{
			FileHandle unit = this.MasterUnit;
			bool extendedScope = false;
			if (this.MasterUnit.Path != null && !exactLocation)
			{
				FileHandle masterFile = this.backend.LookupFileId(this.MasterUnit.Path);
				if (masterFile.IsValid)
				{
					this.CoreLog.Info2("Extending reference search scope from " + this.MasterUnit.ToString() + " to " + masterFile.ToString());
					unit = masterFile;
					extendedScope = true;
				}
			}
			CodeSenseBackend.SourceText sourceText = this.backend.LoadSourceText(this.filePath);
			CodeSenseBackend.SymbolMatch[] matches = null;
			if (!extendedScope)
			{
				try
				{
					using (SearchSession.SessionReference reference = this.AcquireParseResult(!exactLocation, false))
					{
						if (reference != null)
						{
							if (reference.Session?.TryRefresh(this.service, !exactLocation) == true)
							{
								if (mode != ParseMode.Default || reference.Session.Validate())
								{
									matches = this.backend.ResolveSymbolCandidates(unit, this.filePath, reference.Session, position, kind, text, exactLocation, scope, flags);
									if (matches != null)
									{
										foreach (CodeSenseBackend.SymbolMatch match in matches)
										{
											// Match offsets from a parse that edits have since
											// overtaken are converted onto the current source
											// text.
											reference.Session.Context.TryConvertOffset(match.c.g, ref match.c.f, sourceText);
											if (match.f != null)
											{
												for (int i = 0; i < match.f.Length; i++)
													reference.Session.Context.TryConvertOffset(match.f[i].d, ref match.f[i].b, sourceText);
											}
										}
									}
								}
							}
						}
					}
				}
				catch (Exception ex)
				{
					this.CoreLog.Warn("Could not lookup local entity references using previous parse result: " + ex.Message);
				}
			}
			if (matches == null || matches.Length == 0)
			{
				// NoReparse gives up here unless the scope was extended, in which case a parse of
				// the wider unit is required.
				if (mode == ParseMode.NoReparse && !extendedScope)
					return null;
				SearchSession.SessionReference fresh;
				if (extendedScope)
					fresh = SearchSession.Acquire(this.backend.ParseSourceFile(unit, this.filePath, hx1.All, sourceText));
				else
					fresh = this.ReparseFile(null, null, false, !exactLocation);
				try
				{
					if (fresh?.Session != null)
						matches = this.backend.ResolveSymbolCandidates(unit, this.filePath, fresh.Session, position, kind, text, exactLocation, scope, flags);
				}
				finally
				{
					fresh?.Dispose();
				}
			}
			if (!this.CodeCompletionLog.IsEnabled && matches != null)
			{
				foreach (CodeSenseBackend.SymbolMatch match in matches)
				{
					string details = "";
					if (match.c.e != null)
						details = " [ " + match.c.e + "]";
					this.CodeCompletionLog.Info2("Found entity at cursor location: " + match.c.l + details + " (" + match.c.b.ToString() + ")");
				}
			}
			// When both macro and non-macro matches are present, only the non-macros are kept, in
			// their original order. For example [Macro, Function, MacroExpansion] becomes
			// [Function]; an all-macro list is unchanged.
			if (filterMacros && matches != null && matches.Length > 1)
			{
				int macroCount = 0;
				int otherCount = 0;
				foreach (CodeSenseBackend.SymbolMatch match in matches)
				{
					if (match.c.b == SymbolKind2.Macro || match.c.b == SymbolKind2.MacroExpansion)
						macroCount++;
					else
						otherCount++;
				}
				if (macroCount > 0 && otherCount > 0)
				{
					CodeSenseBackend.SymbolMatch[] filtered = new CodeSenseBackend.SymbolMatch[otherCount];
					int index = 0;
					foreach (CodeSenseBackend.SymbolMatch match in matches)
					{
						if (match.c.b != SymbolKind2.Macro && match.c.b != SymbolKind2.MacroExpansion)
						{
							if (index >= filtered.Length)
								break;
							filtered[index++] = match;
						}
					}
					matches = filtered;
				}
			}
			return matches;
		}
		catch (Exception ex)
		{
			this.CodeCompletionLog.ReportException(ex, "while trying to locate nearby references to an entity");
			throw;
		}
	}

	/// <summary>
	/// Builds the type tooltip for a token. The keyword "auto" goes through ResolveAutoExpression
	/// first. Other keywords, include names and preprocessor tokens return null, and so does "auto"
	/// when resolution yields nothing. Everything else goes to the backend with a refreshed or new
	/// parse.
	/// </summary>
	public n71.b GetExpressionType(SourceCoordinates position, KeywordKind kind, string text, ITextBuffer buffer, out CodeSenseBackend.SymbolMatch[] matches)
	{
		matches = null;
		if (text == "auto" && kind == KeywordKind.Keyword)
		{
			try
			{
				AutoExpression autoExpression = this.ResolveAutoExpression(position.Line, position.CharOffset, buffer);
				if (autoExpression.expression.b != null)
					return n71.b.b(autoExpression.expression.b);
			}
			catch (Exception ex)
			{
				this.CodeCompletionLog.ReportException(ex, "while trying to determine the type of the 'auto' expression");
			}
		}
		if (kind == KeywordKind.Keyword || kind == KeywordKind.IncludeFile || kind == KeywordKind.Preprocessor)
			return null;
		using (SearchSession.SessionReference reference = this.GetOrParse(ParseMode.Refresh, false))
		{
			if (reference == null)
				return null;
			return this.backend.GetCompletionTooltip(this.MasterUnit, this.filePath, reference.Session, position, kind, text, this, buffer, out matches);
		}
	}

	/// <summary>
	/// Scans forward from the caret for the end of an auto declaration and records the first
	/// identifier other than "auto" as the variable. For example, "auto it = v.begin();" yields
	/// "it" and stops at ';'. It also stops at an unmatched '}' or ')', and returns Invalid when no
	/// end is found.
	/// </summary>
	private SourceCoordinates FindAutoStatementEnd(int line, int column, ITextBuffer buffer, out string variableName, out SourceCoordinates variablePosition)
	{
		variableName = null;
		variablePosition = SourceCoordinates.Invalid;
		using (TokenizedLines lines = new TokenizedLines(this, null, line, column, buffer))
		{
			int parens = 0, braces = 0;
			foreach (LineToken token in lines.EnumerateTokens(true, column, -1, false))
			{
				string text = lines.GetTokenText(token);
				if (text != "auto" && variableName == null && token.Token.b == KeywordKind.Identifier)
				{
					variableName = text;
					variablePosition = new SourceCoordinates(token.Line, token.Token.e);
				}
				if (text == "{")
					braces++;
				else if (text == "}")
				{
					if (--braces < 0)
						return new SourceCoordinates(token.Line, token.Token.e);
				}
				if (text == "(")
					parens++;
				else if (text == ")")
				{
					if (--parens < 0)
						return new SourceCoordinates(token.Line, token.Token.a);
				}
				else if (parens == 0 && braces == 0 && text == ";")
					return new SourceCoordinates(token.Line, token.Token.a);
			}
			return SourceCoordinates.Invalid;
		}
	}

	/// <summary>
	/// Resolves what an auto variable deduces to. In a copy of the buffer text the name is swapped
	/// for name + "_" + GUID with dashes replaced by underscores, so the lookup meets an identifier
	/// that occurs nowhere else. The backend is queried at the statement end, and the original name
	/// is put back into the result. Mismatches throw.
	/// </summary>
	public AutoExpression ResolveAutoExpression(int line, int column, ITextBuffer buffer)
	{
		string name;
		SourceCoordinates namePosition;
		SourceCoordinates end = this.FindAutoStatementEnd(line, column, buffer, out name, out namePosition);
		if (!end.Valid || string.IsNullOrEmpty(name))
			throw new Exception("Cannot find the end of the 'auto' statement.");
		string text = buffer.GetText();
		int lineOffset;
		if (ErrorHandler.Failed(buffer.GetTextLines().GetPositionOfLine(namePosition.Line, out lineOffset)))
			throw new Exception("Cannot get the absolute offset of the current line");
		if (text.Substring(lineOffset + namePosition.CharOffset, name.Length) != name)
			throw new Exception("Auto variable name mismatch: " + text.Substring(lineOffset + namePosition.CharOffset, name.Length) + " instead of " + name);
		string uniqueName = name + "_" + Guid.NewGuid().ToString().Replace('-', '_');
		string modifiedText = text.Substring(0, lineOffset + namePosition.CharOffset) + uniqueName + text.Substring(lineOffset + namePosition.CharOffset + name.Length);
		// The rename lengthens the line by 37 characters (an underscore plus the 36-character
		// GUID), so an end position on the same line shifts by that amount.
		if (end.Line == namePosition.Line)
			end.CharOffset += uniqueName.Length - name.Length;
		rw1.g info = this.backend.GetSymbolTokenInfo(this.MasterUnit, this.filePath, end.Line, end.CharOffset, uniqueName, modifiedText);
		if (info.a != null)
			info.a = info.a.Replace(uniqueName, name);
		return new AutoExpression
		{
			expression = info,
			span = namePosition
		};
	}

	/// <summary>
	/// True only when the current parse exists and its context reports the offset as hidden; with
	/// no parse the answer is false.
	/// </summary>
	public bool IsSelectableAt(int offset)
	{
		using (SearchSession.SessionReference reference = this.AcquireParseResult(false, false))
		{
			return reference?.Session?.Context?.IsHidden(offset) == true;
		}
	}

	public DiagnosticEntry GetTokenInfoAt(SourceCoordinates position)
	{
		using (SearchSession.SessionReference reference = this.AcquireParseResult(false, false))
		{
			return reference?.Session?.Context?.GetDiagnosticAt(position) ?? default(DiagnosticEntry);
		}
	}

	public void RequestParse(ParseReasonWrapper reason, int line, int column, int length, ITextBuffer buffer)
	{
	}

	public bool IsDirty
	{
		get
		{
			return true;
		}
	}

	public IIconMetrics Preferences
	{
		get
		{
			return this.service.ErrorIcons;
		}
	}

	public CodeSenseBackend Engine
	{
		get
		{
			return this.backend;
		}
	}

	public Guid ServiceId
	{
		get
		{
			return this.service.EngineId;
		}
	}

	/// <summary>
	/// Maps browse commands to index kinds; any other command gives None.
	/// </summary>
	private static IndexKinds GetIndexKind(BrowseCommand command)
	{
		switch (command)
		{
		case BrowseCommand.Code2:
			return IndexKinds.Calls;
		case BrowseCommand.Code1:
			return IndexKinds.Inheritance;
		case BrowseCommand.Code3:
			return IndexKinds.Overrides;
		case BrowseCommand.Code4:
			return IndexKinds.Base;
		case BrowseCommand.Code5:
			return IndexKinds.DataUses;
		default:
			return IndexKinds.None;
		}
	}

	/// <summary>
	/// Looks up the diagnostic at the start column of the token under the caret, so any caret
	/// position inside an identifier finds the same entry. Returns the default entry when the caret
	/// or the parse is unavailable.
	/// </summary>
	private DiagnosticEntry GetDiagnosticAtCaret(IVsTextView view, ITextBuffer buffer)
	{
		int line, column;
		if (ErrorHandler.Failed(view.GetCaretPos(out line, out column)))
			return default(DiagnosticEntry);
		ClassifiedToken token = buffer.GetToken(line, column);
		using (SearchSession.SessionReference reference = this.AcquireParseResult(false, false))
		{
			return reference?.Session?.Context?.GetDiagnosticAt(new SourceCoordinates(line, token.start)) ?? default(DiagnosticEntry);
		}
	}

	/// <summary>
	/// Lists the index kinds that apply to a symbol kind. Base is always included; for example
	/// Method gives Base|Overrides|Calls|DataUses = 29, and Class gives 3.
	/// </summary>
	public static IndexKinds GetIndexKinds(SymbolKind2 kind)
	{
		IndexKinds result = IndexKinds.Base;
		switch (kind)
		{
		case SymbolKind2.Class:
		case SymbolKind2.Struct:
			result |= IndexKinds.Inheritance;
			break;
		case SymbolKind2.Function:
		case SymbolKind2.FunctionDeclaration:
		case SymbolKind2.Constructor:
		case SymbolKind2.Destructor:
		case SymbolKind2.OperatorFunction:
		case SymbolKind2.Macro:
			result |= IndexKinds.Calls | IndexKinds.DataUses;
			break;
		case SymbolKind2.Method:
		case SymbolKind2.VirtualMethod:
		case SymbolKind2.PureVirtualMethod:
			result |= IndexKinds.Overrides | IndexKinds.Calls | IndexKinds.DataUses;
			break;
		case SymbolKind2.Variable:
		case SymbolKind2.Field:
		case SymbolKind2.Parameter:
			result |= IndexKinds.DataUses;
			break;
		case SymbolKind2.FunctionTemplate:
		case SymbolKind2.MethodTemplate:
		case SymbolKind2.Lambda:
			result |= IndexKinds.Calls | IndexKinds.DataUses;
			break;
		}
		return result;
	}

	/// <summary>
	/// Returns 3 for the offered cases and 0 otherwise. Code0 and Code8 are always 3, and the
	/// browse commands depend on the symbol under the caret and the indexing settings.
	/// </summary>
	public int QueryCommand(IVsTextView view, ITextBuffer buffer, uint command)
	{
		BrowseCommand code = (BrowseCommand)command;
		switch (code)
		{
		case BrowseCommand.Code0:
			return 3;
		case BrowseCommand.Code1:
		case BrowseCommand.Code2:
		case BrowseCommand.Code3:
		case BrowseCommand.Code4:
		case BrowseCommand.Code5:
		case BrowseCommand.Code7:
			IndexKinds available = GetIndexKinds(this.GetDiagnosticAtCaret(view, buffer).b);
			// This raw command id needs DataUses on the symbol and the condition from
			// BackgroundTaskQueue, and no indexing setting is checked for it.
			if (command == 32775u)
			{
				if ((available & IndexKinds.DataUses) == IndexKinds.DataUses && BackgroundTaskQueue.h.v_2().q1())
					return 3;
				return 0;
			}
			IndexKinds requested = GetIndexKind((BrowseCommand)command);
			switch (requested)
			{
			case IndexKinds.Calls:
				if (!this.service.Settings.Indexing.GlobalCache.IndexCallTree)
					return 0;
				break;
			case IndexKinds.Inheritance:
				if (!this.service.Settings.Indexing.GlobalCache.IndexInheritanceTree)
					return 0;
				break;
			case IndexKinds.Overrides:
				if (!this.service.Settings.Indexing.GlobalCache.IndexOverrideTree)
					return 0;
				break;
			case IndexKinds.DataUses:
				if (!this.service.Settings.Indexing.GlobalCache.IndexDataUses)
					return 0;
				break;
			}
			// The requested kind must also apply to the symbol. For example, a Variable (17) with
			// Calls (8) requested gives 17 & 8 = 0, so 0 is returned.
			if ((available & requested) == 0)
				return 0;
			return 3;
		case BrowseCommand.Code8:
			return 3;
		default:
			return 0;
		}
	}

	/// <summary>
	/// Runs the command and always returns 0. Failures are logged on the preprocessor logger rather
	/// than thrown.
	/// </summary>
	public int ExecuteCommand(IVsTextView view, ITextBuffer buffer, uint command, uint options, IntPtr input, IntPtr output)
	{
		try
		{
			BrowseCommand code = (BrowseCommand)command;
			switch (code)
			{
			case BrowseCommand.Code0:
				this.backend.RefreshOpenBuffers();
				this.backend.PreprocessSelection(this.MasterUnit, this.filePath, this, TextSpanConverter.b(view), null);
				break;
			case BrowseCommand.Code1:
			case BrowseCommand.Code2:
			case BrowseCommand.Code3:
			case BrowseCommand.Code4:
			case BrowseCommand.Code5:
				this.ShowIndexBrowser(GetIndexKind((BrowseCommand)command), buffer, view);
				break;
			case BrowseCommand.Code7:
				int line, column;
				if (!ErrorHandler.Failed(view.GetCaretPos(out line, out column)))
				{
					ClassifiedToken token = buffer.GetToken(line, column);
					// Takes the entity under the caret with an exact lookup and macros filtered
					// out, and uses the first match.
					CodeSenseBackend.SymbolMatch[] matches = this.FindEntityReferences(new SourceCoordinates(line, token.start), KeywordKind.Identifier, null, true, y41.CursorLocation, default(SearchFlags), true, ParseMode.Refresh);
					if (matches == null || matches.Length == 0)
						throw new Exception("Cannot locate entity at cursor location");
					BackgroundTaskQueue.h.v_2().e3(new RealtimeWatchRequest.ByClangID { ClangGlobalID = matches[0].c.l, DemangledName = matches[0].c.i() });
				}
				break;
			case BrowseCommand.Code8:
				this.ToggleSetting();
				break;
			}
		}
		catch (Exception ex)
		{
			this.backend.PreprocessorLogger.ReportException(ex, "while trying handle context menu command");
		}
		return 0;
	}

	/// <summary>
	/// Flips a flag on the shared service, so it affects every session, but raises the change only
	/// on this session's annotations.
	/// </summary>
	public void ToggleSetting()
	{
		this.service.SuspendAnnotations = !this.service.SuspendAnnotations;
		this.annotations.RaiseChanged();
	}

	/// <summary>
	/// Gets an instance from the fh.v delegate and returns silently when the delegate or its result
	/// is null. Otherwise it refreshes open buffers, passes the backend to f, and passes t an
	/// object chosen by kind; None matches no case.
	/// </summary>
	private void ShowIndexBrowser(IndexKinds kind, ITextBuffer buffer, IVsTextView view)
	{
		fh.m factory = fh.v;
		if (factory == null)
			return;
		fh browser = factory();
		if (browser == null)
			return;
		this.backend.RefreshOpenBuffers();
		browser.f(this.backend);
		switch (kind)
		{
		case IndexKinds.Base:
			browser.t(new nh1(this, view, buffer));
			break;
		case IndexKinds.Inheritance:
			browser.t(new gu2(this, buffer, view));
			break;
		case IndexKinds.Overrides:
			browser.t(new yc3(this, buffer, view));
			break;
		case IndexKinds.Calls:
			browser.t(new hh1(this, buffer, view));
			break;
		case IndexKinds.DataUses:
			browser.t(new q42(this, buffer, view));
			break;
		}
	}

	/// <summary>
	/// When the service is ready, the selection is scheduled for preprocessing; the line change is
	/// always forwarded to the disassembly view if one exists.
	/// </summary>
	public void Highlight(IVsTextView view, ITextBuffer buffer, int line, int column)
	{
		if (this.service.IsReady)
		{
			this.backend.RefreshOpenBuffers();
			this.backend.ScheduleSelectionPreprocess(this.MasterUnit, this.filePath, TextSpanConverter.b(view), this);
		}
		BackgroundTaskQueue.h.v_2()?.p3()?.b?.Disassembly?.OnActiveDocumentLineChanged(this.filePath, line, column);
	}

	/// <summary>
	/// Tokenizes one line of text from state 0 and returns its last token, or the default token
	/// when there is no colorizer, no token, or an error.
	/// </summary>
	public ClassifiedToken ResolveToken(ISymbolSource source, string text)
	{
		v4 colorizer = this.service.GetColorizer();
		if (colorizer == null)
			return default(ClassifiedToken);
		try
		{
			int state = 0;
			IEnumerable<ClassifiedToken> tokens = colorizer.k(source, -1, text, ref state, null, true);
			ClassifiedToken last = default(ClassifiedToken);
			if (tokens != null)
				foreach (ClassifiedToken token in tokens)
					last = token;
			return last;
		}
		catch (Exception ex)
		{
			this.CodeCompletionLog.ReportException(ex, "while trying to tokenize a watch window line");
			return default(ClassifiedToken);
		}
	}

	/// <summary>
	/// Yields tokens from index start down to 0, lazily.
	/// </summary>
	private IEnumerable<LineToken> EnumerateBackwards(List<LineToken> tokens, int start)
	{
		for (int i = start; i >= 0; i--)
			yield return tokens[i];
	}

	/// <summary>
	/// True when comments are not to be indented, the opposite of the IndentComments setting.
	/// </summary>
	private bool skipComments
	{
		get
		{
			return !this.service.Settings.Formatting.Indentation.IndentComments;
		}
	}

	/// <summary>
	/// Collects the distinct expressions built around each identifier of the statement that
	/// contains the given line, in first-seen order. It may append "[returned value]", and it
	/// returns null on error.
	/// </summary>
	public string[] GetLinesText(IVsTextLines textLines, ITextBuffer buffer, int line, int column, int count)
	{
		try
		{
			string[] allLines = GetAllLines(textLines);
			Tokenizer tokenizer = new Tokenizer(this.service.GetAnnotatedKeywords(), false);
			Dictionary<string, bool> seen = new Dictionary<string, bool>();
			using (TokenizedLines lines = new TokenizedLines(this, allLines, line, 0, buffer))
			{
				SourceCoordinates start = TaskCommentHelper.c1(lines, line, 0);
				List<LineToken> tokens = new List<LineToken>();
				// The scanner reports tokens through this callback, which records each one with
				// its line.
				qm1.s callback = delegate(Tokenizer.g token)
				{
					tokens.Add(new LineToken
					{
						Token = token.c,
						Line = token.b.a
					});
				};
				using (qm1 scanner = new qm1(tokenizer.d(lines.EnumerateLineTokens(start.Line, start.CharOffset, null), this.skipComments, true), this.skipComments, this.service.Settings.Formatting, callback, -1, -1))
				{
					scanner.n();
					List<string> expressions = new List<string>();
					// The last token gathered is dropped before expressions are built.
					if (tokens.Count > 0)
						tokens.RemoveAt(tokens.Count - 1);
					for (int i = 0; i < tokens.Count; i++)
					{
						if (tokens[i].Token.b == KeywordKind.Identifier)
						{
							string text = lines.GetTokenText(tokens[i]);
							// Identifiers beginning with a digit are skipped.
							if (text.Length <= 0 || text[0] < '0' || text[0] > '9')
							{
								TaskCommentHelper.p.d expression = TaskCommentHelper.p.a(lines, this.EnumerateBackwards(tokens, i));
								if (expression != null)
								{
									string expressionText = expression.b(true);
									if (!string.IsNullOrEmpty(expressionText) && !seen.ContainsKey(expressionText))
									{
										expressions.Add(expressionText);
										seen[expressionText] = true;
									}
								}
							}
						}
					}
					if (BackgroundTaskQueue.h.v_2().d5())
						expressions.Add("[returned value]");
					return expressions.ToArray();
				}
			}
		}
		catch (Exception ex)
		{
			this.CodeCompletionLog.ReportException(ex, "while trying to scan for auto expressions");
			return null;
		}
	}

	/// <summary>
	/// Reads the whole buffer and splits it on '\n' only, so with CRLF each line keeps its trailing
	/// '\r': "a\r\nb" gives ["a\r", "b"]. Failures from the text API throw.
	/// </summary>
	private static string[] GetAllLines(IVsTextLines textLines)
	{
		int lineCount;
		ErrorHandler.ThrowOnFailure(textLines.GetLineCount(out lineCount));
		int lastLength;
		ErrorHandler.ThrowOnFailure(textLines.GetLengthOfLine(lineCount - 1, out lastLength));
		string text;
		ErrorHandler.ThrowOnFailure(textLines.GetLineText(0, 0, lineCount - 1, lastLength, out text));
		return text?.Split(new char[]
		{
			'\n'
		});
	}

	/// <summary>
	/// Finds the span of the expression at a position; on no expression or error it returns
	/// SourceRange.g.
	/// </summary>
	public SourceRange LocateTarget(IVsTextView view, ITextBuffer buffer, SourceCoordinates position)
	{
		try
		{
			IVsTextLines textLines;
			ErrorHandler.ThrowOnFailure(view.GetBuffer(out textLines));
			string[] allLines = GetAllLines(textLines);
			using (TokenizedLines lines = new TokenizedLines(this, allLines, position.Line, position.CharOffset, buffer))
			{
				TaskCommentHelper.p.d expression = TaskCommentHelper.p.a(lines, lines.EnumerateTokens(false, position.CharOffset, -1, false));
				if (expression == null)
					return SourceRange.g;
				return expression.a();
			}
		}
		catch (Exception ex)
		{
			this.FileOperationsLog.ReportException(ex, string.Format(" while trying to determine the expression span at ({0}, {1})", position.Line, position.CharOffset));
			return SourceRange.g;
		}
	}

	public bool IsNotBuilt
	{
		get
		{
			return !this.isBuilt;
		}
	}

	private static string GetCommentContinuation(string previousLine)
	{
		int starIndex = -1;
		for (int i = 0; i < previousLine.Length; i++)
		{
			if (!char.IsWhiteSpace(previousLine[i]) && previousLine[i] != '/')
			{
				if (previousLine[i] == '*')
					starIndex = i;
				else if (starIndex != -1)
					return previousLine.Substring(0, i).Replace('/', ' ');
			}
		}
		if (starIndex != -1)
			return previousLine.Substring(0, starIndex + 1).Replace('/', ' ');
		return null;
	}

	/// <summary>
	/// Computes the indent for a new line. It stores width and tabs in the session, so later
	/// formatting uses them too. When the setting is on and the line is classified as Comment, the
	/// continuation from GetCommentContinuation wins, if there is one.
	/// </summary>
	public string GetSuggestion(IVsTextView view, ITextBuffer buffer, int line, int width, bool tabs, out string closingIndent)
	{
		this.indentSize = width;
		this.useTabs = tabs;
		if (this.backend.Plugin.Settings.Comments.InsertStarForMultilineComments && line > 0 && v4.c(buffer.GetLineLength(line)) == KeywordKind.Comment)
		{
			string continuation = GetCommentContinuation(buffer.GetLine(line - 1));
			if (continuation != null)
			{
				closingIndent = null;
				return continuation;
			}
		}
		return this.ComputeIndentation(view, buffer, line, width, tabs, LineKind.Plain, out closingIndent, false);
	}

	/// <summary>
	/// Computes the indent string for a line, using clang-format or a token scan back toward the
	/// start of the file. It sets closingIndent when the line starts with '}' right after a line
	/// ending in '{', and returns null on error.
	/// </summary>
	private string ComputeIndentation(IVsTextView view, ITextBuffer buffer, int line, int width, bool tabs, LineKind lineKind, out string closingIndent, bool keepBraceIndent = false)
	{
		closingIndent = null;
		try
		{
			this.service.SynchronizeSettings();
			// With clang-format, the placeholder statement is inserted at the start of the line
			// and the indent clang-format produces is used, or an empty string.
			if (this.clangFormat != null)
			{
				using (this.CoreLog.TimeOperation(string.Format("Determining indentation for line #{0} using clang-format...", line)))
					return this.ComputeClangFormatIndent(buffer, line, ClangFormatConstants.PlaceholderStatement) ?? "";
			}
			using (TokenizedLines lines = new TokenizedLines(this, null, line, 0, buffer))
			{
				KeywordKind lineStartKind = v4.c(buffer.GetLineLength(line));
				// A line that starts inside a comment or literal copies the indent of the line
				// above, or gets none on the first line.
				if (lineStartKind == KeywordKind.Comment || lineStartKind == KeywordKind.StringLiteral || lineStartKind == KeywordKind.CharLiteral)
				{
					if (line == 0)
						return "";
					return y7.b(buffer.GetLine(line - 1));
				}

				// A Plain line ending in ':' or starting with '#' is reclassified from its text.
				if (lineKind == LineKind.Plain)
				{
					string lineText = lines.GetLineText(line);
					if (lineText.TrimEnd(new char[]
					{
						' ',
						'\t'
					}).EndsWith(":") || lineText.TrimStart(new char[]
					{
						' ',
						'\t'
					}).StartsWith("#"))
						lineKind = ClassifyLine(lineText);
				}
				if (lineKind == LineKind.Preprocessor)
					return "";
				// Scan state: the first significant token before the line decides whether the
				// previous statement ended; the brace and parenthesis depths find the enclosing
				// '{' and '('; the flags record the construct that owns the brace.
				bool previousEndsStatement = false, sawComma = false, foundPreviousToken = false;
				int braceDepth = 0;
				int conditionParens = 0, parenDepth = 0;
				bool inSwitch = false, inEnum = false, inNamespace = false, controlStatement = false;
				ScanState state = ScanState.Start2;
				string baseIndent = null;
				string parenIndent = null;
				bool braceAtIndent = false, isInitializer = false, afterOpeningBrace = false;
				// The depth counters treat '}' and ')' as entering a level and '{' and '(' as
				// leaving one, so the scan moves from the line toward the start of the file.
				foreach (LineToken token in lines.EnumerateTokens(false, -1, -1, true))
				{
					if (token.Token.b != KeywordKind.Comment && token.Token.b != KeywordKind.Whitespace)
					{
						// An '=' met just after the enclosing '{' in scan order, as in "int a[] =
						// {", marks a braced initializer.
						if (afterOpeningBrace && token.Token.b == KeywordKind.Operator && lines.GetTokenText(token) == "=")
							isInitializer = true;
						afterOpeningBrace = false;
						// Once the enclosing '{' has been found, later tokens are inspected until
						// one settles the owner. '{', '}' or ';' stop with no flag, while switch,
						// enum or namespace set their flag. For "switch (v) {" the scan walks past
						// "(v)" to reach "switch".
						if (baseIndent != null && braceDepth <= -1)
						{
							string text = lines.GetTokenText(token);
							if (text == "{" || text == "}" || text == ";")
								break;
							else if (text == "switch")
							{
								inSwitch = true;
								break;
							}
							else if (text == "enum")
							{
								inEnum = true;
								break;
							}
							else if (text == "namespace")
							{
								inNamespace = true;
								break;
							}
						}
						if (token.Token.b == KeywordKind.Bracket)
						{
							string text = lines.GetTokenText(token);
							if (text == "}")
								braceDepth++;
							else if (text == "{")
							{
								// Reaching depth -1 here means this '{' encloses the line, and its
								// line supplies the base indent.
								if (braceDepth-- == 0)
								{
									baseIndent = y7.b(lines.GetLineText(token.Line));
									braceAtIndent = baseIndent.Length == token.Token.e;
									afterOpeningBrace = true;
									isInitializer = false;
								}
							}
							else if (text == ")")
								parenDepth++;
							else if (text == "(")
							{
								// The first unmatched '(' met before any enclosing brace gives
								// parenIndent: that line's indent padded with spaces out to the
								// '(' token's column.
								if (parenDepth-- == 0 && baseIndent == null && parenIndent == null)
								{
									parenIndent = y7.b(lines.GetLineText(token.Line));
									int padding = token.Token.a - parenIndent.Length;
									if (padding > 0)
										parenIndent += new string(' ', padding);
								}
							}
						}
						if (!foundPreviousToken)
						{
							if (token.Token.b != KeywordKind.Comment)
							{
								if (token.Token.b == KeywordKind.Operator)
								{
									string text = lines.GetTokenText(token);
									// A previous ';', a label-style line ending in ':', '{' or '}'
									// means the previous statement is complete, and ',' is noted.
									// A ')' starts watching for an if, for or while header.
									if (text == ";")
										previousEndsStatement = true;
									else if (text == ":")
									{
										string tokenLine = lines.GetLineText(token.Line);
										if (tokenLine.TrimEnd(new char[]
										{
											' ',
											'\t'
										}).EndsWith(":") && ClassifyLine(tokenLine) != LineKind.Plain)
											previousEndsStatement = true;
									}
									else if (text == ",")
										sawComma = true;
								}
								else if (token.Token.b == KeywordKind.Bracket)
								{
									string text = lines.GetTokenText(token);
									if (text == "{" || text == "}")
										previousEndsStatement = true;
									else if (text == ")")
										state = ScanState.InParens;
								}
								else if (token.Token.b == KeywordKind.Keyword && lines.GetTokenText(token) == "else")
								{
									// An else right before the line makes the else line the base,
									// and the new line lands one level deeper.
									baseIndent = y7.b(lines.GetLineText(token.Line));
									break;
								}
								foundPreviousToken = true;
							}
						}
						else if (state == ScanState.InParens)
						{
							if (token.Token.b == KeywordKind.Bracket)
							{
								string text = lines.GetTokenText(token);
								if (text == ")")
									conditionParens++;
								else if (text == "(")
								{
									// Skips to the '(' matching the ')' met first, then looks at
									// the keyword in front of it.
									if (conditionParens-- == 0)
										state = ScanState.AfterParens;
								}
							}
						}
						else if (state == ScanState.AfterParens && token.Token.b == KeywordKind.Keyword && braceDepth == 0)
						{
							string text = lines.GetTokenText(token);
							// Only if, for or while before the parentheses make a control
							// statement. The body line gets one level more than the header's line.
							if (text == "if" || text == "for" || text == "while")
								controlStatement = true;
							if (controlStatement)
							{
								baseIndent = y7.b(lines.GetLineText(token.Line));
								break;
							}
						}
					}
				}
				// Inside a braced initializer whose parentheses balance, the previous element
				// counts as ended only after a comma.
				if (isInitializer && parenDepth == 0)
					previousEndsStatement = sawComma;
				// When enabled, an open parenthesis wins over every other rule.
				if (parenIndent != null && this.service.Settings.Formatting.Indentation.EnableParenthesisBasedIndentation)
					return parenIndent;
				bool noBaseIndent = false;
				if (baseIndent == null)
				{
					baseIndent = "";
					noBaseIndent = true;
				}
				string result = baseIndent;
				int levels = 0;
				// levels counts the indent steps to add on top of the base. A control statement
				// adds exactly one; otherwise the line kind and the settings decide.
				if (controlStatement)
					levels++;
				else
				{
					bool indent = false;
					switch (lineKind)
					{
					case LineKind.CaseLabel:
						indent = this.service.Settings.Formatting.Indentation.IndentCaseLabels;
						break;
					case LineKind.AccessSpecifier:
						indent = this.service.Settings.Formatting.Indentation.IndentAccessSpecifiers;
						break;
					case LineKind.Label:
						switch (this.service.Settings.Formatting.Indentation.IndentLabels)
						{
						case CppEngine.Statements.StatementFormattingSettings.LabelIndentation.LeftmostColumn:
							result = "";
							indent = false;
							break;
						case CppEngine.Statements.StatementFormattingSettings.LabelIndentation.AsStatement:
							indent = false;
							break;
						case CppEngine.Statements.StatementFormattingSettings.LabelIndentation.Indented:
							indent = true;
							break;
						}
						break;
					default:
						// Brace contents are indented according to the switch, namespace or block
						// settings. Without any enclosing brace no level is added here.
						if ((!this.service.Settings.Formatting.Indentation.IndentBraces || !braceAtIndent) | inSwitch | inNamespace)
						{
							if (inSwitch)
							{
								indent = this.service.Settings.Formatting.Indentation.IndentCaseContents || this.service.Settings.Formatting.Indentation.IndentCaseLabels;
								// With both case settings on, contents of a switch get two levels:
								// one here and one from indent below.
								if (this.service.Settings.Formatting.Indentation.IndentCaseContents && this.service.Settings.Formatting.Indentation.IndentCaseLabels)
									levels++;
							}
							else if (inNamespace)
								indent = this.service.Settings.Formatting.Indentation.IndentNamespaceContents;
							else if (noBaseIndent)
								indent = false;
							else
								indent = this.service.Settings.Formatting.Indentation.IndentBlockContents;
						}
						break;
					}
					if (indent)
						levels++;
					// A continuation line, one that follows a token not ending a statement, gets
					// one extra level, except for enum members after a comma and for non-Plain
					// lines.
					if (foundPreviousToken && !previousEndsStatement && !(inEnum & sawComma) && lineKind == LineKind.Plain)
						levels++;
				}
				string trimmed = lines.GetLineText(line).TrimStart(new char[]
				{
					' ',
					'\t'
				});
				// Caret between a fresh "{" and "}": closingIndent gets the full level count,
				// before the brace adjustment below removes one.
				if (trimmed.Length > 0 && trimmed[0] == '}' && line > 0 && buffer.GetLine(line - 1).TrimEnd(new char[]
				{
					' ',
					'\t'
				}).EndsWith("{"))
				{
					closingIndent = baseIndent;
					for (int i = 0; i < levels; i++)
						y7.d(ref closingIndent, width, tabs);
				}
				// Lines starting with a brace lose one level when braces are not indented, unless
				// keepBraceIndent is set.
				if (levels > 0 && !this.service.Settings.Formatting.Indentation.IndentBraces && trimmed.Length > 0 && (trimmed[0] == '{' || trimmed[0] == '}') && !keepBraceIndent)
					levels--;
				while (levels-- > 0)
				{
					y7.d(ref result, width, tabs);
				}
				return result;
			}
		}
		catch (Exception ex)
		{
			this.FormattingLog.ReportException(ex, "while trying to compute smart indentation");
			return null;
		}
	}

	/// <summary>
	/// Asks clang-format where the line's text should start. The line's leading blanks are replaced
	/// by insertion when one is given, the replacements that fall at or before that point are
	/// applied, and whatever sits between the line start and that point is returned. The result is
	/// null if that is not pure whitespace or nothing usable comes back.
	/// </summary>
	private string ComputeClangFormatIndent(ITextBuffer buffer, int line, string insertion)
	{
		string text = buffer.GetText();
		int offset;
		ErrorHandler.ThrowOnFailure(buffer.GetTextLines().GetPositionOfLine(line, out offset));
		string source;
		if (!string.IsNullOrEmpty(insertion))
		{
			source = text.Substring(0, offset) + insertion + text.Substring(offset).TrimStart(new char[]
			{
				' ',
				'\t'
			});
		}
		else
		{
			source = text;
			while (offset < text.Length && (text[offset] == ' ' || text[offset] == '\t'))
				offset++;
		}
		CodeSenseBackend.SourceText sourceText = new CodeSenseBackend.SourceText(source);
		// FormatWithCache works on sourceText.Bytes, so the character offset is converted through
		// sourceText.j first.
		int byteOffset = sourceText.j(offset);
		int caret = offset;
		byte[] replacementData = null;
		int cursor = 0;
		byte[] result = this.clangFormat.FormatWithCache(this.filePath, sourceText.Bytes, byteOffset, 1, ref cursor, out replacementData, 1);
		if (result == null)
			return null;
		string formatted = text;
		// Only replacements at or before the line's start are applied, each moving caret by its
		// change in length. For example, inserting "    " at the line start moves caret from 100
		// to 104.
		foreach (RemoteTextBuffer.Replacement replacement in RemoteTextBuffer.DecodeReplacements(result, replacementData))
		{
			if (replacement.Offset <= byteOffset && replacement.Text != null)
			{
				int start = sourceText.e(replacement.Offset);
				int end = sourceText.e(replacement.Offset + replacement.Length);
				formatted = formatted.Substring(0, start) + replacement.Text + formatted.Substring(end);
				caret += replacement.Text.Length - (end - start);
			}
		}
		if (caret > 0 && caret < formatted.Length)
		{
			int lineStart = caret;
			while (lineStart > 0)
			{
				if (formatted[lineStart - 1] == '\n')
					break;
				lineStart--;
			}
			string indent = formatted.Substring(lineStart, caret - lineStart);
			// Any non-blank character between the line start and caret means no clean indent, so
			// null is returned.
			if (indent.FirstOrDefault(ch => ch != '\t' && ch != ' ') != '\0')
				return null;
			return indent;
		}
		return null;
	}

	/// <summary>
	/// Converts the caret to an offset in the backend's copy of the text and asks for symbol
	/// details within the master unit.
	/// </summary>
	public sz2 GetOverridableMethodList(int line, int column)
	{
		using (this.CodeCompletionLog.TimeOperation("Overridable method list at {0}:({1},{2})", Path.GetFileName(this.filePath), line + 1, column + 1))
		{
			int offset = this.backend.LoadSourceText(this.filePath).i(new SourceCoordinates(line, column));
			return this.backend.GetSymbolDetails(this.MasterUnit, this.filePath, offset);
		}
	}

	/// <summary>
	/// Called before a typed character is handled. If it repeats the character recorded by
	/// SetLastTypedChar, it is marked handled and dropped; the marker is cleared either way. A '#'
	/// may reset the line's indent when that setting is on.
	/// </summary>
	public void HandleCharWithFlag(IVsTextView view, char ch, ITextBuffer buffer, ref bool handled)
	{
		bool repeated = this.lastTypedChar == ch;
		this.lastTypedChar = '\0';
		if (repeated)
		{
			handled = true;
			return;
		}
		if (ch == '#' && this.service.Settings.Formatting.Indentation.ResetPreprocessorDirectivesIndent)
		{
			try
			{
				int line, column;
				if (ErrorHandler.Succeeded(view.GetCaretPos(out line, out column)) && column > 0)
				{
					string oldIndent = y7.b(buffer.GetLine(line));
					// The indent is reset only when the y7.b prefix reaches at least to the caret
					// column. Without clang-format the preprocessor indent is "", and the caret
					// moves by the difference.
					if (oldIndent.Length >= column)
					{
						string closingIndent;
						string newIndent = this.ComputeIndentation(view, buffer, line, this.indentSize, this.useTabs, LineKind.Preprocessor, out closingIndent, false);
						view.ReplaceTextOnLine(line, 0, oldIndent.Length, newIndent, newIndent.Length);
						int delta = newIndent.Length - oldIndent.Length;
						view.SetCaretPos(line, column + delta);
					}
				}
			}
			catch (Exception ex)
			{
				this.FormattingLog.ReportException(ex, "while trying to change the indentation of a preprocessor directive");
			}
		}
	}

	private List<KeyValuePair<TextSpan, string>> ComputeClangFormatEdits(ITextBuffer buffer, TextSpan span, bool toEnd = false)
	{
		return ComputeEditChanges(this.clangFormat, this.filePath, buffer.GetTextLines(), buffer.GetText(), span, toEnd);
	}

	/// <summary>
	/// Runs clang-format over a span and returns the replacements as editor edits, or null when the
	/// formatter returns nothing. A default span means the whole text. Reversed ends are swapped,
	/// and toEnd sets flag bit 2.
	/// </summary>
	public static List<KeyValuePair<TextSpan, string>> ComputeEditChanges(CodeSenseBackend.ClangFormatSession formatter, string path, IVsTextLines textLines, string text, TextSpan span, bool toEnd = false)
	{
		int start, end;
		if (!span.Equals(default(TextSpan)))
		{
			ErrorHandler.ThrowOnFailure(textLines.GetPositionOfLine(span.iStartLine, out start));
			start += span.iStartIndex;
			ErrorHandler.ThrowOnFailure(textLines.GetPositionOfLine(span.iEndLine, out end));
			end += span.iEndIndex;
		}
		else
		{
			start = 0;
			end = text.Length;
		}
		CodeSenseBackend.SourceText sourceText = new CodeSenseBackend.SourceText(text);
		start = sourceText.j(start);
		end = sourceText.j(end);
		if (end < start)
		{
			int swap = end;
			end = start;
			start = swap;
		}
		int cursor = 0;
		byte[] replacementData = null;
		int flags = 0;
		if (toEnd)
			flags |= 2;
		byte[] result = formatter.FormatWithCache(path, sourceText.Bytes, start, end - start, ref cursor, out replacementData, flags);
		if (result != null)
		{
			List<ClangSourceAnalyzer.AddressedItem<int, SpanEdit>> starts = new List<ClangSourceAnalyzer.AddressedItem<int, SpanEdit>>();
			List<ClangSourceAnalyzer.AddressedItem<int, SpanEdit>> ends = new List<ClangSourceAnalyzer.AddressedItem<int, SpanEdit>>();
			foreach (RemoteTextBuffer.Replacement replacement in RemoteTextBuffer.DecodeReplacements(result, replacementData))
			{
				// Each SpanEdit sits in both lists, so the start pass and the end pass fill the
				// same object.
				SpanEdit edit = new SpanEdit { edit = replacement };
				starts.Add(new ClangSourceAnalyzer.AddressedItem<int, SpanEdit>(replacement.Offset, edit));
				ends.Add(new ClangSourceAnalyzer.AddressedItem<int, SpanEdit>(replacement.End(), edit));
			}
			// PairWithAddresses maps byte offsets from clang-format back to line and column
			// positions in sourceText.
			foreach (var item in ClangSourceAnalyzer.PairWithAddresses(sourceText, starts))
			{
				SpanEdit edit = item.Payload;
				edit.start = item.Address.Key;
			}
			foreach (var item in ClangSourceAnalyzer.PairWithAddresses(sourceText, ends))
			{
				SpanEdit edit = item.Payload;
				edit.end = item.Address.Key;
			}
			List<KeyValuePair<TextSpan, string>> edits = (from item in starts
				select item.Payload.ToTextEdit()).ToList();
			// The edits are ordered with IndentationEngine.CompareSpansReverse before being
			// returned.
			edits.Sort(IndentationEngine.CompareSpansReverse);
			return edits;
		}
		return null;
	}

	/// <summary>
	/// Reformats a span for paste or explicit formatting. When direction is its default value and
	/// AutoFormat.Pasting is off, it returns null. clang-format is used when available, and
	/// otherwise the indentation engine. Errors are logged and give null.
	/// </summary>
	public IEnumerable<KeyValuePair<TextSpan, string>> GetReplacements(IVsTextView view, ITextBuffer buffer, TextSpan span, SearchDirection direction, out SourceRange? selection)
	{
		selection = default(SourceRange?);
		using (this.FormattingLog.TimeOperation("Reformatting text"))
		{
			try
			{
				this.service.SynchronizeSettings();
				if (direction == default(SearchDirection) && !this.service.Settings.Formatting.AutoFormat.Pasting)
					return null;
				if (this.clangFormat != null)
				{
					gm1 builder = new gm1(TextSpanConverter.b(view));
					// toEnd is set when the span reaches the buffer's last line.
					List<KeyValuePair<TextSpan, string>> edits = this.ComputeClangFormatEdits(buffer, span, span.iEndLine >= buffer.GetLineCount() - 1);
					SourceRange range = TextSpanConverter.g(span);
					// For the default direction, edits are filtered by comparing their range with
					// the span's range, so edits past the pasted text are dropped.
					if (direction == default(SearchDirection))
						edits = edits?.Where(edit => TextSpanConverter.g(edit.Key).i < range.c).ToList();
					if (edits != null)
					{
						foreach (KeyValuePair<TextSpan, string> edit in edits)
							builder.d(TextSpanConverter.a(edit));
					}
					selection = new SourceRange?(builder.f());
					return edits;
				}
				int lineCount = buffer.GetLineCount();
				int startLine = span.iStartLine;
				int endLine = span.iEndLine;
				Tokenizer tokenizer = new Tokenizer(this.service.GetAnnotatedKeywords(), false);
				using (TokenizedLines lines = new TokenizedLines(this, null, 0, 0, buffer))
				{
					IndentationEngine.ScopeInfo scope = new IndentationEngine.ScopeInfo
					{
						kind = IndentationEngine.ScopeKind.Statement,
						text = ""
					};
					List<Tokenizer.f> directives = new List<Tokenizer.f>();
					List<e8> statements;
					// For a partial range the scope is taken from the span's ends only when both
					// ends agree; otherwise the whole-statement scope is kept.
					if (startLine != 0 || endLine != lineCount)
					{
						IndentationEngine.ScopeInfo startScope = IndentationEngine.FindScope(lines, span.iStartLine, span.iStartIndex - 1);
						IndentationEngine.ScopeInfo endScope = IndentationEngine.FindScope(lines, span.iEndLine, span.iEndIndex - 1);
						if (startScope.Equals(endScope))
							scope = startScope;
						statements = IndentationEngine.ComputeEdits(lines, this.skipComments, scope, tokenizer, new SourceCoordinates(span.iStartLine, span.iStartIndex), new SourceCoordinates(span.iEndLine, span.iEndIndex), false, this.service.Settings.Formatting, directives);
					}
					else
						statements = IndentationEngine.ComputeEdits(lines, this.skipComments, scope, tokenizer, SourceCoordinates.Invalid, SourceCoordinates.Invalid, false, this.service.Settings.Formatting, directives);
					IndentationEngine engine = new IndentationEngine(scope, this.service.Settings.Formatting, startLine, endLine, va2.b);
					foreach (e8 statement in statements)
						engine.ApplyIndent(statement);
					// With the reset setting on, lines holding preprocessor directives are marked
					// for the engine.
					if (this.service.Settings.Formatting.Indentation.ResetPreprocessorDirectivesIndent)
					{
						foreach (Tokenizer.f directive in directives)
							engine.MarkLine(directive.a);
					}
					return engine.ComputeIndents(buffer, this.indentSize, this.useTabs);
				}
			}
			catch (Exception ex)
			{
				this.FormattingLog.ReportException(ex, "while trying to reformat selection");
				return null;
			}
		}
	}

	public IUniversalSmartTagManager SmartTagManager
	{
		get
		{
			return this.smartTagHost;
		}
	}

	public ManagerBase Navigator
	{
		get
		{
			return this.annotations;
		}
	}

	/// <summary>
	/// Picks a smart tag for a caret position. Any line containing "auto" goes to the auto helper
	/// first, then the active reference highlight, then jump navigation on the token at the caret.
	/// Returns null when none applies or on error.
	/// </summary>
	public ISmartTagSession FindSmartTag(IVsTextView view, ITextBuffer buffer, SourceCoordinates position, out FlatSpan span)
	{
		span = default(FlatSpan);
		try
		{
			if (view == null || buffer == null)
				return null;
			string lineText = buffer.GetLine(position.Line);
			if (lineText != null && lineText.Contains("auto"))
				return cd2.d(this, view, buffer, position, out span, lineText);
			ar.k highlight = this.referenceHighlighter.e;
			if (highlight != null && highlight.a != null && highlight.c != null)
			{
				ISmartTagSession session = nd2.e(this, highlight, view, buffer, position, out span);
				if (session != null)
					return session;
			}
			using (SearchSession.SessionReference reference = this.AcquireParseResult(false, false))
			{
				if (reference?.Session?.Context?.JumpNavigator != null)
				{
					// Tries the token just after the caret first and falls back to the one at the
					// caret when its depth is 0.
					ClassifiedToken token = buffer.GetToken(position.Line, position.CharOffset + 1);
					if (token.depth == 0)
						token = buffer.GetToken(position.Line, position.CharOffset);
					SourceCoordinates tokenStart = new SourceCoordinates(position.Line, token.start);
					ISmartTagSession session = reference.Session.Context?.JumpNavigator.CreateNavigation(buffer, view, this, tokenStart, out span);
					if (session != null)
						return session;
				}
			}
			return null;
		}
		catch (Exception ex)
		{
			this.SmartTagsLog.ReportException(ex, "while trying to create context-driven smart tags");
			return null;
		}
	}

	public void UpdateHighlights(CodeSenseBackend.SymbolMatch[] matches)
	{
		this.referenceHighlighter.y(matches);
	}

	/// <summary>
	/// Caret-move handler: updates reference highlights and smart tags, and tells the code map
	/// which entity is at the cursor.
	/// </summary>
	public void NavigateTo(IVsTextView view, ITextBuffer buffer, SourceCoordinates position)
	{
		try
		{
			this.referenceHighlighter.l(view, buffer, position);
			this.smartTagHost.e(view, buffer, position);
			ICodeMapProvider provider = this.service.IdeServices.t2;
			if (provider != null)
				provider.SetEntityAtCursorLocation(this.referenceHighlighter?.e?.b.a);
		}
		catch (Exception ex)
		{
			this.FileOperationsLog.ReportException(ex, "while handling caret move event");
		}
	}

	/// <summary>
	/// Builds a change-driven smart tag for a single-line edit. It returns null while the service
	/// reports edits in progress, when there is no parse, or on error.
	/// </summary>
	public ISmartTagResolver FindSmartTagAt(ITextBuffer buffer, ISmartTagSpanProvider edit, out FlatSpan span)
	{
		span = default(FlatSpan);
		if (this.LanguageService.EditCount != 0 || this.LanguageService.IdeServices.a3)
			return null;
		try
		{
			// The whole lookup holds stateLock. The nested lock in AcquireParseResult succeeds
			// because Monitor locks are reentrant on the same thread.
			lock (this.stateLock)
			{
				if (this.currentParse == null)
					return null;
				if (edit.g.Line == edit.a.Line && edit.b.Line == edit.g.Line && buffer.GetLine(edit.a.Line) != null)
				{
					using (SearchSession.SessionReference reference = this.AcquireParseResult(false, false))
					{
						if (reference?.Session?.Context?.JumpNavigator != null)
						{
							ISmartTagResolver resolver = reference.Session.Context?.JumpNavigator.FindQuickInfo(buffer, this, edit, out span);
							ResultLookup lookup = resolver as ResultLookup;
							if (lookup != null)
								this.SmartTagsLog.InfoFormat("Created a rename smart tag for '{0}' (original token = '{1}')", lookup.q, lookup.h);
							return resolver;
						}
					}
				}
			}
		}
		catch (Exception ex)
		{
			this.SmartTagsLog.ReportException(ex, "while trying to create a change-driven smart tag");
		}
		return null;
	}

	public void SetWindowMode(IVsCodeWindow window, bool primary)
	{
		this.referenceHighlighter.u(window, primary, this.MasterUnit, null);
	}

	internal void OnLinesChanged(int line)
	{
	}

	public RdbInfoBlock GetSemanticModel(hx1 flags, bool wait = true)
	{
		return this.backend.GetAdvancedRdbData(this.MasterUnit, this.filePath, flags, wait);
	}

	/// <summary>
	/// Opens this file at the position the parse maps offset to; a null parse or any failure is
	/// logged instead.
	/// </summary>
	public void NavigateToOffset(int offset, ClangSourceAnalyzer parseResult)
	{
		try
		{
			if (parseResult == null)
				throw new Exception();
			SourceCoordinates position = parseResult.GetLocationForOffset(offset);
			this.backend.OpenTextView(this.filePath, new TextRange
			{
				startLine = position.Line,
				endLine = position.Line,
				startColumn = position.CharOffset,
				endColumn = position.CharOffset
			});
		}
		catch (Exception ex)
		{
			this.CoreLog.ReportException(ex, "while trying to navigate to offset");
		}
	}

	public SearchTargetKind ResolveSymbol(RdbInfoBlock.h.c.d symbol, RdbInfoBlock.RdbTypeInfo type)
	{
		return this.backend.GetSymbolInfo(this.MasterUnit, type.a, symbol.a);
	}

	/// <summary>
	/// Navigates to the definition or declaration of target. The first attempt uses the cached
	/// parse in Refresh mode and retries in Default mode when the match has no locations. The
	/// editor is opened on the UI thread.
	/// </summary>
	private void NavigateToDefinition(SearchTargetKind target, ParseContext.TriggerKind request)
	{
		try
		{
			for (int attempt = 0; attempt < 2; attempt++)
			{
				// Requests a full parse only when request is TriggerKind.Backspace.
				using (SearchSession.SessionReference reference = this.GetOrParse(attempt == 0 ? ParseMode.Refresh : ParseMode.Default, request == ParseContext.TriggerKind.Backspace))
				{
					if (reference == null)
						throw new Exception("Failed to parse source");
					CodeSenseBackend.SymbolMatch match = reference.Query(target, this.filePath, false, SearchFlags.PreferDefinition);
					if (attempt == 0)
					{
						if ((match?.f?.Length ?? 0) == 0)
							continue;
					}
					// Only matches from the first attempt have their offsets converted onto the
					// current text.
					if (attempt == 0 && match != null)
					{
						CodeSenseBackend.SourceText sourceText = this.backend.LoadSourceText(this.filePath);
						reference.Session.Context.TryConvertOffset(match.c.g, ref match.c.f, sourceText);
						if (match.f != null)
						{
							for (int i = 0; i < match.f.Length; i++)
								reference.Session.Context.TryConvertOffset(match.f[i].d, ref match.f[i].b, sourceText);
						}
					}
					TaskCommentHelper.y navigation = new TaskCommentHelper.y(new CodeSenseBackend.SymbolMatch[]
					{
						match
					}, this, SourceCoordinates.Invalid);
					this.backend.Plugin.PostToUiThread(delegate()
					{
						try
						{
							ParseContext.FileReference location = navigation.i(request, null);
							if (location.path != null)
								this.backend.OpenTextView(location.path, location.position);
						}
						catch
						{
						}
					});
					return;
				}
			}
		}
		catch (Exception ex)
		{
			this.CoreLog.ReportException(ex, "while trying to navigate to definition/declaration");
			ClangIntelliSenseService.ReportException(ex, false);
		}
	}

	/// <summary>
	/// Each call runs on a new thread, so parsing never blocks the caller.
	/// </summary>
	public void NavigateToDefinitionAsync(SearchTargetKind target, ParseContext.TriggerKind request)
	{
		new Thread(delegate()
		{
			this.NavigateToDefinition(target, request);
		}).Start();
	}

	internal void SetLastTypedChar(char ch)
	{
		this.lastTypedChar = ch;
	}

	/// <summary>
	/// Reference needs a code-map node type for the symbol at the caret, Definition needs the caret
	/// on an include file name, Declaration is always available, and Implementation needs a
	/// jump-navigator entry with text.
	/// </summary>
	public bool CanNavigate(NavigationKind kind, IVsTextView view, ITextBuffer buffer)
	{
		switch (kind)
		{
		case NavigationKind.Reference:
			return CodeMapProvider.ToNodeType(this.GetDiagnosticAtCaret(view, buffer).b) != default(CodeMapNodeType);
		case NavigationKind.Definition:
			int line, column;
			if (ErrorHandler.Failed(view.GetCaretPos(out line, out column)))
				return false;
			return v4.c(buffer.GetToken(line, column).depth) == KeywordKind.IncludeFile;
		case NavigationKind.Declaration:
			return true;
		case NavigationKind.Implementation:
			try
			{
				using (SearchSession.SessionReference reference = this.AcquireParseResult(false, false))
				{
					if (reference?.Session?.Context?.JumpNavigator != null)
					{
						int caretLine, caretColumn;
						if (ErrorHandler.Failed(view.GetCaretPos(out caretLine, out caretColumn)))
							return false;
						SymbolLocator.TokenEntry? entry = reference.Session.Context?.JumpNavigator.FindEntryAt(buffer, this, new SourceCoordinates(caretLine, caretColumn));
						if (entry?.Text != null)
							return true;
					}
				}
			}
			catch (Exception ex)
			{
				this.CodeCompletionLog.ReportException(ex, null);
			}
			return false;
		}
		return false;
	}

	public void NavigateWithCodeMap(NavigationKind kind, IVsTextView view, ITextBuffer buffer, ICodeMapProvider codeMap)
	{
		switch (kind)
		{
		case NavigationKind.Reference:
			this.AddToCodeMap(view, buffer, codeMap);
			break;
		case NavigationKind.Declaration:
			try
			{
				// Header and source switch. lookForSource is true when this file's extension is
				// not a compile extension. Candidates are searched among the project's enabled
				// files, with a same-directory match winning over the first partial match. After
				// that come same-named files in this directory and then open documents; a status
				// bar message is shown when nothing matches.
				bool lookForSource = !this.service.IsCompileExtension(Path.GetExtension(this.filePath));
				string baseName = Path.GetFileNameWithoutExtension(this.filePath);
				string directory = Path.GetDirectoryName(this.filePath);
				this.CoreLog.Info2("Searching for a source/header file matching " + this.filePath + "...");
				string partialMatch = null;
				foreach (string file in this.backend.GetEnabledFiles())
				{
					if (this.IsCounterpart(file, baseName, lookForSource))
					{
						if (partialMatch == null)
							partialMatch = file;
						if (StringComparer.InvariantCultureIgnoreCase.Compare(Path.GetDirectoryName(file), directory) == 0)
						{
							this.CoreLog.Info2("\tFound full match: " + file + ".");
							this.service.IdeServices.i2(file, null, true);
							return;
						}
						this.CoreLog.Info2("\tFound a partial match: " + file + ".");
					}
				}
				if (partialMatch != null)
				{
					this.CoreLog.Info2("No full match found. Opening a partial match: " + partialMatch + ".");
					this.service.IdeServices.i2(partialMatch, null, true);
					break;
				}
				this.CoreLog.Info2("No match found. Looking for other similar files in " + Path.GetDirectoryName(this.filePath) + "...");
				foreach (string file in Directory.GetFiles(Path.GetDirectoryName(this.filePath), Path.GetFileNameWithoutExtension(this.filePath) + ".*"))
				{
					this.CoreLog.Info2("Found " + file + ".");
					if (this.service.IsKnownExtension(Path.GetExtension(file)) && this.IsCounterpart(file, baseName, lookForSource))
					{
						this.service.IdeServices.i2(file, null, true);
						return;
					}
				}
				this.CoreLog.Info2("No match found. Looking for open documents with similar names...");
				foreach (BufferEntry entry in this.service.IdeServices.l1())
				{
					if (this.IsCounterpart(entry.name, baseName, lookForSource))
					{
						this.CoreLog.Info2("Found " + entry.name);
						this.service.IdeServices.i2(entry.name, null, true);
						return;
					}
				}
				IVsStatusbar statusBar = this.backend.GetService<SVsStatusbar, IVsStatusbar>();
				if (statusBar != null)
					statusBar.SetText("No " + (lookForSource ? "source" : "header") + " with a name of " + baseName + " found in " + Path.GetFileName(this.projectFile));
			}
			catch (Exception ex)
			{
				ClangIntelliSenseService.ReportException(ex, true);
			}
			break;
		case NavigationKind.Definition:
			try
			{
				int line, column;
				ErrorHandler.ThrowOnFailure(view.GetCaretPos(out line, out column));
				// Opens the file named by the include directive at the caret if it is a remote
				// path or exists locally; otherwise the status bar explains the failure.
				string includedFile = TaskCommentHelper.u(this, view, line, column);
				if (!string.IsNullOrEmpty(includedFile) && (CodeSenseBackend.IsRemotePath(includedFile) || File.Exists(includedFile)))
				{
					this.service.IdeServices.i2(includedFile, null, true);
				}
				else
				{
					IVsStatusbar statusBar = this.backend.GetService<SVsStatusbar, IVsStatusbar>();
					if (statusBar != null)
						statusBar.SetText("Cannot resolve the #include directive. Please check your include search path in IntelliSense settings.");
				}
			}
			catch (Exception ex)
			{
				this.CodeCompletionLog.ReportException(ex, null);
			}
			break;
		case NavigationKind.Implementation:
			try
			{
				using (SearchSession.SessionReference reference = this.AcquireParseResult(false, false))
				{
					if (reference?.Session?.Context?.JumpNavigator != null)
					{
						int line, column;
						if (ErrorHandler.Failed(view.GetCaretPos(out line, out column)))
							break;
						// Rename at the caret. The token must map back to the original text, and
						// the dialog's answer is applied only when it differs from the old name.
						SymbolLocator.TokenEntry entry = reference.Session.Context?.JumpNavigator.FindEntryAt(buffer, this, new SourceCoordinates(line, column)) ?? default(SymbolLocator.TokenEntry);
						if (entry.Text == null)
							throw new Exception("Invalid rename trigger");
						SourceCoordinates position = reference.Session.Context.MapToOriginal(entry.Extent.i, default(LocationMapper.MappingMode));
						if (!position.Valid)
							throw new Exception("Failed to locate the token in the updated file. Please save your code and retry.");
						string oldName = entry.Text;
						RdbInfoBlock.RdbTypeInfo entryKind = entry.Kind;
						string newName = VisualGDB.Common_GUI.WPF.RenameWindow.Ask(oldName, entryKind.b(), ref this.renameOption);
						if (newName != null && newName != entry.Text)
							ResultLookup.u(this, buffer, entry, position, newName, !this.renameOption, null);
					}
				}
			}
			catch (Exception ex)
			{
				ClangIntelliSenseService.ReportException(ex, true);
			}
			break;
		}
	}

	public event EventHandler SourceBarChanged;

	/// <summary>
	/// Same base name, ignoring case, and a compile extension exactly when lookForSource is set.
	/// For example, "Foo.h" looking for a source matches "foo.cpp" when ".cpp" counts as a compile
	/// extension.
	/// </summary>
	private bool IsCounterpart(string path, string baseName, bool lookForSource)
	{
		if (StringComparer.InvariantCultureIgnoreCase.Compare(baseName, Path.GetFileNameWithoutExtension(path)) != 0)
			return false;
		return this.service.IsCompileExtension(Path.GetExtension(path)) == lookForSource;
	}

	/// <summary>
	/// Adds the entity under the caret to the project's code map. When enabled and the map holds
	/// more than one node, it links the entity to nodes it is related to through a global symbol
	/// search. A MissingMethodException gets a message box; other failures are reported.
	/// </summary>
	private void AddToCodeMap(IVsTextView view, ITextBuffer buffer, ICodeMapProvider codeMap)
	{
		try
		{
			int line, column;
			if (ErrorHandler.Failed(view.GetCaretPos(out line, out column)))
				return;
			ClassifiedToken token = buffer.GetToken(line, column);
			this.backend.RefreshOpenBuffers();
			CodeSenseBackend.SymbolMatch[] matches = this.FindEntityReferences(new SourceCoordinates(line, token.start), KeywordKind.Identifier, null, true, y41.CursorLocation, default(SearchFlags), true, ParseMode.Refresh);
			if (matches == null || matches.Length == 0)
				throw new Exception("Cannot locate entity at cursor location");
			IOwnedCodeMapTransaction transaction = codeMap.CreateOrGetCodeMapForCurrentProject().BeginTransaction();
			CodeMapProvider.FindOrCreateNode(transaction, matches[0].c.k(), CodeMapProvider.ToNodeType(matches[0].c.b), this.LanguageService.Settings.CodeMap.StripScopeFromNodeNames);
			if (this.LanguageService.Settings.CodeMap.FetchConnectionsToExistingNodes)
			{
				ICodeMapNode[] nodes = transaction.GetAllGraphNodes();
				if (nodes != null && nodes.Length > 1)
				{
					GlobalSymbolSearch.SearchTarget target = default(GlobalSymbolSearch.SearchTarget);
					target.Kind = SymbolKind.TaggedSymbol;
					target.Tags = ArrayExtensions.k<ICodeMapNode, SourceFileUtils.SymbolTag>(nodes, new ArrayExtensions.ArrayMapDelegate<ICodeMapNode, SourceFileUtils.SymbolTag>(CodeMapProvider.CreateNodeDescriptor));
					GlobalSymbolSearch.SearchSpec spec = target.ToSpec(null);
					GlobalSymbolSearch search = new GlobalSymbolSearch(this.backend, this.backend.Plugin.Settings.Indexing.Search.FindReferencesScope, new GlobalSymbolSearch.SearchSpec[]
					{
						spec
					});
					cq2.d(search, matches[0].c.i());
					if (search.Advance(0).d)
						CodeMapProvider.CreateLinks(transaction, nodes, spec.Keys);
				}
			}
			transaction.Complete();
		}
		catch (Exception ex)
		{
			this.CodeMapLog.ReportException(ex, "while trying to add entity on code map");
			if (ex is MissingMethodException)
				MessageBox.Show("Your Visual Studio version is too old. Please install VS2012 Update 3 or later.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Hand);
			else
				ClangIntelliSenseService.ReportException(ex, false);
		}
	}

	/// <summary>
	/// Returns this file's own path when it already has the requested kind or nothing matches.
	/// Otherwise it returns the first enabled file with the same lowercase base name and the
	/// requested compile-extension status.
	/// </summary>
	internal string FindCounterpartFile(bool source)
	{
		if (this.LanguageService.IsCompileExtension(Path.GetExtension(this.filePath)) == source)
			return this.FilePath;
		string baseName = Path.GetFileNameWithoutExtension(this.filePath).ToLower();
		foreach (string file in this.backend.GetEnabledFiles())
		{
			if (Path.GetFileNameWithoutExtension(file).ToLower() == baseName && this.service.IsCompileExtension(Path.GetExtension(file)) == source)
				return file;
		}
		return this.FilePath;
	}

	/// <summary>
	/// Stores sz.c(IntPtr.Zero) as the tag, or null if that throws.
	/// </summary>
	public void GetSessionTag(IVsTextView view, ITextBuffer buffer, out object tag)
	{
		try
		{
			tag = sz.c(IntPtr.Zero);
		}
		catch
		{
			tag = null;
		}
	}

	/// <summary>
	/// Passes the screen point one line height below the caret, with the view and callback, to
	/// Router.f; returns false if the line height is unavailable.
	/// </summary>
	public bool TryInvoke(IVsTextView view, ITextBuffer buffer, ThreadStart callback)
	{
		Point caret = SmartSuggestionListForm.GetCaretScreenPoint(view);
		int lineHeight;
		if (ErrorHandler.Failed(view.GetLineHeight(out lineHeight)))
			return false;
		return this.backend.Plugin.Router.f(caret.X, caret.Y + lineHeight, view, callback);
	}

	public void SetSessionTag(IVsTextView view, ITextBuffer buffer, object tag)
	{
		try
		{
			this.backend.Plugin.Router.l(tag as string);
		}
		catch
		{
		}
	}

	public void CloseView(IVsTextView view)
	{
		this.referenceHighlighter.b1(view);
	}

	public bool TryAdjustSpan(ITextBuffer buffer, ref TextSpan span, bool comment)
	{
		int lineCount = buffer.GetLineCount();
		List<KeyValuePair<TextSpan, string>> edits = new List<KeyValuePair<TextSpan, string>>();
		int lastLine = span.iEndLine;
		if (span.iEndIndex == 0 && span.iEndLine > span.iStartLine)
			lastLine--;
		for (int line = Math.Min(lastLine, lineCount - 1); line >= span.iStartLine; line--)
		{
			string text = buffer.GetLine(line);
			if (text != null)
			{
				if (comment)
				{
					int position = 0;
					// The style setting places "//" after the indent; otherwise it goes at column
					// 0.
					if (this.backend.Plugin.Settings.TypingAssist.CommentingStyle == CppLanguageService.CppLanguageServiceSettings.CommentingStyle.AfterIndentation)
						position = y7.b(text).Length;
					edits.Add(new KeyValuePair<TextSpan, string>(new TextSpan
					{
						iStartLine = line,
						iEndLine = line,
						iStartIndex = position,
						iEndIndex = position
					}, "//"));
				}
				else
				{
					int indentLength = (y7.b(text) ?? "").Length;
					// Uncommenting removes "//" only where it directly follows the indent.
					if (text.Length >= indentLength + 2 && text[indentLength] == '/' && text[indentLength + 1] == '/')
						edits.Add(new KeyValuePair<TextSpan, string>(new TextSpan
						{
							iStartLine = line,
							iEndLine = line,
							iStartIndex = indentLength,
							iEndIndex = indentLength + 2
						}, ""));
				}
			}
		}
		buffer.ApplyEdits(edits, null, default(SourceRange?));
		return true;
	}

	/// <summary>
	/// True only when the project manager returns a session for this path and that session is a
	/// different object from this backend.
	/// </summary>
	public bool IsReady()
	{
		ICodeSenseSession session = this.service.ProjectManager.e1(this.FilePath, null);
		if (session != null && !ReferenceEquals(session, this.backend))
			return true;
		return false;
	}

	public bool Accept(IViewOptions options)
	{
		return ReferenceEquals(options, this.backend);
	}

	public Guid SessionId
	{
		get
		{
			return ClangIntelliSenseService.ExpansionEventsInterfaceId;
		}
	}

	public bool IsIndexed
	{
		get
		{
			return this.backend.IsSystemHeaderPath(this.MasterUnit.b(false));
		}
	}

	/// <summary>
	/// True for a directly built file whose unit is valid but has no path.
	/// </summary>
	public bool IsStandaloneSource
	{
		get
		{
			if (this.isDirectSource)
			{
				if (this.MasterUnit.IsValid)
					return this.MasterUnit.Path == null;
			}
			return false;
		}
	}

	public string ClangArguments
	{
		get
		{
			return this.clangFormat?.FilePath;
		}
	}

	/// <summary>
	/// Assigning a different non-null tracker re-runs the encoding check, since the code page is
	/// read from it.
	/// </summary>
	public IPositionTracker Positioner
	{
		private get
		{
			return this.positioner;
		}
		set
		{
			if (this.positioner == value)
				return;
			this.positioner = value;
			if (value != null)
				this.UpdateEncodingState(null);
		}
	}

	public bool IsTracking
	{
		get
		{
			return this.LanguageService.SuggestionListStyle == CppLanguageService.CppLanguageServiceSettings.SuggestionListGUIType.Smart;
		}
	}

	/// <summary>
	/// Disposes the previous model before replacing it; passing null simply removes the bar.
	/// </summary>
	public void SetDeclarationSearchBar(IDeclarationSearchBarModel model)
	{
		((IDisposable)this.declarationSearchBar)?.Dispose();
		this.declarationSearchBar = model;
	}

	/// <summary>
	/// Runs on the UI thread after the master unit changed. It asks the IDE to act on views of this
	/// file through IdeServices.t1, with a path filter and a logging callback, then records the new
	/// unit.
	/// </summary>
	private void RequestReparseAfterMasterChange()
	{
		try
		{
			this.service.IdeServices.t1(new TextFilter(this.IsThisFile), new MessageHandler(this.OnMasterUnitReparse));
			this.service.EngineStatus.UpdateLastKnownTU(this.MasterUnit);
		}
		catch (Exception ex)
		{
			this.FileOperationsLog.ReportException(ex, "while trying to initiate TU change-triggered reparse for " + this.filePath);
		}
	}

	/// <summary>
	/// Exact, case-sensitive comparison, so a path that differs only in letter case does not match.
	/// </summary>
	private bool IsThisFile(string path)
	{
		return StringComparer.InvariantCulture.Compare(path, this.filePath) == 0;
	}

	private void OnMasterUnitReparse(string path)
	{
		this.FileOperationsLog.InfoFormat("Reparsing {0} after a the master TU has changed", path);
	}

	/// <summary>
	/// UI-thread half of ScheduleReparse; it sends IdeServices.t1 the same path filter with its own
	/// log message.
	/// </summary>
	private void RestartReparse()
	{
		try
		{
			this.service.IdeServices.t1(new TextFilter(this.IsThisFilePath), new MessageHandler(this.OnHeaderDirectoriesReparse));
		}
		catch (Exception ex)
		{
			this.FileOperationsLog.ReportException(ex, "while trying to initiate a reparse for " + this.filePath);
		}
	}

	private bool IsThisFilePath(string path)
	{
		return StringComparer.InvariantCulture.Compare(path, this.filePath) == 0;
	}

	private void OnHeaderDirectoriesReparse(string path)
	{
		this.FileOperationsLog.InfoFormat("Reparsing {0} after discovering more header directories", path);
	}

	/// <summary>
	/// Top-bar tip shown when UpdateEncodingState finds lone carriage returns; its button calls
	/// Reset on the session's Positioner, if one is set.
	/// </summary>
	private class LineEndingFixModel : Dravidor.GUI.WPF.Basics.NotifyPropertyChangedImpl, IBasicTopBarFixModel, ITopSourceBarModel, IDisposable, IHighLevelHeaderDiscoveryTip
	{
		private CppFileSession session;

		public LineEndingFixModel(CppFileSession session)
		{
			this.session = session;
		}

		public string Text
		{
			get
			{
				return "The current file contains invalid line endings incompatible with Clang IntelliSense.";
			}
		}

		public string ButtonText
		{
			get
			{
				return "Fix line endings";
			}
		}

		public event EventHandler HighLevelFixAttempted;

		public void Dispose()
		{
		}

		public void DoPeriodicUpdates()
		{
		}

		public void Execute()
		{
			this.session.Positioner?.Reset();
		}
	}

	/// <summary>
	/// Top-bar tip for wide characters in a file whose code page is not UTF-8. It exists only when
	/// a Positioner was present at check time, since a missing one reads as code page 0, which
	/// counts as UTF-8.
	/// </summary>
	private class EncodingFixModel : Dravidor.GUI.WPF.Basics.NotifyPropertyChangedImpl, IBasicTopBarFixModel, ITopSourceBarModel, IDisposable, IHighLevelHeaderDiscoveryTip
	{
		private CppFileSession session;

		public EncodingFixModel(CppFileSession session)
		{
			this.session = session;
		}

		public string Text
		{
			get
			{
				return "The current file is using an encoding that is not supported by Clang IntelliSense.";
			}
		}

		public string ButtonText
		{
			get
			{
				return "Switch Encoding to UTF-8";
			}
		}

		public event EventHandler HighLevelFixAttempted;

		public void Dispose()
		{
		}

		public void DoPeriodicUpdates()
		{
		}

		public void Execute()
		{
			// Sets the code page to UTF-8 (65001) through the tracker; Positioner's setter is not
			// involved, so no new encoding check runs from this assignment.
			this.session.Positioner.Position = Encoding.UTF8.CodePage;
		}
	}

	/// <summary>
	/// Top-bar tip for a file whose master unit came back invalid with no path. Its Refresh button
	/// starts a new lookup and raises HighLevelFixAttempted; errors are reported to the service.
	/// </summary>
	private class DetachedSourceTip : Dravidor.GUI.WPF.Basics.NotifyPropertyChangedImpl, IBasicTopBarFixModel, ITopSourceBarModel, IDisposable, IHighLevelHeaderDiscoveryTip
	{
		private CppFileSession session;
		private readonly string text;

		public DetachedSourceTip(CppFileSession session, bool isHeader)
		{
			this.session = session;
			if (isHeader)
				this.text = "The current header file is not included by any known sources. IntelliSense will be less accurate until the file is included from a C/C++ source.";
			else
				this.text = "The current file is not built by any known projects or included by any known sources. IntelliSense will be less accurate until this is resolved.";
		}

		public string Text
		{
			get
			{
				return this.text;
			}
		}

		public string ButtonText
		{
			get
			{
				return "Refresh";
			}
		}

		public event EventHandler HighLevelFixAttempted;

		public void Dispose()
		{
		}

		public void DoPeriodicUpdates()
		{
		}

		public void Execute()
		{
			try
			{
				this.session.RefreshMasterUnit();
				this.HighLevelFixAttempted?.Invoke(this, EventArgs.Empty);
			}
			catch (Exception ex)
			{
				this.session.LanguageService.ReportError(ex);
			}
		}
	}

	/// <summary>
	/// One clang-format replacement with its start and end mapped from byte offsets to positions;
	/// ComputeEditChanges fills start and end in separate passes.
	/// </summary>
	private class SpanEdit
	{
		public RemoteTextBuffer.Replacement edit;
		public SourceCoordinates start;
		public SourceCoordinates end;

		public KeyValuePair<TextSpan, string> ToTextEdit()
		{
			return new KeyValuePair<TextSpan, string>(TextSpanConverter.f(new SourceRange(this.start, this.end)), this.edit.Text);
		}
	}

	/// <summary>
	/// How GetOrParse and related callers treat the cached parse. Default also requires Validate,
	/// Refresh accepts any parse that refreshes, and NoReparse returns null rather than parsing
	/// again.
	/// </summary>
	public enum ParseMode
	{
		Default = 0,
		Refresh = 1,
		NoReparse = 2,
	}

	public struct AutoExpression
	{
		public rw1.g expression;
		public SourceCoordinates span;
	}

	/// <summary>
	/// Text inserted at the start of a line before clang-format is asked for that line's indent.
	/// </summary>
	private static class ClangFormatConstants
	{
		/// <summary>
		/// A statement placed on the line being measured, used by ComputeIndentation.
		/// </summary>
		public const string PlaceholderStatement = "x;";
		/// <summary>
		/// Used when ReformatStatement opens a line between braces.
		/// </summary>
		public const string StatementTerminator = ";\r\n";
	}

	private enum LineKind
	{
		Plain = 0,
		Label = 1,
		CaseLabel = 2,
		AccessSpecifier = 3,
		Preprocessor = 4,
	}

	/// <summary>
	/// Progress of the backward scan in ComputeIndentation: Start2 until a ')' is met first,
	/// InParens while seeking its '(', and AfterParens while checking for if, for or while.
	/// </summary>
	private enum ScanState
	{
		Start2 = 0,
		InParens = 1,
		AfterParens = 2,
	}

	/// <summary>
	/// Flag values that combine. For example Base|DataUses is 17, and a request for Calls (8)
	/// against it yields 0.
	/// </summary>
	[Flags]
	public enum IndexKinds
	{
		None = 0,
		Base = 1,
		Inheritance = 2,
		Overrides = 4,
		Calls = 8,
		DataUses = 16,
	}
}
