/*
 * Adapts a C++ editor view to its document backend. Editor callbacks (source edits, typed
 * characters, quick info, auto expressions, context-menu and editor commands) are forwarded to the
 * backend held in `context` or resolved through the language service object. Most command handlers
 * start from the caret: they take the token under it, then query either a parser snapshot taken
 * under a read lock or the backend's entity search. Most handlers catch their exceptions and log
 * or report them, so the editor does not receive them. Dispose closes the document in the active
 * session, disposes the backend, and only then sets the flag that IsDisposed reports.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.TextManager.Interop;
using CppProjectEngine.Interfaces;
using CppProjectEngine.Settings;
using ZalmeZa.Documents;
using ZalmeZa.Editor.Coordinates;
using VisualGDB.Backend.AdvancedAnalysis;
using VisualGDB.Common_GUI.WPF;

internal class CppSourceFileHandler : CppEditorHandler, IDisposable
{
    /// <summary>
    /// Status value GetCommandStatus returns for a menu item that should be offered; CommandHidden
    /// is returned for every case not explicitly enabled.
    /// </summary>
    const int CommandEnabled = 3;
    const int CommandHidden = 0;

    public readonly CppLanguageService.CppLanguageServiceObject LanguageService;
    /// <summary>
    /// Copied from the backend once in the constructor. FilePath, the source/header search and the
    /// profiler notification all use this copy.
    /// </summary>
    readonly string m_Moniker;
    public readonly DocumentSourceBackend context;
    bool m_Disposed;
    /// <summary>
    /// Passed by ref to RenameWindow.Ask, so the user's choice carries over to the next rename
    /// through this handler. Its negation is passed to RenameHelper.ApplyRename.
    /// </summary>
    bool m_ApplyRenameToOtherFiles;

    public event EventHandler ContentChanged;

    public ProjectSession ActiveSession
    {
        get { return context.GetSession(); }
    }

    public DispatchMode ErrorService
    {
        get { return context.ErrorLog; }
    }

    public CppSourceFileHandler(CppLanguageService.CppLanguageServiceObject package, DocumentSourceBackend backend)
    {
        context = backend;
        LanguageService = package;
        m_Moniker = backend.MonikerName;
    }

    /// <summary>
    /// The document is closed before the backend is disposed, and the object is flagged as disposed
    /// only after both steps succeed.
    /// </summary>
    public void Dispose()
    {
        context.Backend.CloseDocument(ActiveSession, context);
        context.Dispose();
        m_Disposed = true;
    }

    public DispatchMode OutputWindow
    {
        get { return context.GetOutputLog(); }
    }

    /// <summary>
    /// Any exception from rebuilding the AST is written to the output window, so a failed edit
    /// never propagates back into the editor's change notification.
    /// </summary>
    public void OnSourceChanged(ParseContext file, SourceEdit edit, ChangeRange range)
    {
        try
        {
            context.CreateNewASTAndProcessEdit(file, edit, range);
        }
        catch (Exception ex)
        {
            OutputWindow.LogException(ex, "while trying to process source change event", LogSeverity2.Error);
        }
    }

    public string FilePath
    {
        get { return m_Moniker; }
    }

    public CppLanguageService.CppLanguageServiceObject Service
    {
        get { return LanguageService; }
    }

    public bool IsAvailable
    {
        get { return true; }
    }

    /// <summary>
    /// Returns a default EntityAtCursor when the caret is invalid, when the snapshot, tools or
    /// parser are missing, or when FindEntityAt yields null. The lookup uses the start of the token
    /// under the caret. For example, with the caret at column 7 inside a token starting at column
    /// 4, the query is made at column 4.
    /// </summary>
    private EntityAtCursor GetEntityAtCursor(ParseContext file)
    {
        SourceCoordinates caret = ((EditableSource)file).GetCaretPosition();
        if (!caret.Valid)
            return default(EntityAtCursor);

        TokenAtPosition token = ((ITokenizedSource)file).GetTokenAt(caret);
        // The using block releases the read lock on every path, including when the
        // null-conditional chain returns nothing.
        using (ParserSnapshot.ReadLock snapshot = context.TakeReadSnapshot(false, false))
        {
            EntityAtCursor? result = snapshot?.GetTools()?.Parser?.FindEntityAt(caret.WithCharOffset(token.StartOffset));
            return result.GetValueOrDefault();
        }
    }

    /// <summary>
    /// Reparse, ShowInCodeExplorer and Refresh are always offered. AddRealtimeWatch needs both a
    /// watchable entity kind at the caret and realtime-watch support. AIEdit is hidden while no AI
    /// engine exists or a change is still pending.
    /// </summary>
    public int GetCommandStatus(ParseContext file, ContextMenuCommandId commandID)
    {
        switch (commandID)
        {
            case ContextMenuCommandId.Reparse:
            case ContextMenuCommandId.ShowInCodeExplorer:
                return CommandEnabled;
            case ContextMenuCommandId.AddRealtimeWatch:
                {
                    EntityAtCursor entity = GetEntityAtCursor(file);
                    if (WatchableEntityKinds.Default.Contains(entity.Kind) && ExtensionHost.ServiceLocator.GetFeatures().IsRealtimeWatchSupported())
                        return CommandEnabled;
                    return CommandHidden;
                }
            case ContextMenuCommandId.Refresh:
                return CommandEnabled;
            case ContextMenuCommandId.AIEdit:
                {
                    BreakpointManager aiEngine = LanguageService.AIEngine;
                    if (aiEngine == null || aiEngine.GetPendingChange() != null)
                        return CommandHidden;
                    return CommandEnabled;
                }
            default:
                return CommandHidden;
        }
    }

    /// <summary>
    /// Always returns S_OK, even when the handler failed; failures only reach the backend log.
    /// Command ids without a case do nothing.
    /// </summary>
    public int ExecuteContextMenuCommand(ParseContext file, ContextMenuCommandId commandID, uint commandParameter, IntPtr inputParameter, IntPtr outputParameter)
    {
        try
        {
            EntityReferences[] entities;
            switch (commandID)
            {
                case ContextMenuCommandId.Reparse:
                    // Pending changes are flushed first. The file is then reparsed from the
                    // editor's current contents, not from what the backend last saw.
                    context.Backend.FlushPendingChanges();
                    context.Backend.ReparseFile(ActiveSession, m_Moniker, context, file.GetContents(), null);
                    break;

                case ContextMenuCommandId.AddRealtimeWatch:
                    entities = GetEntitiesAtCaret(file);
                    // Only the first entity found is used. GetEntitiesAtCaret throws instead of
                    // returning an empty array, so index 0 exists here.
                    ExtensionHost.ServiceLocator.GetFeatures().AddRealtimeWatch(new RealtimeWatchRequest.ByClangID { ClangGlobalID = entities[0].Entity.GlobalID, DemangledName = EntityNames.GetDemangledName(entities[0].Entity) });
                    break;

                case ContextMenuCommandId.ShowInCodeExplorer:
                    entities = GetEntitiesAtCaret(file);
                    LanguageService.InnerService.CodeExplorer.OpenCodeExplorer(true, entities[0].Entity.GlobalID);
                    break;

                case ContextMenuCommandId.Refresh:
                    context.Refresh();
                    break;

                case ContextMenuCommandId.AIEdit:
                    LanguageService.InnerHost.InitiateAIEdit(default(AIEditRequest), SourceCoordinates.Invalid, null);
                    break;
            }
        }
        catch (Exception ex)
        {
            context.Backend.Log.LogException(ex, "while trying handle context menu command", LogSeverity2.Error);
        }
        return VSConstants.S_OK;
    }

    /// <summary>
    /// Searches from the start of the caret's token within the current project and blocks until the
    /// search completes. A null or empty result becomes an exception, which callers rely on before
    /// indexing the first element.
    /// </summary>
    private EntityReferences[] GetEntitiesAtCaret(ParseContext file)
    {
        SourceCoordinates caret = ((EditableSource)file).GetCaretPosition();
        TokenAtPosition token = ((ITokenizedSource)file).GetTokenAt(caret);
        EntityReferences[] entities = context.FindEntitiesAt(caret.WithCharOffset(token.StartOffset), CharClassifier.TokenType.Identifier, null, true, ReferenceSearchScope.CurrentProject, LookupFlags.None, true, DocumentSourceBackend.WaitMode.WaitForCompletion);
        if (entities == null || entities.Length == 0)
            throw new Exception("Cannot locate entity at cursor location");
        return entities;
    }

    /// <summary>
    /// The backend is told about the new active document only when ReparseOnActiveLineChange is
    /// set. The profiler's disassembly view is notified either way, and each null step in the chain
    /// silently skips it.
    /// </summary>
    public void OnActiveLineChanged(ParseContext file, int frameLine)
    {
        if (LanguageService.InnerService.ReparseOnActiveLineChange)
        {
            context.Backend.FlushPendingChanges();
            context.Backend.SetActiveDocument(ActiveSession, m_Moniker, file.GetContents(), context);
        }

        (ExtensionHost.ServiceLocator.GetFeatures()?.GetProfiler() as ProfilerHost)?.Session?.Disassembly?.OnActiveDocumentLineChanged(m_Moniker, frameLine);
    }

    /// <summary>
    /// Tokenizes the whole text as a watch expression and keeps only the last token produced. For
    /// example, if three tokens come back, the third is returned. A null token sequence or an
    /// exception yields a default LexicalToken.
    /// </summary>
    public LexicalToken TokenizeWatchLine(TextSourceBase source, string text)
    {
        ExpressionTokenizer tokenizer = new ExpressionTokenizer(LanguageService.InnerService);
        try
        {
            // Start offset for the tokenizer, passed by ref.
            int position = 0;
            IEnumerable<LexicalToken> tokens = tokenizer.Tokenize(new TokenizerInput(text, -1, null, null, TokenizerFlags.WatchExpression, default(DocumentPath)), ref position, null, true).GetTokens();
            LexicalToken result = default(LexicalToken);
            if (tokens != null)
                foreach (var token in tokens)
                    result = token;
            return result;
        }
        catch (Exception ex)
        {
            ErrorService.LogException(ex, "while trying to tokenize a watch window line", LogSeverity2.Error);
            return default(LexicalToken);
        }
    }

    /// <summary>
    /// Adds the "[returned value]" pseudo-expression after the backend's list when return-value
    /// observation is enabled. On any exception it logs and returns null, not an empty array.
    /// </summary>
    public string[] GetAutoExpressions(ParseContext file, SourceCoordinates position, int flags)
    {
        try
        {
            List<string> exprs = context.ReturnAutoExpressions(file, position, flags);
            if (ExtensionHost.ServiceLocator.GetFeatures().IsReturnValueObservationEnabled())
                exprs.Add("[returned value]");
            return exprs.ToArray();
        }
        catch (Exception ex)
        {
            ErrorService.LogException(ex, "while trying to scan for auto expressions", LogSeverity2.Error);
            return null;
        }
    }

    public SourceRange GetExpressionRange(ParseContext file, SourceCoordinates position)
    {
        // When `context` is null the file-change cache counts as invalid. A missing expansion
        // result becomes SourceRange.Invalid.
        return LanguageService.InnerService.ExpandSelection(file, position, context?.IsFileChangedCacheValid() ?? false)?.GetRange() ?? SourceRange.Invalid;
    }

    public void HandleTypedChar(ParseContext file, char addedChar, ref bool processedEvent)
    {
        context.OnCharAdded(file, addedChar, ref processedEvent);
    }

    public void OnCharInserted(ISourceFileEditorWithSnippets owner, char invokingChar)
    {
        context.PushCompletionWithPossibleLoad((ParseContext)owner, invokingChar);
    }

    public string GetQuickInfo(ParseContext file, int line, out string rawMatch)
    {
        return context.GetQuickInfo(file, line, out rawMatch);
    }

    public IMarkerHost Options
    {
        get { return context.MarkerHost; }
    }

    public TrackingOption Tracker
    {
        get { return context.TrackingMode; }
    }

    public QuickInfoSession CreateQuickInfoSession(QuickInfoRequest request)
    {
        return context.CreateQuickInfoSession(request);
    }

    /// <summary>
    /// Enablement for AddToCodeMap, OpenInclude and Rename depends on what lies under the caret;
    /// SwitchSourceHeader is always on. AddToCodeMap needs an entity kind that maps to a non-zero
    /// node category. OpenInclude needs the token under the caret to classify as an include file
    /// name.
    /// </summary>
    public bool IsCommandEnabled(EditorCommand command, ParseContext file)
    {
        switch (command)
        {
            case EditorCommand.AddToCodeMap:
                return EntityKindMapper.ToNodeCategory(GetEntityAtCursor(file).Kind) != 0;

            case EditorCommand.OpenInclude:
                {
                    SourceCoordinates caret = ((EditableSource)file).GetCaretPosition();
                    if (!caret.Valid)
                        return false;
                    return TokenClassifier.Classify(((ITokenizedSource)file).GetTokenAt(caret).Text) == CharClassifier.TokenType.IncludeFileName;
                }

            case EditorCommand.SwitchSourceHeader:
                return true;

            // Enabled only when the parser has a renamer and it returns a target with a name at a
            // valid caret. Errors are logged and the command reports disabled.
            case EditorCommand.Rename:
                try
                {
                    using (ParserSnapshot.ReadLock snapshot = context.TakeReadSnapshot(false, false))
                    {
                        if (snapshot?.GetTools()?.Parser?.Renamer != null)
                        {
                            SourceCoordinates caret = ((EditableSource)file).GetCaretPosition();
                            if (!caret.Valid)
                                return false;
                            RenameEngine.RenameTarget? target = snapshot.GetTools().Parser?.Renamer.GetRenameTarget(caret);
                            if (target?.Name != null)
                                return true;
                        }
                    }
                }
                catch (Exception ex)
                {
                    ErrorService.LogException(ex, "while trying to rename entity", LogSeverity2.Error);
                }
                return false;

            default:
                return false;
        }
    }

    /// <summary>
    /// Commands are dispatched by kind. SwitchSourceHeader, OpenInclude and Rename each catch their
    /// own failures; IsCommandEnabled is the counterpart deciding availability.
    /// </summary>
    public void ExecuteCommand(EditorCommand command, ParseContext file, ICommandHost host)
    {
        switch (command)
        {
            case EditorCommand.AddToCodeMap:
                AddToCodeMap(file, host);
                return;

            // Searches in four stages, stopping at the first document opened. First the project's
            // source files: a match in the same directory opens at once, otherwise the first match
            // is kept. Then files named base.* in the current directory, then already open
            // documents. If all fail, a status-bar message is shown.
            case EditorCommand.SwitchSourceHeader:
                try
                {
                    // A file without a source extension (such as a header) makes the search look
                    // for a source file, and a source file makes it look for a non-source one.
                    bool lookingForSource = !LanguageService.IsSourceFileExtension(Path.GetExtension(m_Moniker));
                    string baseName = Path.GetFileNameWithoutExtension(m_Moniker);
                    string directory = Path.GetDirectoryName(m_Moniker);
                    OutputWindow.WriteLine("Searching for a source/header file matching " + m_Moniker + "...", LogCategory.Default);

                    string partialMatch = null;
                    foreach (string candidate in context.Backend.GetSourceFiles())
                    {
                        if (IsMatchingFile(candidate, baseName, lookingForSource))
                        {
                            // The first same-named candidate is remembered as the fallback in case
                            // no candidate sits in this file's directory.
                            if (partialMatch == null)
                                partialMatch = candidate;
                            // Directories are compared case-insensitively, as are base names in
                            // IsMatchingFile.
                            if (StringComparer.InvariantCultureIgnoreCase.Compare(Path.GetDirectoryName(candidate), directory) == 0)
                            {
                                OutputWindow.WriteLine("\tFound full match: " + candidate + ".", LogCategory.Default);
                                LanguageService.ServiceWrapper.OpenDocument(candidate, SourceRange.Invalid, true, false);
                                return;
                            }
                            OutputWindow.WriteLine("\tFound a partial match: " + candidate + ".", LogCategory.Default);
                        }
                    }

                    if (partialMatch != null)
                    {
                        OutputWindow.WriteLine("No full match found. Opening a partial match: " + partialMatch + ".", LogCategory.Default);
                        LanguageService.ServiceWrapper.OpenDocument(partialMatch, SourceRange.Invalid, true, false);
                        return;
                    }

                    OutputWindow.WriteLine("No match found. Looking for other similar files in " + Path.GetDirectoryName(m_Moniker) + "...", LogCategory.Default);
                    foreach (string candidate in Directory.GetFiles(Path.GetDirectoryName(m_Moniker), Path.GetFileNameWithoutExtension(m_Moniker) + ".*"))
                    {
                        OutputWindow.WriteLine("Found " + candidate + ".", LogCategory.Default);
                        // The candidate's extension must be supported by the language service, and
                        // it must also be of the opposite kind to the current file.
                        if (LanguageService.IsSupportedFileExtension(Path.GetExtension(candidate)) && IsMatchingFile(candidate, baseName, lookingForSource))
                        {
                            LanguageService.ServiceWrapper.OpenDocument(candidate, SourceRange.Invalid, true, false);
                            return;
                        }
                    }

                    OutputWindow.WriteLine("No match found. Looking for open documents with similar names...", LogCategory.Default);
                    foreach (DocumentKey document in LanguageService.ServiceWrapper.OpenDocuments.GetAll())
                    {
                        if (IsMatchingFile(document.GetPath().FullPath, baseName, lookingForSource))
                        {
                            OutputWindow.WriteLine(string.Format("Found {0}", document.GetPath()), LogCategory.Default);
                            LanguageService.ServiceWrapper.OpenDocument(document.GetPath().FullPath, SourceRange.Invalid, true, false);
                            return;
                        }
                    }

                    // The status-bar service may be unavailable, in which case the failure is
                    // silent apart from the output-window log.
                    IVsStatusbar statusBar = LanguageService.GetService<SVsStatusbar, IVsStatusbar>();
                    if (statusBar != null)
                        statusBar.SetText("No " + (lookingForSource ? "source" : "header") + " with a name of " + baseName + " found in " + context.Backend.GetProjectName());
                }
                catch (Exception ex)
                {
                    context.Backend.ErrorReporter.Report(ex);
                }
                break;

            case EditorCommand.OpenInclude:
                try
                {
                    string includedFile = IncludeResolver.ResolveIncludedFile(context, (ITokenizedSource)file, ((EditableSource)file).GetCaretPosition());
                    // Remote paths are opened without a local existence check; local paths must
                    // exist on disk.
                    if (!string.IsNullOrEmpty(includedFile) && (PathUtils.TestIfRemoteFilePath(includedFile) || File.Exists(includedFile)))
                    {
                        LanguageService.ServiceWrapper.OpenDocument(includedFile, SourceRange.Invalid, true, false);
                    }
                    else
                    {
                        IVsStatusbar statusBar = LanguageService.GetService<SVsStatusbar, IVsStatusbar>();
                        if (statusBar != null)
                            statusBar.SetText("Cannot resolve the #include directive. Please check your include search path in IntelliSense settings.");
                    }
                }
                catch (Exception ex)
                {
                    ErrorService.LogException(ex, "while trying to open included document", LogSeverity2.Error);
                }
                break;

            case EditorCommand.Rename:
                try
                {
                    using (ParserSnapshot.ReadLock snapshot = context.TakeReadSnapshot(false, false))
                    {
                        if (snapshot?.GetTools()?.Parser?.Renamer != null)
                        {
                            SourceCoordinates position = ((EditableSource)file).GetCaretPosition();
                            // Leaves the switch from inside the using block, so the snapshot lock
                            // is still released.
                            if (!position.Valid)
                                break;

                            // A missing target turns into a default value whose Name is null,
                            // which is then rejected as an invalid trigger.
                            RenameEngine.RenameTarget target = snapshot.GetTools().Parser?.Renamer.GetRenameTarget(position) ?? default(RenameEngine.RenameTarget);
                            if (target.Name == null)
                                throw new Exception("Invalid rename trigger");

                            // The target's start is mapped from the snapshot into the current
                            // file's coordinates. An invalid result means the token could not be
                            // located in the current text.
                            SourceCoordinates oldLocation = snapshot.GetTools().Parser.MapToCurrentCoordinates(target.Range.InclusiveStart, ISourceRangeEx.ReferenceLocationType.Auto);
                            if (!oldLocation.Valid)
                                throw new Exception("Failed to locate the token in the updated file. Please save your code and retry.");

                            string oldName = target.Name;
                            string newName = RenameWindow.Ask(oldName, target.Kind.ToFriendlyString(), ref m_ApplyRenameToOtherFiles);
                            // A null answer, or the unchanged name, leaves the code untouched.
                            if (newName != null && newName != target.Name)
                                RenameHelper.ApplyRename(context, file, target, oldLocation, newName, !m_ApplyRenameToOtherFiles, null);
                        }
                    }
                }
                catch (Exception ex)
                {
                    context.Backend.ErrorReporter.Report(ex);
                }
                break;
        }
    }

    /// <summary>
    /// Matches when the base names are equal ignoring case and the path's source/non-source kind
    /// equals lookingForSource. For example, with baseName "Main" and lookingForSource true,
    /// "main.cpp" matches if .cpp is a source extension.
    /// </summary>
    private bool IsMatchingFile(string path, string baseName, bool lookingForSource)
    {
        if (StringComparer.InvariantCultureIgnoreCase.Compare(baseName, Path.GetFileNameWithoutExtension(path)) != 0)
            return false;
        return LanguageService.IsSourceFileExtension(Path.GetExtension(path)) == lookingForSource;
    }

    /// <summary>
    /// Flushes pending changes, resolves the entity at the caret's token and adds it as a node to a
    /// new code map. When the setting asks for connections, it searches references among all map
    /// nodes and adds the links found. The map is committed at the end. A MissingMethodException
    /// gets a message box; other errors go to the error reporter.
    /// </summary>
    private void AddToCodeMap(ParseContext file, ICommandHost host)
    {
        try
        {
            SourceCoordinates caret = ((EditableSource)file).GetCaretPosition();
            TokenAtPosition token = ((ITokenizedSource)file).GetTokenAt(caret);
            context.Backend.FlushPendingChanges();
            EntityReferences[] entities = context.FindEntitiesAt(caret.WithCharOffset(token.StartOffset), CharClassifier.TokenType.Identifier, null, true, ReferenceSearchScope.CurrentProject, LookupFlags.None, true, DocumentSourceBackend.WaitMode.WaitForCompletion);
            if (entities == null || entities.Length == 0)
                throw new Exception("Cannot locate entity at cursor location");

            CodeMapDocument map = host.GetCodeMapProvider().CreateCodeMap();
            CodeMapBuilder.AddEntityNode(map, EntityNames.GetShortName(entities[0].Entity), EntityKindMapper.ToNodeCategory(entities[0].Entity.Kind), Service.Settings.CodeMap.StripScopeFromNodeNames);
            if (Service.Settings.CodeMap.FetchConnectionsToExistingNodes)
            {
                CodeMapNode[] nodes = ((ICodeMapGraph)map).GetNodes();
                // Connections need at least two nodes, the one just added and one already in the
                // map.
                if (nodes != null && nodes.Length > 1)
                {
                    ReferenceSearch.QueryBuilder builder = default(ReferenceSearch.QueryBuilder);
                    builder.Kind = ReferenceKind.AllConnections;
                    builder.Targets = CollectionUtils.ConvertAll<CodeMapNode, GraphModel.Node>(nodes, node => CodeMapBuilder.ToGraphNode(node));
                    ReferenceSearch.Query query = builder.Build(null);
                    ReferenceSearch search = new ReferenceSearch(context.Backend, LanguageService.Settings.Indexing.Search.FindReferencesScope, ReferenceSearchOptions.Default, new ReferenceSearch.Query[] { query });
                    ProgressWindow.RunSearch(search, EntityNames.GetDemangledName(entities[0].Entity));
                    // Links are added only when the single query, at index 0, succeeded. Otherwise
                    // the map is committed with just the node.
                    if (search.GetQueryResult(0).Succeeded)
                        CodeMapBuilder.AddLinks(map, nodes, query.Results);
                }
            }
            map.Commit();
        }
        catch (Exception ex)
        {
            context.Log.LogException(ex, "while trying to add entity on code map", LogSeverity2.Error);
            if (ex is MissingMethodException)
                MessageBox.Show("Your Visual Studio version is too old. Please install VS2012 Update 3 or later.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Hand);
            else
                context.Backend.ErrorReporter.Report(ex);
        }
    }

    public void GetClipboardContent(ParseContext file, out object content)
    {
        try
        {
            // Any exception while reading the clipboard yields null content.
            content = ClipboardReader.GetText(IntPtr.Zero);
        }
        catch
        {
            content = null;
        }
    }

    public bool ShowClipboardRing(Point location, ThreadStart onSelected)
    {
        return LanguageService.ClipboardRing.Show(location.X, location.Y, onSelected);
    }

    public void StoreClipboardText(ParseContext file, object content)
    {
        try
        {
            // Content is cast with `as`, so non-string content is passed as null; any exception is
            // ignored.
            LanguageService.ClipboardRing.Add(content as string);
        }
        catch
        {
        }
    }

    public bool ToggleLineComment(ISourceFileEditorWithSnippets file, ref TextSpan span, bool comment)
    {
        int lineCount = ((ITokenizedSource)file).GetLineCount();
        List<ExtractedEdit> edits = new List<ExtractedEdit>();
        int lastLine = span.iEndLine;
        if (span.iEndIndex == 0 && span.iEndLine > span.iStartLine)
            lastLine--;

        for (int line = Math.Min(lastLine, lineCount - 1); line >= span.iStartLine; line--)
        {
            string text = TextEditing.GetLine((ITextBuffer)file, line);
            if (text == null)
                continue;

            if (comment)
            {
                int offset = 0;
                // Inserts "//" at column 0, or after the line's indentation when the AtIndentation
                // style is set.
                if (LanguageService.Settings.TypingAssist.CommentingStyle == CppLanguageServiceSettings.CommentingStyle.AtIndentation)
                    offset = TextUtils.GetIndentation(text).Length;
                // An empty range at offset replaced by "//" is an insertion.
                edits.Add(new ExtractedEdit(SourceRange.MakeSingleLine(line, offset, offset), "//", EditKind.Replace));
            }
            else
            {
                // A null indentation counts as zero. The length check keeps both character reads
                // in bounds. For example, "    // x" has indent 4, length 8 ≥ 6 and slashes at 4
                // and 5, so columns 4 to 6 are removed.
                int indent = (TextUtils.GetIndentation(text) ?? "").Length;
                if (text.Length >= indent + 2 && text[indent] == '/' && text[indent + 1] == '/')
                    edits.Add(new ExtractedEdit(SourceRange.MakeSingleLine(line, indent, indent + 2), "", EditKind.Replace));
            }
        }

        EditApplier.ApplyEdits((ParseContext)file, edits, null, null);
        return true;
    }

    public IEnumerable<ExtractedEdit> GetTextEdits(ParseContext file, SourceRange range, ParseMode mode, out SourceRange? affectedRange)
    {
        return context.GetTextEdits(file, range, mode, out affectedRange);
    }

    public Guid ServiceGuid
    {
        get { return typeof(VcLanguageServiceType).GUID; }
    }

    public IFileEncodingManager FileEncodingManager
    {
        // Write-only; the manager is handed straight to the backend.
        set { context.SetEncodingManager(value); }
    }

    public bool IsSuggestionListCustom
    {
        // True only when the effective suggestion-list GUI is
        // CppOnlyIntelliSenseSummariesOnDemand.
        get { return Service.EffectiveSuggestionListGUI == CppProjectEngine.Settings.CppLanguageServiceSettings.SuggestionListGUIType.CppOnlyIntelliSenseSummariesOnDemand; }
    }

    public DocumentInfo Context
    {
        get { return context; }
    }

    public bool IsDisposed
    {
        get { return m_Disposed; }
    }
}
