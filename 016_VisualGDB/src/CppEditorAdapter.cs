/*
 * Adapts one open C/C++ editor to the IDE's source-file interface by forwarding typing,
 * completion, formatting and indentation requests to its EditorContext. It also answers and runs
 * the context menu commands and expansion commands. QueryCommandStatus and CanExecuteExpansion
 * decide whether a command is offered, mostly by inspecting the token under the caret and the
 * latest parse result. ExecuteCommand and ExecuteExpansion then carry the command out, catching
 * exceptions and logging or reporting them instead of passing them to the IDE. The file path is
 * captured once at construction and drives header/source switching. Dispose closes the context and
 * tells the code-sense engine the file is gone, after which IsDisposed reports true.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.TextManager.Interop;
using CppProjectEngine.Interfaces;
using CppProjectEngine.Settings;
using ZalmeZa.Documents;
using ZalmeZa.Editor.Coordinates;
using VisualGDB.Backend.AdvancedAnalysis;
using VisualGDB.Common_GUI.WPF;

internal class CppEditorAdapter : ISourceFile, IDisposable
{
    /// <summary>
    /// Status flags returned for a command that is both supported and enabled; returning 0 sets
    /// neither flag.
    /// </summary>
    const int CommandEnabled = (int)(OLECMDF.OLECMDF_SUPPORTED | OLECMDF.OLECMDF_ENABLED);

    /// <summary>
    /// Owning language service; supplies settings, the AI engine, IDE services, the clipboard ring
    /// and the wrapper used to open files.
    /// </summary>
    public readonly CppLanguageService.CppLanguageServiceObject ServiceObject;
    /// <summary>
    /// Copied from the context at construction and never reassigned, so later changes to the
    /// context's path are not seen here.
    /// </summary>
    readonly string path;
    public readonly EditorContext EditorContext;
    public CppEditorAdapter(CppLanguageService.CppLanguageServiceObject serviceObject, EditorContext editorContext)
    {
        EditorContext = editorContext;
        ServiceObject = serviceObject;
        path = editorContext.FilePath;
    }

    /// <summary>
    /// Current file handle of the context, handed to the code-sense engine when selections are
    /// preprocessed and when the file closes.
    /// </summary>
    public FileHandle ActiveSnapshot { get { return this.EditorContext.Handle; } }

    public ILogger ErrorLog { get { return this.EditorContext.Logger; } }
    /// <summary>
    /// Set only at the end of Dispose and reported by IsDisposed.
    /// </summary>
    bool disposalCompleted;

    /// <summary>
    /// EditorContext is disposed before the snapshot is handed to OnSourceFileClosed, so ActiveSnapshot is read
    /// from an already disposed context; the flag is set last, so IsDisposed stays false if either
    /// call throws.
    /// </summary>
    public void Dispose()
    {
        this.EditorContext.Close();
        this.EditorContext.CodeSense.OnSourceFileClosed(ActiveSnapshot, EditorContext);
        disposalCompleted = true;
    }

    public ILogger MessageSink { get { return this.EditorContext.Logger; } }

    /// <summary>
    /// If OnTextChanged throws, the exception is logged and this method does not invoke the
    /// callback itself.
    /// </summary>
    public void RequestCompletion(EditorSession session, SourceChange changes, CompletionCallback callback)
    {
        try
        {
            this.EditorContext.OnTextChanged(session, changes, callback);
        }
        catch(Exception ex)
        {
            this.MessageSink.LogException(ex, "while trying to process source change event");
        }
    }

    public string FilePath { get { return path; } }

    public CppLanguageService.CppLanguageServiceObject Service { get { return ServiceObject; } }

    public bool HandlesCommands { get { return true; } }

    /// <summary>
    /// Moves the caret position to the start of the token it sits in, then looks that position up
    /// in the most recent parse result. Returns a default LineStatus when the caret is invalid or
    /// when the parse result, its target or its owner is missing, so callers must cope with a
    /// default Kind.
    /// </summary>
    private LineStatus GetEntityAtCursor(EditorSession session)
    {
        var cursor = ((EditorView)session).Coordinates;
        if (!cursor.Valid)
            return default(LineStatus);
        TokenSpan token = ((ISourceDocument)session).GetTokenInfo(cursor);
        // The parse result is held only for this lookup and released by the using block; a null
        // sync flows through the null-conditional chain to the default value.
        using (var sync = this.EditorContext.AcquireParseResult(false, false))
            return (sync?.Target?.Owner?.GetLineStatus(cursor.WithCharOffset(token.Start))).GetValueOrDefault();
    }

    /// <summary>
    /// Answers the IDE's status query for the commands this adapter owns; any command not listed
    /// gets 0.
    /// </summary>
    public int QueryCommandStatus(EditorSession session, ExecCommandId command)
    {
        switch(command)
        {
            case ExecCommandId.Add_to_CodeMap:
            case ExecCommandId.Go_To_Code_Explorer:
                return CommandEnabled;
            case ExecCommandId.Add_Realtime_Watch:
                var entity = GetEntityAtCursor(session);
                var filter = ReferenceKind.CodeData;
                // The live watch command is enabled only for entities whose data uses are indexed
                // (variables, fields, functions) and when the edition has the real-time watch.
                if (filter.AppliesTo(entity.Kind) && EditionChecker.IsAvailable(EditionChecker.Edition.Custom, false))
                    return CommandEnabled;
                return 0;
            case ExecCommandId.Walk_Disassembly_Here:
                return CommandEnabled;
            case ExecCommandId.AI_Edit:
                var engine = ServiceObject.AIEngine;
                // AI edit stays disabled while the engine is missing or while it runs an editing
                // session already.
                if (engine == null || engine.GetCurrentSession() != null)
                    return 0;
                return CommandEnabled;
            default:
                return 0;
        }
    }

    /// <summary>
    /// Returns S_OK to the IDE even when the command failed or is not handled; failures are logged
    /// through the code-sense logger.
    /// </summary>
    public int ExecuteCommand(EditorSession session, ExecCommandId command, uint pcmdexecopt, IntPtr pvain, IntPtr pvaout)
    {
        try
        {
            EntityReferences[] entities;
            switch (command)
            {
                case ExecCommandId.Add_to_CodeMap:
                    // Unsaved contents are flushed before the selection is preprocessed, the same
                    // order used in OnCaretLineChanged and AddToCodeMap.
                    EditorContext.CodeSense.FlushUnsavedContents();
                    EditorContext.CodeSense.PreprocessSelection(ActiveSnapshot, path, EditorContext, SelectionOf(session), null);
                    break;
                case ExecCommandId.Add_Realtime_Watch:
                    // Only the first reference is used; GetEntityReferencesForCommand throws when
                    // none are found, so entities[0] is in range whenever this line runs.
                    entities = GetEntityReferencesForCommand(session);
                    AppHost.Instance.ActivateRealTimeWatch(new RealtimeWatchRequest.ByClangID() { ClangGlobalID = entities[0].Entity.Name, DemangledName = entities[0].Entity.ToDisplayString() });
                    break;
                case ExecCommandId.Go_To_Code_Explorer:
                    entities = GetEntityReferencesForCommand(session);
                    ServiceObject.InnerService.Services.OpenCodeExplorer(true, entities[0].Entity.Name);
                    break;
                case ExecCommandId.Walk_Disassembly_Here:
                    EditorContext.ToggleAnnotations();
                    break;
                case ExecCommandId.AI_Edit:
                    // The AI edit is started with a default symbol, an invalid position and no
                    // further argument.
                    ServiceObject.InnerHost.InitiateAIEdit(default(SymbolId), SourceCoordinates.Invalid, null);
                    break;
            }
        }
        catch (Exception ex)
        {
            EditorContext.CodeSense.logger.LogException(ex, "while trying handle context menu command");
        }
        return VSConstants.S_OK;
    }

    /// <summary>
    /// Uses the same lookup as AddToCodeMap: the caret moves to its token start and references to
    /// the identifier there are searched. A null or empty result throws, which ExecuteCommand
    /// catches and logs.
    /// </summary>
    private EntityReferences[] GetEntityReferencesForCommand(EditorSession session)
    {
        var cursor = ((EditorView)session).Coordinates;
        TokenSpan token = ((ISourceDocument)session).GetTokenInfo(cursor);
        var references = EditorContext.FindReferences(cursor.WithCharOffset(token.Start), Lexer2.TokenType.Identifier, null, true, ReferenceFilter.None, default(FindOptions), true, EditorContext.ReferenceMode.IncludeReferencingFile);
        if (references == null || references.Length == 0)
            throw new Exception("Cannot locate entity at cursor location");
        return references;
    }

    /// <summary>
    /// Preprocessing is rescheduled for the current selection only while the preprocessor lens is
    /// shown; the profiler disassembly is told about every line change regardless.
    /// </summary>
    public void OnCaretLineChanged(EditorSession session, int line)
    {
        if (ServiceObject.InnerService.IsPreprocessorLensShown)
        {
            EditorContext.CodeSense.FlushUnsavedContents();
            EditorContext.CodeSense.SchedulePreprocessing(ActiveSnapshot, path, SelectionOf(session), EditorContext);
        }
        ProfilerDisassembly.OnActiveDocumentLineChanged(path, line);
    }

    /// <summary>
    /// Tokenizes a single watch-window line and returns the last token produced. A default value
    /// comes back when there are no tokens or when tokenizing throws.
    /// </summary>
    public NativeTokenInfo ClassifyToken(ITextBuffer2 buffer, string text)
    {
        CppTokenizerWrapper tokenizer = new CppTokenizerWrapper(ServiceObject.InnerService);
        try
        {
            // Tokenizer state starts at 0 on each call, so nothing carries over from one line to
            // the next.
            int state = 0;
            var tokens = tokenizer.Tokenize(new TokenizationRequest(text, -1, null, null, TokenizationRequestFlags.WatchWindowMode, default(DocumentPath)), ref state, null, true).GetTokens();
            NativeTokenInfo result = default(NativeTokenInfo);
            if (tokens != null)
                foreach (var token in tokens)
                    result = token;
            return result;
        }
        catch (Exception ex)
        {
            ErrorLog.LogException(ex, "while trying to tokenize a watch window line");
            return default(NativeTokenInfo);
        }
    }

    /// <summary>
    /// Collects auto expressions around the cursor and appends the pseudo-entry "[returned value]"
    /// on top of them when the debug session holds a returned value. Returns null, not an empty
    /// array, if the scan throws.
    /// </summary>
    public string[] GetCompletionWords(EditorSession session, SourceCoordinates cursor, int maxCount)
    {
        try
        {
            var rv = EditorContext.GetAutoExpressions(session, cursor, maxCount);
            if (HasReturnedValue())
                rv.Add("[returned value]");
            return rv.ToArray();
        }
        catch(Exception ex)
        {
            ErrorLog.LogException(ex, "while trying to scan for auto expressions");
            return null;
        }
    }

    /// <summary>
    /// Yields an invalid range when the context is null or when no expression is found at the
    /// position.
    /// </summary>
    public SourceRange GetWordRange(EditorSession session, SourceCoordinates position)
    {
        return EditorContext?.FindExpressionAt(session, position) ?? SourceRange.Invalid;
    }

    public void OnCharTyped(EditorSession session, char proposedChar, ref bool handled)
    {
        EditorContext.OnCharTyped(session, proposedChar, ref handled);
    }

    public void OnSnippetCharTyped(ISourceFileEditorWithSnippets source, char ch)
    {
        // The snippet source must itself be an EditorSession; any other object throws
        // InvalidCastException at this cast.
        this.EditorContext.OnCharInserted((EditorSession)source, ch);
    }

    public string GetLineIndent(EditorSession session, int line, out string trailer)
    {
        return this.EditorContext.GetNewLineIndentation(session, line, out trailer);
    }

    public GalleRio.IUniversalSmartTagManager Features { get { return EditorContext.Actions; } }

    public AnnotationSource Annotations { get { return EditorContext.Annotations; } }

    public Adornment CreateAdornment(ICodeWindowView snapshot) => EditorContext.CreateNavigationBar(snapshot);

    /// <summary>
    /// Decides for each expansion command whether it is offered; unknown commands give false.
    /// </summary>
    public bool CanExecuteExpansion(ExpansionCommand command, EditorSession session)
    {
        switch(command)
        {
            case ExpansionCommand.AddToCodeMap:
                // Offered only when the entity kind under the caret maps to a non-zero code map
                // node kind.
                return NodeKindMapper.FromEntityKind(GetEntityAtCursor(session).Kind) != 0;
            case ExpansionCommand.OpenIncludeFile:
                var cursor = ((EditorView)session).Coordinates;
                if (!cursor.Valid)
                    return false;
                // Offered only when the caret sits on the argument of an #include directive.
                return SourceRangeHelpers.ToTokenType(((ISourceDocument)session).GetTokenInfo(cursor).Token) == Lexer2.TokenType.IncludeDirectiveArgument;
            case ExpansionCommand.SwitchHeaderSource:
                // Always offered; a missing counterpart is reported only when the switch runs.
                return true;
            case ExpansionCommand.Rename:
                // Offered only when a parse result exists, the caret is valid and a rename target
                // with a name is found; exceptions are logged and give false.
                try
                {
                    using (var sync = EditorContext.AcquireParseResult(false, false))
                        if (sync?.Target?.Owner != null)
                        {
                            var position = ((EditorView)session).Coordinates;
                            if (!position.Valid)
                                return false;
                            var target = EditorContext.FindRenameTarget(sync.Target, session, position);
                            if (target?.Name != null)
                                return true;
                        }
                }
                catch (Exception ex)
                {
                    this.ErrorLog.LogException(ex, "while trying to rename entity");
                }
                return false;
            default:
                return false;
        }
    }

    public void ExecuteExpansion(ExpansionCommand command, EditorSession session, GalleRio.ICodeMapProvider codeMapProvider)
    {
        switch (command)
        {
            case ExpansionCommand.AddToCodeMap:
                AddToCodeMap(session, codeMapProvider);
                break;
            case ExpansionCommand.SwitchHeaderSource:
                try
                {
                    // A file whose extension is not a source extension counts as a header, so it
                    // looks for a source file, and the other way round.
                    bool isHeader = !ServiceObject.IsSourceFileExtension(System.IO.Path.GetExtension(path));
                    string baseNameWithoutExtension = System.IO.Path.GetFileNameWithoutExtension(path);
                    string directory = System.IO.Path.GetDirectoryName(path);
                    MessageSink.Log("Searching for a source/header file matching " + path + "...", Constants.Info);

                    // The search runs in stages, and each stage stops at the first file it opens.
                    // First come project files in the same directory, then the first project match
                    // anywhere, then files named base.* beside this one, then open documents. If
                    // all fail, the status bar names the missing kind. Example: for src/foo.h,
                    // src/foo.cpp wins over lib/foo.cpp even if lib/foo.cpp is listed first, and
                    // lib/foo.cpp is opened only when no same-directory match exists.
                    string firstMatch = null;
                    foreach (var p in EditorContext.CodeSense.GetSourceFilePaths())
                        if (IsCounterpartFile(p, baseNameWithoutExtension, isHeader))
                        {
                            if (firstMatch == null)
                                firstMatch = p;
                            // Directories are compared case-insensitively with the invariant
                            // culture.
                            if (string.Compare(System.IO.Path.GetDirectoryName(p), directory, StringComparison.InvariantCultureIgnoreCase) == 0)
                            {
                                MessageSink.Log("\tFound full match: " + p + ".", Constants.Info);
                                ServiceObject.ServiceWrapper.OpenSourceFile(p, SourceRange.Invalid, true, false);
                                return;
                            }
                            else
                                MessageSink.Log("\tFound a partial match: " + p + ".", Constants.Info);
                        }
                    if (firstMatch != null)
                    {
                        MessageSink.Log("No full match found. Opening a partial match: " + firstMatch + ".", Constants.Info);
                        ServiceObject.ServiceWrapper.OpenSourceFile(firstMatch, SourceRange.Invalid, true, false);
                        return;
                    }
                    MessageSink.Log("No match found. Looking for other similar files in " + System.IO.Path.GetDirectoryName(path) + "...", Constants.Info);
                    // The base.* pattern also matches this file, but IsCounterpartFile rejects it
                    // because its extension kind equals the current one; files with unsupported
                    // extensions are skipped as well.
                    foreach(var p in Directory.GetFiles(System.IO.Path.GetDirectoryName(path), System.IO.Path.GetFileNameWithoutExtension(path) + ".*"))
                    {
                        MessageSink.Log("Found " + p + ".", Constants.Info);
                        if (ServiceObject.IsSupportedFileExtension(System.IO.Path.GetExtension(p)) && IsCounterpartFile(p, baseNameWithoutExtension, isHeader))
                        {
                            ServiceObject.ServiceWrapper.OpenSourceFile(p, SourceRange.Invalid, true, false);
                            return;
                        }
                    }
                    MessageSink.Log("No match found. Looking for open documents with similar names...", Constants.Info);

                    // Open documents are checked last and may lie outside the project's source
                    // list.
                    foreach (DocumentBase document in ServiceObject.ServiceWrapper.DocumentManager.Documents)
                        if (IsCounterpartFile(document.Path.FullPath, baseNameWithoutExtension, isHeader))
                        {
                            MessageSink.Log(string.Format("Found {0}", document.Path), Constants.Info);
                            ServiceObject.ServiceWrapper.OpenSourceFile(document.Path.FullPath, SourceRange.Invalid, true, false);
                            return;
                        }

                    // The status bar service may be unavailable, in which case nothing is shown.
                    var sb = ServiceObject.GetService<SVsStatusbar, IVsStatusbar>();
                    if (sb != null)
                        sb.SetText("No " + (isHeader ? "source" : "header") + " with a name of " + baseNameWithoutExtension + " found in " + EditorContext.CodeSense.ProjectPath);
                }
                catch(Exception ex)
                {
                    EditorContext.CodeSense.Host.ReportException(ex);
                }
                break;
            case ExpansionCommand.OpenIncludeFile:
                try
                {
                    var includedFile = EditorContext.FindIncludedFile(session, ((EditorView)session).Coordinates);
                    // Unix-style paths are opened without the existence check; any other path must
                    // exist on the local file system.
                    if (!string.IsNullOrEmpty(includedFile) && (PathUtilities2.IsUnixPath(includedFile) || File.Exists(includedFile)))
                        ServiceObject.ServiceWrapper.OpenSourceFile(includedFile, SourceRange.Invalid, true, false);
                    else
                    {
                        var sb = ServiceObject.GetService<SVsStatusbar, IVsStatusbar>();
                        if (sb != null)
                            sb.SetText("Cannot resolve the #include directive. Please check your include search path in IntelliSense settings.");
                    }
                }
                catch(Exception ex)
                {
                    ErrorLog.LogException(ex, "while trying to open included document");
                }
                break;
            case ExpansionCommand.Rename:
                try
                {
                    // The parse result stays acquired for the whole rename: the target is found in
                    // it, and its start is translated to the current text before the dialog opens.
                    using (var sync = EditorContext.AcquireParseResult(false, false))
                    {
                        if (sync?.Target?.Owner != null)
                        {
                            var baseCoordinates = ((EditorView)session).Coordinates;
                            // Breaks out of the switch from inside the using block, releasing the
                            // parse result; an invalid caret renames nothing.
                            if (!baseCoordinates.Valid)
                                break;
                            // A null target becomes a default one, whose null Name triggers the
                            // exception below.
                            var entity = EditorContext.FindRenameTarget(sync.Target, session, baseCoordinates) ?? default(EditorContext.RenameTarget);
                            if (entity.Name == null)
                                throw new Exception("Invalid rename trigger");
                            // The target's start comes from the parse result, which can lag behind
                            // edits, so it is mapped onto the current text; if mapping fails, the
                            // user is asked to save.
                            var translatedPosition = EditorContext.TranslateToCurrentText(sync.Target, entity.Range.InclusiveStart);
                            if (!translatedPosition.Valid)
                                throw new Exception("Failed to locate the token in the updated file. Please save your code and retry.");

                            // The dialog can change RenameSymbolGlobally, and the choice persists
                            // in the field for later renames in this editor. A null (cancelled) or
                            // unchanged name does nothing.
                            var newName = RenameWindow.Ask(entity.Name, entity.KindName, ref RenameSymbolGlobally);
                            // The inverse of the global choice is passed to the renamer.
                            if (newName != null && newName != entity.Name)
                                SymbolRenamer.Rename(EditorContext, session, entity, translatedPosition, newName, !RenameSymbolGlobally);
                        }
                    }
                }
                catch(Exception ex)
                {
                    EditorContext.CodeSense.Host.ReportException(ex);
                }
                break;
        }
    }

    /// <summary>
    /// Last state of the rename dialog's global option for this adapter; starts false.
    /// </summary>
    bool RenameSymbolGlobally;

    /// <summary>
    /// The selection of the editor's view; an invalid range for an editor that has no view.
    /// </summary>
    static SourceRange SelectionOf(EditorSession editor)
    {
        return (editor as TextViewEditor)?.Selection ?? SourceRange.Invalid;
    }

    /// <summary>
    /// The debug session stopped after a function returned and holds the value it returned (the
    /// session's last result variable), which the Autos window shows as "[returned value]".
    /// </summary>
    static bool HasReturnedValue()
    {
        var session = AppHost.Instance?.debugSession?.CurrentSession?.Engine?.GetSession() as ResponseSession;
        return session != null && session.LastResultVariable.Name != null;
    }

    /// <summary>
    /// Runs a reference search to its end under the IDE's wait dialog (cancelling the dialog
    /// cancels the search); without the dialog it runs on this thread.
    /// </summary>
    static void RunSearchWithProgress(ReferenceSearch search, string entityName)
    {
        System.Threading.ThreadStart run = () =>
        {
            // Each Advance(500) call does a slice of the search; the loop has no body and ends
            // only when the search reports done.
            while (!search.Advance(500).IsDone)
            {
            }
        };
        var host = AppHost.Instance;
        // With no host, or when RunWithWaitDialog returns false, the search runs synchronously on
        // the calling thread.
        if (host == null || !host.RunWithWaitDialog(run, "Code Map", "Looking up the relations of " + entityName + "...", true, search.Cancel))
            run();
    }

    public event EventHandler StateChanged;

    /// <summary>
    /// True when the base names match case-insensitively and the file is of the opposite kind: a
    /// source extension when isHeader is true, a non-source one otherwise. Example: base "foo",
    /// isHeader true: foo.cpp matches if .cpp is a source extension, while foo.hpp does not.
    /// </summary>
    private bool IsCounterpartFile(string filePath, string baseNameWithoutExtension, bool isHeader)
    {
        if (string.Compare(baseNameWithoutExtension, Path.GetFileNameWithoutExtension(filePath), StringComparison.InvariantCultureIgnoreCase) != 0)
            return false;
        return ServiceObject.IsSourceFileExtension(Path.GetExtension(filePath)) == isHeader;
    }

    /// <summary>
    /// Adds the entity under the caret to the project's code map inside a transaction and, if the
    /// settings ask, links it to the nodes already there.
    /// </summary>
    private void AddToCodeMap(EditorSession session, GalleRio.ICodeMapProvider codeMapProvider)
    {
        try
        {
            var cursor = ((EditorView)session).Coordinates;
            TokenSpan token = ((ISourceDocument)session).GetTokenInfo(cursor);
            EditorContext.CodeSense.FlushUnsavedContents();
            var entities = EditorContext.FindReferences(cursor.WithCharOffset(token.Start), Lexer2.TokenType.Identifier, null, true, ReferenceFilter.None, default(FindOptions), true, EditorContext.ReferenceMode.IncludeReferencingFile);
            if (entities == null || entities.Length == 0)
                throw new Exception("Cannot locate entity at cursor location");
            var map = codeMapProvider.CreateOrGetCodeMapForCurrentProject().BeginTransaction();
            // The node is keyed by the entity's name, Size == Medium is passed as a flag, and
            // scope is stripped from node names when the setting asks.
            CodeMapCommandProvider.GetOrCreateNode(map, new CppSession.SourceDescriptor(entities[0].Entity.Name, entities[0].Entity.Size == ItemSize.Medium, null), NodeKindMapper.FromEntityKind(entities[0].Entity.Kind), this.Service.Settings.CodeMap.StripScopeFromNodeNames);
            if (this.Service.Settings.CodeMap.FetchConnectionsToExistingNodes)
            {
                GalleRio.ICodeMapNode[] nodes = map.GetAllGraphNodes();
                // A relation search runs only with more than one node, since a lone node has
                // nothing to connect to.
                if (nodes != null && nodes.Length > 1)
                {
                    var query = default(ReferenceSearch.Query);
                    query.Category = (CursorCategory)SearchKind.Relations;
                    query.Relations = ArrayComparer.SelectToArray<GalleRio.ICodeMapNode, CppSession.SearchRequest>(nodes, node => CodeMapCommandProvider.BuildNodeInfo(node));
                    var request = query.ToRequest(null);
                    var search = new ReferenceSearch(EditorContext.CodeSense, ServiceObject.Settings.Indexing.Search.FindReferencesScope, SearchMode.ReportProgress, new ReferenceSearch.Request[] { request });
                    RunSearchWithProgress(search, entities[0].Entity.ToDisplayString());
                    // Advance(0) checks for completion without doing more work; relations are
                    // applied only when the search finished, so a cancelled search leaves the new
                    // node unconnected.
                    if (search.Advance(0).IsDone)
                        CodeMapCommandProvider.ApplyRelations(map, nodes, request.Keys);
                }
            }
            // Reached only when no exception was thrown; on failure the transaction is never
            // completed here.
            map.Complete();
        }
        catch (Exception ex)
        {
            EditorContext.Logger.LogException(ex, "while trying to add entity on code map");
            // A MissingMethodException is shown in a message box; any other exception is reported
            // to the host.
            if (ex is MissingMethodException)
                MessageBox.Show("Your Visual Studio version is too old. Please install VS2012 Update 3 or later.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Hand);
            else
                EditorContext.CodeSense.Host.ReportException(ex);
        }
    }

    /// <summary>
    /// Saves the current clipboard text as the state; any failure stores null.
    /// </summary>
    public void SaveState(EditorSession session, out object state)
    {
        try
        {
            state = ClipboardHelper.GetText(IntPtr.Zero);
        }
        catch
        {
            state = null;
        }
    }

    public bool ShowContextMenu(Point location, ThreadStart callback) => ServiceObject.ClipboardRing.ShowHistoryMenu(location.X, location.Y, callback);

    /// <summary>
    /// Records the saved text into the clipboard ring; failures are swallowed without logging.
    /// </summary>
    public void RestoreState(EditorSession session, object state)
    {
        try
        {
            ServiceObject.ClipboardRing.RecordClipboard(state as string);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Builds one text change per line, applies them as a single change set and always returns
    /// true.
    /// </summary>
    public bool CommentOrUncommentLines(ISourceFileEditorWithSnippets source, ref TextSpan span, bool comment)
    {
        var lc = source.LineCount;
        var cmds = new List<TextChange>();
        int end = span.iEndLine;
        if (span.iEndIndex == 0 && span.iEndLine > span.iStartLine) end--;
        // Lines are walked bottom-up, and the end is clamped to the document's last line.
        for (int i = Math.Min(end, lc - 1); i >= span.iStartLine; i--)
        {
            var l = TextEditHelper.GetLineText(source, i);
            if (l != null)
            {
                if (comment)
                {
                    int skip = 0;
                    // With StartOfText style, "//" goes after the leading whitespace; otherwise it
                    // goes at column 0. Example: "    x;" becomes "    //x;" or "//    x;".
                    if (ServiceObject.Settings.TypingAssist.CommentingStyle == CppLanguageServiceSettings.CommentingStyle.StartOfText)
                        skip = Indentation.GetLeadingWhitespace(l).Length;
                    cmds.Add(new TextChange(SourceRange.MakeSingleLine(i, skip, skip), "//", TextChange.LineEndingMode.Original));
                }
                else
                {
                    // "//" is removed only when it directly follows the leading whitespace; other
                    // lines are left as they are. Example: "  // a" becomes "   a".
                    int skip = (Indentation.GetLeadingWhitespace(l) ?? "").Length;
                    if (l.Length >= skip + 2 && l[skip] == '/' && l[skip + 1] == '/')
                        cmds.Add(new TextChange(SourceRange.MakeSingleLine(i, skip, skip + 2), "", TextChange.LineEndingMode.Original));
                }
            }
        }
        CodeFormatter.ApplyChangeSet((EditorSession)source, cmds, null, null);
        return true;
    }

    public IEnumerable<TextChange> Format(EditorSession session, SourceRange changedSpan, FormatMode mode, out SourceRange? selectionAfterFormatting) => EditorContext.FormatRange(session, changedSpan, mode, out selectionAfterFormatting);

    /// <summary>
    /// Taken from the GUID of the ToolWindowMarker type.
    /// </summary>
    public Guid LanguageGuid { get { return typeof(ToolWindowMarker).GUID; } }

    public IFileEncodingManager EncodingManager { set => EditorContext.SetEncodingManager(value); }
    /// <summary>
    /// True only when the effective suggestion-list GUI is the VS2019Async type.
    /// </summary>
    public bool IsLoaded { get { return this.Service.EffectiveSuggestionListGUI == CppLanguageServiceSettings.SuggestionListGUIType.VS2019Async; } }

    /// <summary>
    /// The context itself serves as the source tree.
    /// </summary>
    public SourceTree Tree { get { return EditorContext; } }

    public bool IsDisposed { get { return disposalCompleted; } }
}
