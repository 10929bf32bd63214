/*
 * Adapts an editor-independent language backend to the Visual Studio managed language service,
 * giving each text buffer a lazily created SourceFile and sending parse requests by reason to the
 * backend parser. Parse results feed brace matching, completion lists, tags, hidden regions and
 * method tips, and the last check parse's timing drives adaptive background reparsing from OnIdle.
 * Diagnostics and comment-based tasks go to two task providers, and a file that currently has
 * diagnostics keeps its comment tasks out of the list. Immediate-window statement completion keeps
 * one CommandFilter per view, and a pending command is stored on the buffer's user data or in a
 * locked table. The backend must be attached and the site set in the constructor before any
 * service lookups, task providers or code map are created.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using CppProjectEngine.Interfaces;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Package;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.TextManager.Interop;
using MeldeTia.Tools;
using Dravidor.ObjectSystem.Keyboard;
using ZalmeZa.Editor.Coordinates;
using VisualGDB.VSPackage;
using Dravidor.LanguageServices.Interfaces;

internal class VisualGdbLanguageService : LanguageService, IServiceHost, IVsImmediateStatementCompletion, IVsImmediateStatementCompletion2
{
    /// <summary>
    /// The backend that supplies the name, parser, tokenizer, colorable items and settings; it is
    /// disposed together with this service.
    /// </summary>
    private readonly ExtraImageSource _Backend;
    /// <summary>
    /// Error List provider; Dispose sets it to null, so callers reach it with null checks.
    /// </summary>
    internal ErrorListTasks ErrorTasks;
    internal TaskProvider CommentTasks;
    /// <summary>
    /// Remains null when the backend has no code map or when creating the controller throws.
    /// </summary>
    internal GalleRio.ICodeMapProvider CodeMapSession;
    readonly VisualGDBPackageCommon ParentPackage;
    private Microsoft.VisualStudio.Package.LanguagePreferences _VSPreferences;
    private ParseQueue _ParseQueue;
    /// <summary>
    /// Delivers SnippetViewFilter notifications pushed by QueueDispatcherCallback to
    /// OnDispatcherCallback, which updates the Error List.
    /// </summary>
    readonly AsynchronousCallback<SnippetViewFilter> _DispatcherCallback;
    public readonly Guid ParserGuid;
    internal int CodeMapFlags;
    internal bool IsCodeMapEnabled;
    private readonly IVsUIShell _UIShell;
    private readonly ImageListAdapter _ImageList;
    private object _Tag;
    public const string LanguageServiceId = "{8c40265e-9fdb-4f54-a0fd-ebb72b7d0476}";

    /// <summary>Name of the language</summary>
    public override string Name { get { return _Backend.Name; } }

    public ExtraImageSource Configuration2 => _Backend;

    public ThemeProviderBase FontsAndColors => ParentPackage.FontsAndColorsReader;

    /// <summary>
    /// The attribute's error flag makes any compiled call to this method a build error, not just a
    /// warning.
    /// </summary>
    [Obsolete("Do not use from parsing thread. Will randomly deadlock.", true)]
    public object InvokeSafe(Delegate method, object[] args)
    {
        return base.Invoke(method, args);
    }

    /// <summary>
    /// One SourceFile per buffer, filled lazily by GetParsedSource and emptied by DisposeSource and
    /// Dispose.
    /// </summary>
    private readonly Dictionary<IVsTextLines, SourceFile> _SourceTable = new Dictionary<IVsTextLines, SourceFile>();
    /// <summary>
    /// Case-insensitive set of files that currently have diagnostics; ReportCommentTasks leaves out
    /// comment tasks for these files.
    /// </summary>
    private readonly HashSet<string> _ErrorFiles = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);
    /// <summary>
    /// Statement completion filters keyed by view, added and replaced in
    /// InstallStatementCompletion.
    /// </summary>
    private readonly Dictionary<IVsTextView, CommandFilter> _CommandFilters = new Dictionary<IVsTextView, CommandFilter>();
    /// <summary>
    /// Holds pending commands only for buffers that do not implement IVsUserData; access is locked
    /// because GetSourceSession and SetSourceSession can run on different threads.
    /// </summary>
    private readonly Dictionary<IVsTextView, CommandFilter.PendingCommand> _PendingCommands = new Dictionary<IVsTextView, CommandFilter.PendingCommand>();

    /// <summary>
    /// Constructor
    /// </summary>
    /// <param name="package">The parent package object</param>
    /// <param name="backend">The UI-independent backend object</param>
    public VisualGdbLanguageService(VisualGDBPackageCommon package, ExtraImageSource backend)
    {
        // The document manager must know the backend before SetSite, since later steps query
        // services through the site.
        ParentPackage = package;
        _Backend = backend;
        ParentPackage.DocumentManager.RegisterLanguageService(Configuration2);

        // GetService below depends on the site being set here.
        SetSite(package);

        _UIShell = GetService(typeof(SVsUIShell)) as IVsUIShell;
        // The adapter starts from the base image list and later adds the backend's extra images to
        // it in GetImageList.
        _ImageList = new ImageListAdapter(base.GetImageList(), backend, _UIShell);

        _DispatcherCallback = new AsynchronousCallback<SnippetViewFilter>();
        _DispatcherCallback.SetCompletionCallback(OnDispatcherCallback);

        ParserGuid = typeof(ExecCommandId).GUID;
        // Attaching here, before the task providers exist, lets the backend use this wrapper
        // during setup.
        backend.OnWrapperAttached(this);
        ErrorTasks = new ErrorListTasks(this);
        CommentTasks = new CommentTaskProvider(this);
        GetIVsDebugger();

        // A failure while creating the code map is swallowed, so the service still works without
        // one.
        var codeMap = _Backend.CodeMapBackend;
        if (codeMap != null)
            try
            {
                CodeMapSession = new CodeMapController(Site, _Backend.GetType().GUID, codeMap, new NonFatalExceptionHandler(ErrorReporter.ReportError));
                CodeMapFlags = codeMap.CommandId;
                IsCodeMapEnabled = codeMap.AlwaysShowBackup;
            }
            catch (Exception)
            {
            }
    }

    /// <summary>
    /// Runs on idle ticks and may start a background reparse of the active view's source while the
    /// user pauses typing.
    /// </summary>
    public override void OnIdle(bool periodic)
    {
        var source = (CodeSource)GetSource(LastActiveTextView);
        // The parse time counter is reset to zero once it reaches this bound, so it stays within
        // range.
        if (source != null && source.LastParseTime >= 524287)
            source.LastParseTime = 0;

        // A reparse is considered only on periodic ticks, and only for a source that has changed
        // and is not already parsing.
        if (periodic && source != null && source.IsDirty && !source.IsBusy())
        {
            var settings = _Backend.AdaptiveReparseSettings;

            if (settings.Enabled)
            {
                var timing = source.Timing;
                // The idle time must exceed the smaller of the absolute threshold and the last
                // check parse's duration times Ratio; for example, with threshold 2000, a 300 ms
                // parse and Ratio 3, the limit is min(2000, 900) = 900 ms.
                if (timing != null && timing.IdleMilliseconds > Math.Min(settings.AbsoluteDelayThreshold, timing.ElapsedMilliseconds * settings.Ratio))
                {
                    // There is a second gate: the last edit must also be older than
                    // ModificationIdleTimeout, so a reparse does not start in the middle of an
                    // edit burst.
                    if ((DateTime.Now - source.LastChangeTime).TotalMilliseconds > settings.ModificationIdleTimeout)
                        source.BeginParse();
                }
            }
        }
        base.OnIdle(periodic);
    }

    /// <summary>
    /// Creates the source object
    /// </summary>
    /// <param name="buffer">The buffer to manage</param>
    /// <returns>A source object</returns>
    public override Microsoft.VisualStudio.Package.Source CreateSource(IVsTextLines buffer)
    {
        // Returns the editor-facing view of the buffer's shared SourceFile, creating the file if
        // it does not yet exist.
        return GetParsedSource(buffer).CreateView();
    }

    /// <summary>
    /// Parses the source
    /// </summary>
    /// <param name="req">A parse request object</param>
    /// <returns>An authoring scope</returns>
    public override AuthoringScope ParseSource(ParseRequest req)
    {
        return ParseWithReason(req, false);
    }

    /// <summary>
    /// Handles both direct MPF parse calls and the queued worker-thread parses. Method tips use a
    /// cached session when possible, and the other listed reasons go through a full backend parse.
    /// </summary>
    public AuthoringScope ParseWithReason(ParseRequest req, bool forMergedSnapshot)
    {
        var st = DateTime.Now;
        // Reuses the buffer info held by the source's own sink when there is one; otherwise a
        // temporary editor is built for the request's view.
        TextViewEditor editor = (req.Sink as CodeSource.ParseSink)?.Owner?.GetBufferInfo(req.View);

        if (editor == null)
        {
            ErrorHandler.ThrowOnFailure(req.View.GetBuffer(out var tlines));
            editor = new TextViewEditor(this, tlines, req.View, null);
        }

        var context = new ParseRequestContext(this, req, editor);
        if (req.Reason == ParseReason.Goto)
            _Backend.DebugLogger.Log("Starting GoTo parsing", Constants.Info);

        // May be null for a view without a CodeSource; the method-tip and scope paths allow for
        // this.
        CodeSource source = context.HostPackage;

        if (req.Reason == ParseReason.MethodTip)
        {
            int caretLine, caretCol;
            // When the caret sits exactly one column right of the request on the same line, the
            // caret column is used; for example, request column 7 with caret at 8 becomes 8.
            if (ErrorHandler.Succeeded(req.View.GetCaretPos(out caretLine, out caretCol)) && caretLine == req.Line && caretCol == req.Col + 1)
                req.Col = caretCol;

            OutlineInfo tip = null;
            if (source != null && source.Session != null)
            {
                // The cached tip session is reused only while it still matches this line, column
                // and text; otherwise it is dropped and parsed again.
                if (source.Session.IsValidFor(req.Line, req.Col, req.Text))
                    tip = source.Session;
                else
                    source.Session = null;
            }

            if (tip == null)
            {
                var tipResult = _Backend.Parser.Parse(context, false);
                // The result is cached on the source when there is one. The cached result is stored
                // even when Outline is null, and in that case execution falls through to the
                // reason switch below.
                tip = tipResult.Outline;
                if (source != null)
                    source.Session = tip;
            }

            // A non-null tip returns at once with its items and declaration source, so no full
            // parse runs for it.
            if (tip != null)
                return new CodeAuthoringScope(default(ParseResult), req.View, this, source)
                {
                    Items = tip.GetItems(),
                    ItemCount = tip.GetItemCount(),
                    DeclarationSource = tip.GetDeclarationSource()
                };
        }

        // The configured delay blocks the calling thread before a Check parse, which is why it
        // runs on the parse path and not in the UI handlers.
        if (req.Reason == ParseReason.Check && Configuration2.AdaptiveReparseSettings.MinCheckDelayMs > 0)
        {
            _Backend.DebugLogger.Log(string.Format("Delaying source check by {0} msec as configured via settings", Configuration2.AdaptiveReparseSettings.MinCheckDelayMs), Constants.Info);
            Thread.Sleep(Configuration2.AdaptiveReparseSettings.MinCheckDelayMs);
        }

        switch (req.Reason)
        {
            case ParseReason.MemberSelect:
            case ParseReason.HighlightBraces:
            case ParseReason.MemberSelectAndHighlightBraces:
            case ParseReason.MatchBraces:
            case ParseReason.Check:
            case ParseReason.CompleteWord:
            case ParseReason.DisplayMemberList:
            case ParseReason.QuickInfo:
            case ParseReason.Goto:
                var newResult = _Backend.Parser.Parse(context, req.Sink.BraceMatching);
                // Brace scopes are handled only when the sink asked for brace matching; every
                // scope is scheduled for highlight, but only scopes with two or more spans are
                // sent to MatchMultiple.
                if (newResult.Scopes != null && req.Sink.BraceMatching)
                {
                    foreach (ScopeInfo p in newResult.Scopes)
                    {
                        var spans = TokenConversions.SourceRangesToTextSpans(p.Ranges);
                        if (spans.Length >= 2)
                            req.Sink.MatchMultiple(spans, 1);
                        (req.Sink as CodeSource.ParseSink)?.ScheduleHighlights(spans);
                    }
                }

                var nativeSink = req.Sink as CodeSource.ParseSink;
                if (nativeSink != null)
                {
                    // A result with completions replaces the sink's completion data; tags and
                    // hidden regions are applied only when there are no completions.
                    if (newResult.Completions != null)
                        nativeSink.resultData = newResult.Completions;
                    else
                    {
                        nativeSink.SetTags(newResult.Members);
                        if (req.Sink.HiddenRegions)
                            nativeSink.AddHiddenRegions(newResult.Diagnostics);
                    }
                }

                // Check parses record their start and end time; OnIdle compares these against idle
                // time to decide when to reparse.
                if (req.Reason == ParseReason.Check)
                    source.Timing = new CodeSource.ElapsedTimer { Start = st, End = DateTime.Now };

                return new CodeAuthoringScope(newResult, req.View, this, source);
            default:
                // Any reason not listed, such as a method tip with no tip, returns an empty scope
                // and parses nothing.
                return new CodeAuthoringScope(default(ParseResult), req.View, this, source);
        }
    }

    /// <summary>
    /// Compares two lists element by element with Equals. Two nulls count as equal, as do null
    /// entries at the same index. Example: [a, null] vs [a, null] is true; [a] vs [a, b] fails the
    /// count check; null vs [] is false.
    /// </summary>
    internal static bool ListsEqual<T>(IList<T> left, IList<T> right)
    {
        if (left == null && right == null)
            return true;
        if (left == null && right != null)
            return false;
        if (right == null && left != null)
            return false;
        if (left.Count != right.Count)
            return false;
        for (int i = 0; i < left.Count; i++)
        {
            if ((left[i] == null) != (right[i] == null))
                return false;
            if (left[i] != null)
            {
                if (!left[i].Equals(right[i]))
                    return false;
            }
        }
        return true;
    }

    /// <summary>Returns the language preferences.</summary>
    public override Microsoft.VisualStudio.Package.LanguagePreferences GetLanguagePreferences()
    {
        // The preferences are created and initialized on first use, then the same instance is
        // returned.
        if (_VSPreferences == null)
        {
            _VSPreferences = new Microsoft.VisualStudio.Package.LanguagePreferences(Site, _Backend.GetType().GUID, Name);
            _VSPreferences.Init();
        }

        return _VSPreferences;
    }

    public override IScanner GetScanner(IVsTextLines buffer)
    {
        var ps = GetParsedSource(buffer);
        return ps == null ? null : new CppScanner(buffer, _Backend.GetTokenizer(), ps, this);
    }

    /// <summary>
    /// The Error List provider is disposed first, then the base service and backend, then each
    /// tracked SourceFile; the table is cleared last.
    /// </summary>
    public override void Dispose()
    {
        if (ErrorTasks != null)
        {
            ErrorTasks.Dispose();
            ErrorTasks = null;
        }

        base.Dispose();
        _Backend.Dispose();

        foreach (var s in _SourceTable.Values)
            s.Dispose();

        _SourceTable.Clear();
    }

    /// <summary>
    /// Colorable item indices are 1-based, and index 0 is left to the platform's default text. With
    /// three backend items, index 1 maps to [0], index 3 maps to [2], and indices 0 or 4 return
    /// E_INVALIDARG.
    /// </summary>
    public override int GetColorableItem(int index, out IVsColorableItem item)
    {
        try
        {
            // With no backend items the base service's items are used, and the same fallback
            // happens when building an item throws.
            if (_Backend.ColorableItems == null || _Backend.ColorableItems.Length == 0)
                return base.GetColorableItem(index, out item);

            if (index > 0 && index <= _Backend.ColorableItems.Length)
            {
                var sourceItem = _Backend.ColorableItems[index - 1];
                item = new ThemedColorableItem(sourceItem.DisplayName, sourceItem.Category, (COLORINDEX)sourceItem.ForegroundRole, (COLORINDEX)sourceItem.BackgroundRole,
                    sourceItem.ForegroundColor, sourceItem.BackgroundColor,
                    (FONTFLAGS)sourceItem.Style, sourceItem.Tooltip, sourceItem.Alias, _UIShell);
                return VSConstants.S_OK;
            }
            item = null;
            return VSConstants.E_INVALIDARG;
        }
        catch (Exception)
        {
            return base.GetColorableItem(index, out item);
        }
    }

    public override int GetItemCount(out int count)
    {
        // Must agree with GetColorableItem: the count is the backend item count, or the base count
        // when there are none.
        if (_Backend.ColorableItems == null || _Backend.ColorableItems.Length == 0)
            return base.GetItemCount(out count);
        count = _Backend.ColorableItems.Length;
        return VSConstants.S_OK;
    }

    /// <summary>
    /// With createNew true this always returns a file, building and storing one if missing. With
    /// false it returns null for a buffer that has no file yet.
    /// </summary>
    SourceFile GetParsedSource(IVsTextLines buffer, bool createNew = true)
    {
        SourceFile retVal;
        if (_SourceTable.TryGetValue(buffer, out retVal) || !createNew)
            return retVal;
        // The handler passed here lets the SourceFile remove itself from the table through
        // DisposeSource.
        return _SourceTable[buffer] = retVal = new SourceFile(buffer, this, _Backend, new SourceFile.SourceFileHandler(DisposeSource));
    }

    /// <summary>
    /// Looks the file up by its buffer, disposes whatever entry is stored there and removes it, so
    /// a later request for that buffer builds a new one.
    /// </summary>
    private void DisposeSource(SourceFile old)
    {
        if (_SourceTable.TryGetValue(old.textLines, out var src))
        {
            if (src != null)
                src.Dispose();
            _SourceTable.Remove(old.textLines);
        }
    }

    /// <summary>
    /// A buffer counts as hidden only when its user data under this key holds the integer 1; a
    /// buffer without user data or with any other value is not hidden.
    /// </summary>
    public static bool IsHiddenBuffer(IVsTextLines buffer)
    {
        var userData = buffer as IVsUserData;
        if (userData != null)
        {
            Guid key = new Guid("{944e3fe0-cd33-44a2-931c-1d7f842c9d05}");
            object value;
            userData.GetData(ref key, out value);
            if (value is int && (int)value == 1)
                return true;
        }
        return false;
    }

    /// <summary>
    /// Gets the kind of colorizer.
    /// </summary>
    /// <param name="buffer"></param>
    /// <returns></returns>
    public override Colorizer GetColorizer(IVsTextLines buffer)
    {
        // Hidden buffers get a plain colorizer with no parsed source, so no SourceFile is created
        // for them.
        if (IsHiddenBuffer(buffer))
        {
            var scanner = new CppScanner(buffer, _Backend.GetTokenizer(), null, this);
            return new LineColorizer(this, buffer, scanner, null, null, true);
        }
        //If colorable items are not defined, return the default colorizer.
        if (_Backend.ColorableItems == null || _Backend.ColorableItems.Length == 0)
            return base.GetColorizer(buffer);

        // Otherwise the buffer's SourceFile supplies the colorizer, created if needed.
        return GetParsedSource(buffer, true).GetParser();
    }

    public override string GetFormatFilterList()
    {
        return _Backend.FormatFilterList;
    }

    public override ViewFilter CreateViewFilter(Microsoft.VisualStudio.Package.CodeWindowManager mgr, IVsTextView newView)
    {
        // The view filter is focused as soon as it is created, so it acts on the new view at once.
        var filter = new SnippetViewFilter(mgr, newView, Configuration2.SupportAutoBracesAroundSelection);
        filter.OnSetFocus(newView);
        return filter;
    }

    public bool ThemeWindow(IntPtr handle)
    {
        var ui5 = GetService(typeof(SVsUIShell)) as IVsUIShell5;
        return ui5 != null && ui5.ThemeWindow(handle);
    }

    /// <summary>
    /// The queue is created on first use; it captures the current SynchronizationContext at that
    /// moment, and callbacks are later posted to it.
    /// </summary>
    public void QueueParse(ParseRequest req, Action<ParseRequest> callback)
    {
        if (_ParseQueue == null)
            _ParseQueue = new ParseQueue(this);
        _ParseQueue.Enqueue(req, callback);
    }

    /// <summary>
    /// Replaces every comment-list task whose document equals filePath with one task per
    /// diagnostic, and records whether the file has diagnostics so ReportCommentTasks can skip it.
    /// </summary>
    public void UpdateErrors(string owner, string filePath, ParserDiagnostic[] diags)
    {
        if (filePath != null)
        {
            // A null array means the file is clear: it leaves the error set and its tasks are
            // removed with none added.
            if (diags == null)
                _ErrorFiles.Remove(filePath);
            else
                _ErrorFiles.Add(filePath);
        }

        try
        {
            // Refresh is suspended so that many removals and additions reach the list as a single
            // update; finally resumes it even on failure.
            CommentTasks.SuspendRefresh();
            for (int i = 0; i < CommentTasks.Tasks.Count; i++)
            {
                if (CommentTasks.Tasks[i].Document == filePath)
                    CommentTasks.Tasks.RemoveAt(i--);
            }

            foreach (ParserDiagnostic diag in diags.EnsureNotNull())
            {
                CommentTasks.Tasks.Add(new CommentTask(this, owner)
                {
                    Document = filePath,
                    Line = diag.Line.Line,
                    Column = diag.Line.CharOffset,
                    Category = TaskCategory.Comments,
                    Text = diag.Description
                });
            }
        }
        finally
        {
            CommentTasks.ResumeRefresh();
        }
    }

    public override System.Windows.Forms.ImageList GetImageList()
    {
        // The extra backend images are added to the base list each time the list is requested.
        var baseList = base.GetImageList();
        _ImageList.AddExtraImages(baseList);
        return baseList;
    }

    public override void OnActiveViewChanged(IVsTextView view)
    {
        base.OnActiveViewChanged(view);
    }

    /// <summary>
    /// Shows the errors of the filter's source file only when its window uses the dropdown manager;
    /// every other case, including a null filter, clears the Error List.
    /// </summary>
    void OnDispatcherCallback(SnippetViewFilter filter)
    {
        SourceFile file = (filter != null) ? filter.service?.Host : null;
        if (file != null)
        {
            if (filter?.CodeWindowManager is DropdownCodeWindowManager)
            {
                ErrorTasks?.SetErrors(file.decorations, filter.service.GetTextLines());
                return;
            }
        }

        ErrorTasks?.SetErrors(null, null);
    }

    internal void QueueDispatcherCallback(SnippetViewFilter filter, StateFlag flag)
    {
        _DispatcherCallback.Push(flag, filter);
    }

    public string ResolveDocumentPath(IVsTextLines buffer)
    {
        return GetDocumentPath(buffer);
    }

    public static string GetDocumentPath(IVsTextLines buffer)
    {
        // A remote path stored in the buffer's user data under this interface's GUID takes
        // priority over the local file path.
        Guid guid = typeof(IRemoteFileAccessManager).GUID;
        object remotePath = null;
        IVsUserData userData = buffer as IVsUserData;
        if (userData != null && userData.GetData(ref guid, out remotePath) == VSConstants.S_OK && remotePath != null)
        {
            return remotePath.ToString();
        }
        return FilePathUtilities.GetFilePath(buffer);
    }

    /// <summary>
    /// True when every character is a word character, including for the empty string.
    /// </summary>
    private static bool IsWord(string text)
    {
        foreach (char c in text)
            if (!CodeSource.IsWordChar(c))
                return false;
        return true;
    }

    public override ParseRequest CreateParseRequest(Microsoft.VisualStudio.Package.Source source, int line, int col, TokenInfo info, string text, string stopToken, ParseReason reason, IVsTextView view)
    {
        // The backend can veto a request by reason; the exception cancels it before the base
        // request is built.
        if (_Backend.ShouldCancelParse((Dravidor.LanguageServices.Interfaces.ParseReasonWrapper)reason))
            throw new OperationCanceledException();

        ParseRequest request = base.CreateParseRequest(source, line, col, info, text, stopToken, reason, view);
        // For Goto, when the caret sits right after a non-word token and right before a word, the
        // word is used. Example: "(foo" with the "(" token at 1..1 and the caret at column 2, the
        // next token "foo" starts at 2, so "foo" becomes the target.
        if (reason == ParseReason.Goto && source is CodeSource)
        {
            try
            {
                request.TokenInfo = source.GetTokenInfo(line, col);
                if (col >= request.TokenInfo.EndIndex)
                {
                    var nextToken = source.GetTokenInfo(line, col + 1);
                    if (nextToken.StartIndex == col)
                    {
                        string sourceLine = source.GetLine(line);
                        // End indices are inclusive, hence the +1 in each substring length.
                        string curToken = sourceLine.Substring(request.TokenInfo.StartIndex, request.TokenInfo.EndIndex - request.TokenInfo.StartIndex + 1);
                        string nextTokenText = sourceLine.Substring(nextToken.StartIndex, nextToken.EndIndex - nextToken.StartIndex + 1);
                        if (!VisualGdbLanguageService.IsWord(curToken) && VisualGdbLanguageService.IsWord(nextTokenText))
                            request.TokenInfo = nextToken;
                    }
                }
            }
            catch { }
        }

        return request;
    }

    public void ApplyErrorListSettings(ErrorListSettings settings)
    {
        var tasks = ErrorTasks;
        if (tasks != null)
            tasks.ApplySettings(settings);
    }

    /// <summary>
    /// Opens path in the code or designer view, selects the range, and optionally makes this
    /// language service own the buffer. Returns null when no text buffer can be obtained.
    /// </summary>
    public IOpenedSourceFileEditor OpenSourceFile(string path, SourceRange range, bool setLanguage = true, bool asDesignedView = false)
    {
        IVsUIHierarchy hierarchy;
        uint itemid;
        IVsWindowFrame frame;
        IVsTextView view;
        var shell = (IVsUIShellOpenDocument3)GetService(typeof(SVsUIShellOpenDocument));
        IVsNewDocumentStateContext oldDocumentState = null;

        // For the code view the document opens in the provisional state; the previous state is
        // restored in finally, even if opening throws.
        if (shell != null && !asDesignedView)
        {
            Guid gd = _Backend.GetType().GUID;
            oldDocumentState = shell.SetNewDocumentState((uint)__VSNEWDOCUMENTSTATE.NDS_Provisional, ref gd);
        }

        Guid requestedView = VSConstants.LOGVIEWID_Code;
        if (asDesignedView)
            requestedView = VSConstants.LOGVIEWID_Designer;
        try
        {
            VsShellUtilities.OpenDocument(Site, path, requestedView, out hierarchy, out itemid, out frame, out view);
        }
        finally
        {
            if (oldDocumentState != null)
                oldDocumentState.Restore();
        }

        // The view scrolls to the range before selecting it; an invalid range leaves the caret
        // where the editor put it.
        if (view != null && range.IsValid)
        {
            ErrorHandler.ThrowOnFailure(view.EnsureSpanVisible(TokenConversions.SourceRangeToTextSpan(range)));
            ErrorHandler.ThrowOnFailure(view.SetSelection(range.InclusiveStart.Line, range.InclusiveStart.CharOffset, range.ExclusiveEnd.Line, range.ExclusiveEnd.CharOffset));
        }

        IVsTextLines buf = null;
        if (view != null)
            view.GetBuffer(out buf);

        Guid langID;
        // The language is switched only if the buffer currently reports a different language
        // service ID.
        if (view != null && setLanguage && buf != null && ErrorHandler.Succeeded(buf.GetLanguageServiceID(out langID)) && langID != _Backend.GetType().GUID)
        {
            Guid langGUID = _Backend.GetType().GUID;
            buf.SetLanguageServiceID(ref langGUID);
        }

        if (buf == null)
            return null;
        var source = GetSource(view) as CodeSource;
        return new TextViewEditor(this, buf, view, source);
    }

    public int EnableStatementCompletion(int fEnable, int iStartIndex, int iEndIndex, IVsTextView pTextView)
    {
        CommandFilter filter = null;
        // E_INVALIDARG is returned when no filter is installed for this view.
        if (!_CommandFilters.TryGetValue(pTextView, out filter) || filter == null)
            return VSConstants.E_INVALIDARG;
        filter.OnTextChanged(fEnable != 0, iStartIndex, iEndIndex);
        return VSConstants.S_OK;
    }

    public int EnableStatementCompletion_Deprecated(int fEnable, int iStartIndex, int iEndIndex)
    {
        return VSConstants.E_NOTIMPL;
    }

    public int GetFilter(IVsTextView pTextView, out IVsTextViewFilter ppFilter)
    {
        CommandFilter filter = null;
        if (!_CommandFilters.TryGetValue(pTextView, out filter) || filter == null)
        {
            ppFilter = null;
            // S_FALSE with a null filter tells the caller that this view has no filter.
            return VSConstants.S_FALSE;
        }
        ppFilter = filter;
        return VSConstants.S_OK;
    }

    public int InstallStatementCompletion(int fInstall, IVsTextView pCmdWnd, int fInitialEnable)
    {
        // A null window is rejected before the dictionary is touched.
        if (pCmdWnd == null)
            return VSConstants.E_POINTER;

        if (fInstall != 0)
        {
            CommandFilter oldFilter;
            if (_CommandFilters.TryGetValue(pCmdWnd, out oldFilter) && oldFilter != null)
                oldFilter.Dispose();
            var filter = new CommandFilter(this, pCmdWnd);
            // Installing again for the same window disposes and replaces the old filter.
            _CommandFilters[pCmdWnd] = filter;
        }
        else
        {
            CommandFilter filter;
            if (!_CommandFilters.TryGetValue(pCmdWnd, out filter) || filter == null)
                return VSConstants.E_INVALIDARG;
            _CommandFilters.Remove(pCmdWnd);
            filter.Dispose();
        }
        return VSConstants.S_OK;
    }

    public int SetCompletionContext(string pszFilePath, IVsTextLines pBuffer, TextSpan[] ptsCurStatement, object punkContext, IVsTextView pTextView)
    {
        CommandFilter filter;
        // The filter and buffer must both be present; the buffer's SourceFile is created if
        // needed, and the context is handed to the filter as pending.
        if (!_CommandFilters.TryGetValue(pTextView, out filter) || filter == null || pBuffer == null)
            return VSConstants.E_INVALIDARG;

        var file = GetParsedSource(pBuffer, true);
        if (file == null)
            return VSConstants.S_FALSE;

        filter.SetPending(pszFilePath, file, pBuffer, ptsCurStatement, punkContext);
        return VSConstants.S_OK;
    }

    public int SetCompletionContext_Deprecated(string pszFilePath, IVsTextLines pBuffer, TextSpan[] ptsCurStatement, object punkContext)
    {
        return VSConstants.E_NOTIMPL;
    }

    /// <summary>
    /// Buffers with user data store the command on the buffer, so every view of that buffer sees
    /// it. Buffers without user data fall back to the per-view table. GetSourceSession reads back
    /// from the same place.
    /// </summary>
    internal void SetSourceSession(IVsTextView view, CommandFilter.PendingCommand command)
    {
        IVsTextLines buffer;
        ErrorHandler.ThrowOnFailure(view.GetBuffer(out buffer));
        var userData = buffer as IVsUserData;
        if (userData == null)
        {
            lock (_PendingCommands)
            {
                _PendingCommands[view] = command;
            }
        }
        else
        {
            Guid key = PendingCommandKey;
            ErrorHandler.ThrowOnFailure(userData.SetData(ref key, command));
        }
    }

    internal CommandFilter.PendingCommand GetSourceSession(IVsTextView view)
    {
        IVsTextLines buffer;
        ErrorHandler.ThrowOnFailure(view.GetBuffer(out buffer));
        var userData = buffer as IVsUserData;
        CommandFilter.PendingCommand command;
        if (userData == null)
        {
            lock (_PendingCommands)
            {
                if (!_PendingCommands.TryGetValue(view, out command))
                    command = null;
            }
            return command;
        }

        Guid key = PendingCommandKey;
        object value;
        // A failed lookup or a value of another type both read as no pending command.
        if (ErrorHandler.Failed(userData.GetData(ref key, out value)))
            return null;
        return value as CommandFilter.PendingCommand;
    }

    /// <summary>
    /// Every line is accepted, and the span is collapsed to column 0 of the requested line,
    /// whatever column was asked for.
    /// </summary>
    public override int ValidateBreakpointLocation(IVsTextBuffer buffer, int line, int col, TextSpan[] pCodeSpan)
    {
        pCodeSpan[0].iStartLine = pCodeSpan[0].iEndLine = line;
        pCodeSpan[0].iStartIndex = pCodeSpan[0].iEndIndex = 0;
        return VSConstants.S_OK;
    }

    public override int GetProximityExpressions(IVsTextBuffer buffer, int line, int col, int cLines, out IVsEnumBSTR ppEnum)
    {
        var lines = buffer as IVsTextLines;
        if (lines != null)
        {
            var file = GetParsedSource(lines, true);
            if (file != null)
            {
                // Expressions come from the buffer's SourceFile; the base implementation is used
                // when that yields none.
                string[] expressions = file.GetSignatures(lines, line, col, cLines);
                if (expressions != null && expressions.Length != 0)
                {
                    ppEnum = new StringEnumerator(expressions, 0);
                    return VSConstants.S_OK;
                }
            }
        }
        return base.GetProximityExpressions(buffer, line, col, cLines, out ppEnum);
    }

    public override Microsoft.VisualStudio.Package.CodeWindowManager CreateCodeWindowManager(IVsCodeWindow codeWindow, Microsoft.VisualStudio.Package.Source source)
    {
        return new DropdownCodeWindowManager(codeWindow, (CodeSource)source);
    }

    public GalleRio.ICodeMapProvider CodeMap => CodeMapSession;

    EditorPreferences IServiceHost.Preferences
    {
        get
        {
            var prefs = base.Preferences;
            // Each read builds a new snapshot from three of the base preferences.
            return new EditorPreferences { InsertTabs = prefs.InsertTabs, TabSize = prefs.TabSize, IndentSize = prefs.IndentSize };
        }
    }

    public ILanguageServiceImageList ImageList => _ImageList;

    /// <summary>
    /// The icon cache of the completion lists over ImageList (006 CodeCompletionSource's
    /// ImageCache), kept here so that every completion source of the language shares one.
    /// </summary>
    public object CoreIconCache { get; set; }

    public object Tag
    {
        get { return _Tag; }
        internal set { _Tag = value; }
    }

    public DocumentSourceBase DocumentManager => ParentPackage.DocumentManager;

    public DocumentTracker DocumentTracker => ParentPackage.DocumentManager;

    public IDocumentHandle2[] LiveSources
    {
        get
        {
            // Returns a copy of the tracked files, so callers can iterate while sources are added
            // or removed.
            return _SourceTable.Values.ToArray();
        }
    }

    /// <summary>
    /// Reads the WPF view host stored in the view's user data under the language service ID, and
    /// wraps it only when it has a host control.
    /// </summary>
    public static GalleRio.IntelliSense.IEditorBarManager GetHostedView(IVsTextView view)
    {
        var userData = view as IVsUserData;
        if (userData == null)
            return null;

        Guid key = new Guid(LanguageServiceId);
        object value;
        userData.GetData(ref key, out value);
        var host = value as IWpfTextViewHost;
        if (host?.HostControl == null)
            return null;
        return new EditorElementLayer(host);
    }

    /// <summary>
    /// Returns the owning project's business object when the document is in a ProjectNode project;
    /// any failure, or a non-ProjectNode hierarchy, returns null.
    /// </summary>
    public object GetProjectDocument(string path)
    {
        try
        {
            IVsUIHierarchy hierarchy;
            int inProject;
            uint itemid;
            Microsoft.VisualStudio.OLE.Interop.IServiceProvider serviceProvider;
            var openDocument = (IVsUIShellOpenDocument)GetService(typeof(SVsUIShellOpenDocument));
            if (ErrorHandler.Succeeded(openDocument.IsDocumentInAProject(path, out hierarchy, out itemid, out serviceProvider, out inProject)))
            {
                var project = hierarchy as ProjectNode;
                if (project != null)
                    return project.BusinessObject;
            }
            return null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Replaces every comment task reported by owner with the given collections. A null collections
    /// array simply removes that owner's tasks, and files listed in _ErrorFiles get none.
    /// </summary>
    public void ReportCommentTasks(string owner, CommentBasedTaskCollection[] collections)
    {
        try
        {
            CommentTasks.SuspendRefresh();
            for (int i = 0; i < CommentTasks.Tasks.Count; i++)
            {
                // Only CommentTask entries can match, and the match is on the owner string held in
                // Message.
                if ((CommentTasks.Tasks[i] as CommentTask)?.Message == owner)
                    CommentTasks.Tasks.RemoveAt(i--);
            }

            foreach (var collection in collections.EnsureNotNull())
            {
                if (!_ErrorFiles.Contains(collection.FilePath))
                {
                    foreach (var task in collection.Tasks.EnsureNotNull())
                    {
                        CommentTasks.Tasks.Add(new CommentTask(this, owner)
                        {
                            Document = collection.FilePath,
                            Line = task.Line,
                            Column = task.Character,
                            Category = TaskCategory.Comments,
                            Text = task.Text
                        });
                    }
                }
            }
        }
        finally
        {
            CommentTasks.ResumeRefresh();
        }
    }

    public event EventHandler<StatementKeyEventArgs> KeyPressRequested;

    public bool RaiseKeyPress(CodeSource source)
    {
        // With no subscribers this returns false without building event args; otherwise it returns
        // whatever a handler set in Handled for an Enter key press.
        if (KeyPressRequested == null)
            return false;
        var args = new StatementKeyEventArgs(PortableKeyCode.Enter);
        KeyPressRequested?.Invoke(this, args);
        return args.Handled;
    }

    /// <summary>
    /// The user-data key under which SetSourceSession and GetSourceSession store pending commands
    /// on a buffer.
    /// </summary>
    private static readonly Guid PendingCommandKey = new Guid("{117EA35A-A5F7-459A-ADE3-AF94B500AD83}");

    bool IServiceHost.IsDebugging
    {
        get { return base.IsDebugging; }
    }

    object IServiceHost.GetService(Type serviceType)
    {
        return base.GetService(serviceType);
    }

    /// <summary>
    /// A separate task provider for comment-based tasks that names a surrogate provider to the task
    /// list through IVsTaskProvider3.
    /// </summary>
    private class CommentTaskProvider : TaskProvider, IVsTaskProvider3
    {
        public CommentTaskProvider(VisualGdbLanguageService owner)
            : base(owner.Site)
        {
            ProviderGuid = typeof(CommentTaskProvider).GUID;
            ProviderName = "Dravidor Comment-based Tasks";
        }

        int IVsTaskProvider3.GetSurrogateProviderGuid(out Guid pguidProvider)
        {
            pguidProvider = new Guid("{5A2D2729-ADFF-4a2e-A44F-55EBBF5DF64B}");
            return VSConstants.S_OK;
        }
    }

    /// <summary>
    /// Colorable item that reads its colors from the current theme by name, falling back to a
    /// second name and then to the fixed colors in the base item.
    /// </summary>
    private class ThemedColorableItem : ColorableItem
    {
        private readonly IVsUIShell _Shell;
        private readonly string _ThemeName;
        private readonly string _FallbackName;

        public ThemedColorableItem(string name, string displayName, COLORINDEX foreground, COLORINDEX background, Color hiForeground, Color hiBackground, FONTFLAGS fontFlags, string themeName, string fallbackName, IVsUIShell shell)
            : base(name, displayName, foreground, background, hiForeground, hiBackground, fontFlags)
        {
            _Shell = shell;
            _ThemeName = themeName;
            _FallbackName = fallbackName;
        }

        public override int GetMergingPriority(out int priority)
        {
            // The merging priority is always this fixed value, whatever the item.
            priority = 0x2001;
            return VSConstants.S_OK;
        }

        public override int GetColorData(int cdElement, out uint crColor)
        {
            var element = (__tagVSCOLORDATA)cdElement;
            var shell5 = _Shell as IVsUIShell5;
            if (shell5 != null && _ThemeName != null)
            {
                // Only CD_FOREGROUND counts as foreground; any other element is looked up as a
                // background color.
                bool isForeground = element == __tagVSCOLORDATA.CD_FOREGROUND;
                uint? color = VisualStudioColorProvider.TryGetThemedColor(shell5, ColorCategory, _ThemeName, isForeground);
                if (!color.HasValue && _FallbackName != null)
                    color = VisualStudioColorProvider.TryGetThemedColor(shell5, ColorCategory, _FallbackName, isForeground);

                // A themed foreground of exactly 0 is replaced with the editor's Plain Text
                // foreground.
                if (isForeground && color.HasValue && color.Value == 0u)
                    color = VisualStudioColorProvider.TryGetThemedColor(shell5, VisualStudioColorProvider.TextEditorCategoryGuid, "Plain Text", true);

                if (color.HasValue)
                {
                    if (isForeground)
                        crColor = color.Value;
                    else
                        crColor = color.Value & 0xFFFFFFu;
                    return VSConstants.S_OK;
                }
            }
            return base.GetColorData(cdElement, out crColor);
        }

        private static readonly Guid ColorCategory = new Guid("75a05685-00a8-4ded-bae5-e7a50bfa929a");
    }

    /// <summary>
    /// Parses one request at a time on a background thread. Only the latest request is kept:
    /// Enqueue overwrites a waiting request, and that request's callback never runs.
    /// </summary>
    private class ParseQueue
    {
        private Thread _Thread;
        private bool _Finished;
        private ParseRequest _PendingRequest;
        private Action<ParseRequest> _PendingCallback;
        private readonly VisualGdbLanguageService _Owner;
        private readonly object _Lock = new object();
        private readonly SynchronizationContext _Context = SynchronizationContext.Current;

        public ParseQueue(VisualGdbLanguageService owner)
        {
            _Owner = owner;
        }

        private void WorkerThreadBody()
        {
            // The loop takes the pending request under the lock. With none left it sets _Finished
            // before leaving the lock, so an Enqueue arriving afterward starts a new thread.
            while (true)
            {
                try
                {
                    var state = new ParseCallbackState();
                    lock (_Lock)
                    {
                        state.Request = _PendingRequest;
                        state.Callback = _PendingCallback;
                        _PendingRequest = null;
                        _PendingCallback = null;
                        if (state.Request == null)
                        {
                            _Finished = true;
                            break;
                        }
                    }

                    // The parse runs outside the lock, so a new request can be enqueued while it
                    // runs and is picked up on the next pass.
                    state.Request.Scope = _Owner.ParseWithReason(state.Request, true);
                    if (state.Callback != null)
                        _Context.Post(state.Complete, null);
                }
                catch
                {
                }
            }
        }

        public void Enqueue(ParseRequest request, Action<ParseRequest> callback)
        {
            lock (_Lock)
            {
                _PendingRequest = request;
                _PendingCallback = callback;
                // A new thread starts when there is none, when it has died, or when it has
                // declared itself finished; otherwise the running thread will pick up the
                // overwritten slot.
                if (_Thread?.IsAlive != true || _Finished)
                {
                    _Finished = false;
                    _Thread = new Thread(WorkerThreadBody);
                    _Thread.Start();
                }
            }
        }

        private sealed class ParseCallbackState
        {
            public Action<ParseRequest> Callback;
            public ParseRequest Request;

            internal void Complete(object state)
            {
                Callback(Request);
            }
        }
    }

    /// <summary>
    /// Error List provider that rebuilds all its tasks from the last SetErrors request whenever the
    /// errors or the filter settings change.
    /// </summary>
    public class ErrorListTasks : ErrorListProvider, IVsTaskProvider3
    {
        private readonly VisualGdbLanguageService _Owner;
        private readonly IImageListProvider _ImageProvider;
        private ErrorListRequest _Request;
        /// <summary>
        /// Errors, warnings and messages are all shown until ApplySettings replaces these settings.
        /// </summary>
        private ErrorListSettings _Settings = new ErrorListSettings { ShowErrors = true, ShowMessages = true, ShowWarnings = true };

        public ErrorListTasks(VisualGdbLanguageService owner)
            : base(owner.Site)
        {
            _Owner = owner;
            _ImageProvider = owner.Configuration2.ImageListProvider;
            ProviderGuid = owner.GetLanguageServiceGuid();
            ProviderName = owner.Name;
            MaintainInitialTaskOrder = true;
            var imageListProvider = owner.Configuration2.ImageListProvider;
            if (imageListProvider != null)
                ImageList = imageListProvider.CreateImageList();
        }

        private DocumentTask CreateTask(MemberInfo error, IVsTextLines buffer, bool isCurrentFile)
        {
            DocumentTask task;
            MARKERTYPE markerType;
            TaskErrorCategory category;
            // Note becomes Message and Warning becomes Warning; every other severity, Fatal
            // included, becomes Error with a code-sense squiggle.
            switch (error.Severity)
            {
                case ParseSeverity.Note:
                    category = TaskErrorCategory.Message;
                    markerType = MARKERTYPE.MARKER_OTHER_ERROR;
                    break;
                case ParseSeverity.Warning:
                    category = TaskErrorCategory.Warning;
                    markerType = (MARKERTYPE)MARKERTYPE2.MARKER_WARNING;
                    break;
                default:
                    category = TaskErrorCategory.Error;
                    markerType = MARKERTYPE.MARKER_CODESENSE_ERROR;
                    break;
            }

            // Errors from other files still appear in the list, but their marker is invisible, so
            // no squiggle is drawn in the current buffer.
            if (!isCurrentFile)
                markerType = MARKERTYPE.MARKER_INVISIBLE;

            // With an image provider, the task supplies its own icon chosen by severity; without
            // one, a plain DocumentTask uses the default icons.
            if (_ImageProvider != null)
            {
                task = new ErrorItemTask(_Owner.Site, buffer, markerType, TokenConversions.SourceRangeToTextSpan(error.Range), error.File.FullPath);
                switch (error.Severity)
                {
                    case ParseSeverity.Note:
                        task.ImageIndex = _ImageProvider.NoteImageIndex;
                        break;
                    case ParseSeverity.Warning:
                        task.ImageIndex = _ImageProvider.WarningImageIndex;
                        break;
                    default:
                        task.ImageIndex = _ImageProvider.ErrorImageIndex;
                        break;
                }
            }
            else
                task = new DocumentTask(_Owner.Site, buffer, markerType, TokenConversions.SourceRangeToTextSpan(error.Range), error.File.FullPath);

            task.Priority = TaskPriority.Normal;
            task.ErrorCategory = category;
            task.Category = TaskCategory.CodeSense;
            task.Text = error.Text;
            task.IsTextEditable = false;
            task.IsCheckedEditable = false;
            return task;
        }

        public void SetErrors(MemberInfo[] errors, IVsTextLines buffer)
        {
            // Replaces the stored request, then rebuilds the list from it; a null buffer or errors
            // array leaves the list empty.
            _Request = new ErrorListRequest { Buffer = buffer, Errors = errors };
            Refresh();
        }

        private void Refresh()
        {
            SuspendRefresh();
            try
            {
                // The list is always cleared first, so each refresh reflects only the current
                // request and settings.
                Tasks.Clear();
                var request = _Request;
                if (request != null && request.Buffer != null && request.Errors != null)
                {
                    // Both paths are normalized to lowercase with backslashes before comparing:
                    // "C:/Src/Main.c" becomes "c:\src\main.c". A buffer with no path becomes "",
                    // which matches no file.
                    string currentPath = _Owner.ResolveDocumentPath(request.Buffer);
                    if (currentPath == null)
                        currentPath = "";
                    else
                        currentPath = currentPath.Replace('/', '\\').ToLower();

                    var rdt = new RunningDocumentTable(_Owner.Site);
                    foreach (MemberInfo error in request.Errors)
                    {
                        // Error and Fatal are both governed by ShowErrors; severities not listed
                        // here are always shown.
                        switch (error.Severity)
                        {
                            case ParseSeverity.Error:
                            case ParseSeverity.Fatal:
                                if (!_Settings.ShowErrors)
                                    continue;
                                break;
                            case ParseSeverity.Warning:
                                if (!_Settings.ShowWarnings)
                                    continue;
                                break;
                            case ParseSeverity.Note:
                                if (!_Settings.ShowMessages)
                                    continue;
                                break;
                        }

                        bool isCurrentFile = false;
                        try
                        {
                            if (error.File.IsValid && currentPath == error.File.FullPath.Replace('/', '\\').ToLower())
                                isCurrentFile = true;
                        }
                        catch
                        {
                        }

                        try
                        {
                            var task = CreateTask(error, request.Buffer, isCurrentFile);
                            if (error.File.IsValid)
                            {
                                try
                                {
                                    // A failed hierarchy lookup leaves the task without a project
                                    // item but still adds it.
                                    task.HierarchyItem = rdt.GetHierarchyItem(error.File.FullPath);
                                }
                                catch
                                {
                                }
                            }
                            Tasks.Add(task);
                        }
                        catch (Exception ex)
                        {
                            // If one error cannot become a task, it is logged and skipped, and the
                            // rest are still listed.
                            Diagnostics2.Log.Error(ex, "failed to create task item");
                        }
                    }
                }
            }
            finally
            {
                ResumeRefresh();
            }
        }

        internal void ApplySettings(ErrorListSettings settings)
        {
            _Settings = settings;
            Refresh();
        }

        /// <summary>
        /// Task whose navigation does nothing when it has no file name, so double-clicking it does
        /// not try to open an empty path.
        /// </summary>
        private class DocumentNavigationTask : DocumentTask
        {
            private readonly bool _NoFile;

            public DocumentNavigationTask(IServiceProvider site, IVsTextLines buffer, MARKERTYPE markerType, TextSpan span, string fileName)
                : base(site, buffer, markerType, span, fileName)
            {
                _NoFile = string.IsNullOrEmpty(fileName);
            }

            protected override void OnNavigate(EventArgs e)
            {
                if (_NoFile)
                    return;
                base.OnNavigate(e);
            }
        }

        private class ErrorItemTask : DocumentNavigationTask, IVsErrorItem2
        {
            public ErrorItemTask(IServiceProvider site, IVsTextLines buffer, MARKERTYPE markerType, TextSpan span, string fileName)
                : base(site, buffer, markerType, span, fileName)
            {
            }

            /// <summary>
            /// ImageIndex -1 means no custom icon and returns E_NOTIMPL, so the list uses its
            /// default icon.
            /// </summary>
            public int GetCustomIconIndex(out int index)
            {
                index = ImageIndex;
                if (index == -1)
                    return VSConstants.E_NOTIMPL;
                return VSConstants.S_OK;
            }
        }

        private class ErrorListRequest
        {
            public IVsTextLines Buffer;
            public MemberInfo[] Errors;
        }
    }

    /// <summary>
    /// BSTR enumerator over a fixed array with a cursor; GetCount reports the total length whatever
    /// the cursor position.
    /// </summary>
    private class StringEnumerator : IVsEnumBSTR
    {
        private readonly string[] _Items;
        private int _Position;

        public StringEnumerator(string[] items, int position = 0)
        {
            _Items = items;
            _Position = position;
        }

        public int Clone(out IVsEnumBSTR ppEnum)
        {
            ppEnum = new StringEnumerator(_Items, _Position);
            return VSConstants.S_OK;
        }

        public int GetCount(out uint pceltCount)
        {
            pceltCount = (uint)_Items.Length;
            return VSConstants.S_OK;
        }

        public int Next(uint celt, string[] rgelt, out uint pceltFetched)
        {
            // Fetches at most the items left. With 3 items and the cursor at 2, asking for 5
            // returns 1 item and S_OK; the next call returns 0 items and S_FALSE.
            int count = Math.Min((int)celt, _Items.Length - _Position);
            if (count < 0)
                count = 0;
            for (int i = 0; i < count; i++)
                rgelt[i] = _Items[_Position++];
            pceltFetched = (uint)count;
            return pceltFetched == 0 ? VSConstants.S_FALSE : VSConstants.S_OK;
        }

        public int Reset()
        {
            _Position = 0;
            return VSConstants.S_OK;
        }

        public int Skip(uint celt)
        {
            // The cursor is clamped to the array length, so skipping past the end leaves Next
            // returning S_FALSE.
            _Position = Math.Min(_Position + (int)celt, _Items.Length);
            return VSConstants.S_OK;
        }
    }

    /// <summary>
    /// Comment-list task that records its reporting owner in Message, which ReportCommentTasks uses
    /// to find it again, and opens its file at the task position when navigated.
    /// </summary>
    private class CommentTask : Microsoft.VisualStudio.Shell.TaskListItem
    {
        public readonly string Message;
        private readonly VisualGdbLanguageService _Owner;

        public CommentTask(VisualGdbLanguageService owner, string message)
        {
            _Owner = owner;
            Message = message;
        }

        protected override void OnNavigate(EventArgs e)
        {
            // Navigation opens the document as code in the provisional state, selects the
            // zero-width range at the task's line and column, and sets this language service on
            // the buffer.
            _Owner.OpenSourceFile(Document, SourceRange.MakeSingleLine(Line, Column, Column), true, false);
        }
    }

    /// <summary>
    /// The code-sense backend each open project registered under its path. Clearing a project's
    /// backend (null, after it was disposed) also drops the comment tasks it reported.
    /// </summary>
    private readonly Dictionary<string, ProjectCodeSense> _ProjectBackends = new Dictionary<string, ProjectCodeSense>(StringComparer.InvariantCultureIgnoreCase);

    /// <summary>
    /// A null project path is ignored, and a non-null backend is stored or replaces the previous
    /// one; the project path doubles as the owner string for its comment tasks.
    /// </summary>
    public void SetProjectBackend(string projectPath, ProjectCodeSense backend)
    {
        if (projectPath == null)
            return;
        if (backend != null)
        {
            _ProjectBackends[projectPath] = backend;
            return;
        }
        _ProjectBackends.Remove(projectPath);
        ReportCommentTasks(projectPath, null);
    }

    public class StatementKeyEventArgs : EventArgs
    {
        public readonly PortableKeyCode KeyCode;

        /// <summary>
        /// Event args for RaiseKeyPress; a handler sets Handled to tell the caller it consumed the
        /// key.
        /// </summary>
        public StatementKeyEventArgs(PortableKeyCode keyCode)
        {
            KeyCode = keyCode;
        }

        public bool Handled { get; set; }
    }
}
