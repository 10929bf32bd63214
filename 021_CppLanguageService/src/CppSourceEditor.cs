/*
 * Connects one document held by the backend (Context) to the editor's ISourceFile contract. Most
 * members forward to Context. The others read the caret through the buffer's ICursorProvider and
 * ICompletionContext casts and then act on it. Commands come in two pairs of query and action.
 * GetCharClass and ProcessMessage handle command IDs; ShouldAutoBrace and ApplyMode handle command
 * kinds, and both Extended branches look up rename info at the caret. Most entry points catch
 * exceptions and log or report them, so editor callbacks get a default result instead of a throw.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.TextManager.Interop;
using CppProjectEngine.Interfaces;
using CppProjectEngine.Settings;
using ZalmeZa.Documents;
using ZalmeZa.Editor.Coordinates;
using VisualGDB.Backend.AdvancedAnalysis;

internal class CppSourceEditor : ISourceFile, IDisposable
{
    public readonly CppLanguageService.CppLanguageServiceObject Service;

    /// <summary>
    /// Taken from the backend once, in the constructor, and not refreshed afterwards. FilePath, the
    /// line and menu commands and the header/source search in OpenFile all use this value.
    /// </summary>
    private readonly string m_FullPath;

    public readonly BackendOwner Context;

    bool m_Disposed;
    /// <summary>
    /// Holds the rename dialog's full-index choice from one rename to the next. ApplyMode passes it
    /// by ref to the dialog and hands its negation to RenameApplier.
    /// </summary>
    bool m_LastRenameIndexFull;

    public SourceDocument Document
    { get { return Context.q3(); } }

    public ActivityLog ErrorLog
    { get { return Context.j5; } }

    public CppSourceEditor(CppLanguageService.CppLanguageServiceObject a, BackendOwner b)
    {
        Context = b;
        Service = a; m_FullPath = b.c5;
    }

    /// <summary>
    /// Disposes the backend first and then passes Document and Context to o4.q3. Document is
    /// therefore read after Context.Dispose. The flag is set last, so IsDisposed stays false if
    /// either call throws.
    /// </summary>
    public void Dispose()
    {
        Context.Dispose();
        Context.o4.q3(Document, Context);
        m_Disposed = true;
    }

    public ActivityLog Logger { get { return Context.a5(); } }

    /// <summary>
    /// A failure while processing the change is logged as a warning and swallowed, so the editor's
    /// change notification completes.
    /// </summary>
    public void Initialize(TextBuffer buffer, SourceChange change, ChangeInfo changeInfo)
    {
        try { Context.m1(buffer, change, changeInfo); }
        catch (Exception ex) { Logger.c_2(ex, "while trying to process source change event", LogSeverity.Warning); }
    }

    public string FilePath { get { return m_FullPath; } }

    public CppLanguageService.CppLanguageServiceObject LanguageService { get { return Service; } }
    public bool SupportsSnippets { get { return true; } }
    public Guid ExtensionId { get { return Service.ExtensionCommandGuid; } }

    /// <summary>
    /// Returns the token under the caret. The caret's char offset is replaced by PositionInfo.b
    /// from the completion context before the lookup. An invalid caret, or a null at any link of
    /// the semantic chain, yields a default TokenInfo.
    /// </summary>
    private TokenInfo MapPositionIfPossible(TextBuffer buffer)
    {
        SourceCoordinates c = ((ICursorProvider)buffer).c_4_2();
        if (!c.Valid) return default(TokenInfo);
        PositionInfo e1 = ((ICompletionContext)buffer).b_2(c);

        using (SemanticContext.SemanticScope scope = Context.k(false, false))
        {
            TokenInfo? e2 = scope?.d()?.a?.r1(c.WithCharOffset(e1.b));
            return e2.GetValueOrDefault();
        }
    }

    /// <summary>
    /// Reports 3 for Cut, Comment and SelectAll without condition. GoToLine gets 3 only when the
    /// caret token passes the classifier check and b4 returns true. Everything else gets 0.
    /// ProcessMessage acts on the same four IDs.
    /// </summary>
    public int GetCharClass(TextBuffer buffer, uint command)
    {
        switch ((CommandId)command)
        {
            case CommandId.Cut:
            case CommandId.Comment:
                return 3;

            case CommandId.GoToLine:
                {
                    TokenInfo c1 = MapPositionIfPossible(buffer);
                    TokenClassifier classifier = TokenClassifier.c;
                    // q1() may return null; comparing with == true turns that null into false, so
                    // GoToLine then reports 0.
                    if (classifier.v(c1.c) && BackgroundWork.u1.q1()?.b4() == true)
                        return 3;
                    return 0;
                }

            case CommandId.SelectAll:
                return 3;
            default:
                return 0;
        }
    }

    /// <summary>
    /// Dispatches on the command ID a1; the parameters a, d and b are not read. Any exception is
    /// logged as a warning, including the one GetTargetCode throws when nothing is at the caret.
    /// The method returns 0 in every case.
    /// </summary>
    public int ProcessMessage(TextBuffer b1, uint a1, uint a, IntPtr d, IntPtr b)
    {
        try
        {
            EntityReferences[] addr;
            switch ((CommandId)a1)
            {
                case CommandId.Cut:
                    Context.o4.t2();
                    // o4.t2 runs before the document, path and the buffer's b_6 value go to o4.m;
                    // SetLineState makes the same pair of calls.
                    Context.o4.m(Document, m_FullPath, Context, b1.b_6(), null);
                    break;

                case CommandId.GoToLine:
                    addr = GetTargetCode(b1);
                    // Only the first entity found is used; its l and f() values fill the watch
                    // request.
                    BackgroundWork.u1.q1().z(new RealtimeWatchRequest.ByClangID { ClangGlobalID = addr[0].Entity.l, DemangledName = addr[0].Entity.f() });
                    break;

                case CommandId.Comment:
                    addr = GetTargetCode(b1);
                    Service.InnerService.y4.OpenCodeExplorer(true, addr[0].Entity.l);
                    break;

                case CommandId.SelectAll:
                    Context.n1();
                    break;
            }
        }
        catch (Exception ex) { Context.o4.n4.c_2(ex, "while trying handle context menu command", LogSeverity.Warning); }

        return 0;
    }

    /// <summary>
    /// Looks up the identifier at the caret by exact match, reusing existing references when
    /// available. It throws when the result is null or empty, so callers can always index [0].
    /// </summary>
    private EntityReferences[] GetTargetCode(TextBuffer b1)
    {
        SourceCoordinates point = ((ICursorProvider)b1).c_4_2();
        PositionInfo pos = ((ICompletionContext)b1).b_2(point);

        EntityReferences[] addr = Context.v(
              point.WithCharOffset(pos.b),
              CharClassifier.SymbolCategory.Identifier,
              null,
              true,
              LookupFlags.ExactMatch,
              SearchMode.Normal,
              true,
              BackendOwner.ReferenceScope.ReuseIfAvailable);

        if (addr == null || addr.Length == 0)
            throw new Exception("Cannot locate entity at cursor location");
        return addr;
    }

    /// <summary>
    /// When the inner service's x flag is set, the document is passed on together with the buffer's
    /// b_6 value. Separately, the disassembly view gets the new line; a null at any link of that
    /// chain skips the notification.
    /// </summary>
    public void SetLineState(TextBuffer a, int isLine)
    {
        if (Service.InnerService.x)
        {
            Context.o4.t2();
            Context.o4.e3(Document, m_FullPath, a.b_6(), Context);
        }

        BackgroundWork.u1.q1()?.z5()?.a?.Disassembly?.OnActiveDocumentLineChanged(m_FullPath, isLine);
    }

    /// <summary>
    /// Tokenizes text as a watch expression and returns the last token produced. An empty scan or
    /// an exception yields a default LexerToken. The input line context is not used.
    /// </summary>
    public LexerToken FindToken(ILineContext input, string text)
    {
        WatchTokenizer s = new WatchTokenizer(Service.InnerService);
        try
        {
            int lineAfterTokenization = 0;
            IEnumerable<LexerToken> scanResult = s.g(new WatchLineRequest(text, -1, null, null, WatchFormat.Expression, default(DocumentPath)), ref lineAfterTokenization, default(bool?));
            LexerToken ret = default(LexerToken);
            // Walking the whole sequence keeps only the final token; an empty or null sequence
            // leaves the default value.
            if (scanResult != null) foreach (LexerToken token in scanResult) ret = token;
            return ret;
        }
        catch (Exception ex) { ErrorLog.c_2(ex, "while trying to tokenize a watch window line", LogSeverity.Warning); return default(LexerToken); }
    }

    /// <summary>
    /// Yields tokens from index until down to 0, so the expression parser sees the identifier first
    /// and then what precedes it. For until = 2 the order is arg[2], arg[1], arg[0]. The list is
    /// read lazily, only while the result is enumerated.
    /// </summary>
    private IEnumerable<TokenStream.Token> ListTokens(List<TokenStream.Token> arg, int until)
    {
        for (int i = until; i >= 0; i--)
            yield return arg[i];
    }

    /// <summary>
    /// Scans the cursor's line from column 0 and builds a list of distinct expressions ending at
    /// identifiers, which the log calls auto expressions. Returns null on any failure. The lines
    /// argument is not used.
    /// </summary>
    public string[] GetSuggestions(TextBuffer fileContents, SourceCoordinates cursorPosition, int lines)
    {
        try
        {
            KeywordLexer keywords = new KeywordLexer(Service.GetAnnotatedKeywords(), false);

            Dictionary<string, bool> ret = new Dictionary<string, bool>();
            using (TokenStream.TokenReader m = Context.u2(cursorPosition.Line, 0, (ICompletionContext)fileContents, TextHelpers.k((ICompletionContext)fileContents)))
            {
                // IncludeResolver.k picks the coordinates from which the formatter starts reading
                // tokens for this line.
                SourceCoordinates start = IncludeResolver.k(m, cursorPosition.Line, 0);
                List<TokenStream.Token> tokens = new List<TokenStream.Token>();
                // The sink collects each token the formatter emits, so the tokens list fills only
                // while h1 runs below.
                Formatter.FormatterSink filter = new Formatter.FormatterSink(node => tokens.Add(new TokenStream.Token { a = node.b, c = node.j.c }));

                using (Formatter c = new Formatter(TokenParser.d(keywords, m.g(start.Line, start.CharOffset, null), Context.z4(), true), Context.z4(), Service.Settings.Formatting, filter, -1, -1))
                {
                    c.h1();

                    List<string> san = new List<string>();

                    // The last emitted token is dropped before scanning, and an empty list is left
                    // as it is.
                    if (tokens.Count > 0) tokens.RemoveAt(tokens.Count - 1);

                    for (int i = 0; i < tokens.Count; i++)
                        if (tokens[i].a.a == CharClassifier.SymbolCategory.Identifier)
                        {
                            string s2 = m.e_2(tokens[i]);
                            // An identifier token that starts with a digit is skipped. For "42"
                            // the first character is '4', so no expression is built.
                            if (s2.Length > 0 && s2[0] >= '0' && s2[0] <= '9')
                                continue; //Skip numerical constants

                            // Parses backward from token i using the reversed order that
                            // ListTokens yields.
                            var lhs = ExpressionEvaluator.b(m, ListTokens(tokens, i), false);

                            if (lhs == null) continue;
                            string name = lhs.b(true);
                            // The dictionary rejects repeats while san keeps first-seen order. If
                            // "x" appears twice, only its first occurrence adds an entry; empty
                            // names are dropped.
                            if (string.IsNullOrEmpty(name) || ret.ContainsKey(name)) continue;
                            san.Add(name); ret[name] = true;
                        }

                    // When b6 returns true, a fixed "[returned value]" entry is appended after the
                    // scanned names.
                    if (BackgroundWork.u1.q1().b6())
                        san.Add("[returned value]");

                    return san.ToArray();
                }
            }
        }
        catch (Exception ex)
        {
            ErrorLog.c_2(ex, "while trying to scan for auto expressions", LogSeverity.Warning);
            return null;
        }
    }

    /// <summary>
    /// Reads tokens from the exact line and column and returns the span of the expression found
    /// there. Returns TextSpan2.q when no expression parses or an exception is logged.
    /// </summary>
    public TextSpan2 GetPosition(TextBuffer fileContents, SourceCoordinates location)
    {
        try
        {
            using (TokenStream.TokenReader m = Context.u2(location.Line, location.CharOffset, (ICompletionContext)fileContents, TextHelpers.k((ICompletionContext)fileContents)))
            {
                ExpressionEvaluator.EvaluationResult a = ExpressionEvaluator.b(m, m.o(false, location.CharOffset, -1, false), false);
                if (a == null)
                    return TextSpan2.q;
                return a.a();
            }
        }
        catch (Exception ex)
        {
            Context.j3.c_2(ex, String.Format(" while trying to determine the expression span at ({0}, {1})", location.Line, location.CharOffset), LogSeverity.Warning);
            return TextSpan2.q;
        }
    }

    public void HandleKeyPress(TextBuffer b1, char a, ref bool a1)
    {
        // Forwards to the backend, which may change the ref flag a1.
        Context.s1(b1, a, ref a1);
    }

    public void HandleTypedChar(ISourceFileEditorWithSnippets b, char a)
    {
        Context.l3((TextBuffer)b, a);
    }

    public string GetLineText(TextBuffer b1, int a, out string includeFile)
    {
        return Context.r3(b1, a, out includeFile);
    }

    public lc3 Completion { get { return Context.g; } }
    public n93 Navigator { get { return Context.h; } }

    public p7 GetQuickInfo(IParseResult a)
    {
        return Context.c3(a);
    }

    /// <summary>
    /// Answers whether each command kind applies at the caret; ApplyMode performs the matching
    /// action. Simple always applies. Full depends on the caret token, and None needs the caret
    /// inside an include path. Extended needs rename info with a non-null d at a valid caret, and
    /// any exception there yields false.
    /// </summary>
    public bool ShouldAutoBrace(CommandKind p, TextBuffer ias)
    {
        switch (p)
        {
            case CommandKind.Full:
                // Applies when ComHelper.a of the caret token's c is non-zero. With an invalid
                // caret the default token is tested instead.
                return ComHelper.a(MapPositionIfPossible(ias).c) != 0;

            case CommandKind.None:
                {
                    SourceCoordinates sc = ((ICursorProvider)ias).c_4_2();
                    if (!sc.Valid) return false;

                    // Classifies the d value of the caret position; only IncludePath lets
                    // ApplyMode open an included file.
                    return WatchTokenizer.c(((ICompletionContext)ias).b_2(sc).d) == CharClassifier.SymbolCategory.IncludePath;
                }

            case CommandKind.Simple:
                return true;

            case CommandKind.Extended:
                try
                {
                    using (SemanticContext.SemanticScope scope = Context.k(false, false))
                    {
                        if (scope?.d()?.a?.g2 != null)
                        {
                            SourceCoordinates point = ((ICursorProvider)ias).c_4_2();
                            if (!point.Valid)
                                return false;
                            f03.RenameInfo? parameters = scope.d().a?.g2.i(point);
                            if (parameters?.d != null)
                                return true;
                        }
                    }
                }
                catch (Exception ex)
                {
                    ErrorLog.c_2(ex, "while trying to rename entity", LogSeverity.Warning);
                }
                return false;

            default:
                return false;
        }
    }

    /// <summary>
    /// Full adds the caret entity to a code map, Simple switches between header and source, None
    /// opens the included file, and Extended renames. Full returns at once and the other kinds
    /// break. An invalid caret in Extended also leaves through break, doing nothing.
    /// </summary>
    public void ApplyMode(CommandKind p, TextBuffer ias, CommandArgs args)
    {
        switch (p)
        {
            case CommandKind.Full:
                AddToCodeMap(ias, args);
                return;

            case CommandKind.Simple:
                OpenFile();
                break;

            case CommandKind.None:
                try
                {
                    string includeFile = IncludeResolver.b(Context, (ICompletionContext)ias, ((ICursorProvider)ias).c_4_2());
                    // The path is opened when it is non-empty and either FileSystemHelper.h2
                    // accepts it or it exists on disk. Otherwise a status bar message is shown,
                    // unless the status bar service is unavailable.
                    if (!string.IsNullOrEmpty(includeFile) && (FileSystemHelper.h2(includeFile) || File.Exists(includeFile)))
                    {
                        Service.ServiceWrapper.o1(includeFile, TextSpan2.q, true, false);
                    }
                    else
                    {
                        IVsStatusbar sb = Service.GetService<SVsStatusbar, IVsStatusbar>();
                        if (sb != null)
                            sb.SetText("Cannot resolve the #include directive. Please check your include search path in IntelliSense settings.");
                    }
                }
                catch (Exception ex)
                {
                    ErrorLog.c_2(ex, "while trying to open included document", LogSeverity.Warning);
                }
                break;

            case CommandKind.Extended:
                try
                {
                    using (SemanticContext.SemanticScope content = Context.k(false, false))
                    {
                        if (content?.d()?.a?.g2 != null)
                        {
                            SourceCoordinates point = ((ICursorProvider)ias).c_4_2();
                            if (!point.Valid) break;

                            // Missing rename info becomes a default struct; its null d then raises
                            // the "Invalid rename trigger" error.
                            f03.RenameInfo oldParameters = content.d().a?.g2.i(point) ?? default(f03.RenameInfo);
                            if (oldParameters.d == null)
                                throw new Exception("Invalid rename trigger");
                            // Finds the token again by exact search on oldParameters.b.o. An
                            // invalid result aborts the rename with an error asking the user to
                            // save.
                            SourceCoordinates newPosition = content.d().a.a_2(oldParameters.b.o, z6.FindOption.Exact);
                            if (!newPosition.Valid)
                                throw new Exception("Failed to locate the token in the updated file. Please save your code and retry.");

                            string newName = VisualGDB.Common_GUI.WPF.RenameWindow.Ask(oldParameters.d, oldParameters.c.g(), ref m_LastRenameIndexFull);
                            // A null answer from the dialog or an unchanged name skips the rename.
                            if (newName != null && newName != oldParameters.d)
                            {
                                RenameApplier.b(Context, ias, oldParameters, newPosition, newName, !m_LastRenameIndexFull, null);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Errors here go to o4.b5.e2 instead of the warning log used by
                    // ShouldAutoBrace.
                    Context.o4.b5.e2(ex);
                }
                break;
        }
    }

    #pragma warning disable 67
    /// <summary>
    /// Never raised; warning 67 about an unused event is disabled around it.
    /// </summary>
    public event EventHandler NavigationBarVisibilityChanged;
    #pragma warning restore 67

    /// <summary>
    /// True when name's base name equals name2 ignoring case and its extension kind matches. With
    /// isheader true the extension must be a source extension; with false it must not be. OpenFile
    /// passes its SearchingForSource value as isheader. Example: name "a/Foo.cpp", name2 "foo" and
    /// isheader true pass only if IsSourceFileExtension accepts ".cpp".
    /// </summary>
    private bool DetectHeaderOrSourceFile(string name, string name2, bool isheader)
    {
        if (StringComparer.InvariantCultureIgnoreCase.Compare(name2, Path.GetFileNameWithoutExtension(name)) != 0)
            return false;
        if (!Service.IsSourceFileExtension(Path.GetExtension(name)) == isheader)
            return false;
        return true;
    }

    /// <summary>
    /// Opens the counterpart of this file: a source file for a header, a header for a source. It
    /// tries project files in this file's directory, then the first matching project file
    /// elsewhere, then supported files named base.* in this directory, then open documents. If all
    /// fail, a status bar message reports it; exceptions go to o4.b5.e2.
    /// </summary>
    private void OpenFile()
    {
        try
        {
            // A file whose extension is not a source extension counts as a header, so the search
            // looks for a source file.
            bool SearchingForSource = !Service.IsSourceFileExtension(Path.GetExtension(m_FullPath));
            string SourceName = Path.GetFileNameWithoutExtension(m_FullPath);
            string MyDirectory = Path.GetDirectoryName(m_FullPath);

            Logger.a_2("Searching for a source/header file matching " + m_FullPath + "...", LogLevel.Info);
            string FallbackCandidate = null;
            foreach (string ccn in Context.o4.e2())
                if (DetectHeaderOrSourceFile(ccn, SourceName, SearchingForSource))
                {
                    // The first matching project file is kept as a fallback in case none sits in
                    // this file's directory.
                    if (FallbackCandidate == null)
                        FallbackCandidate = ccn;
                    if (StringComparer.InvariantCultureIgnoreCase.Compare(Path.GetDirectoryName(ccn), MyDirectory) == 0)
                    {
                        Logger.a_2("\tFound full match: " + ccn + ".", LogLevel.Info);
                        Service.ServiceWrapper.o1(ccn, TextSpan2.q, true, false);
                        return;
                    }
                    else Logger.a_2("\tFound a partial match: " + ccn + ".", LogLevel.Info);
                }

            if (FallbackCandidate != null)
            {
                Logger.a_2("No full match found. Opening a partial match: " + FallbackCandidate + ".", LogLevel.Info);
                Service.ServiceWrapper.o1(FallbackCandidate, TextSpan2.q, true, false);
                return;
            }
            Logger.a_2("No match found. Looking for other similar files in " + Path.GetDirectoryName(m_FullPath) + "...", LogLevel.Info);
            // The pattern is the base name plus ".*", so for Foo.h it can list Foo.cpp and Foo.h
            // itself. Foo.h fails DetectHeaderOrSourceFile, because the search wants the opposite
            // extension kind.
            foreach (string s in Directory.GetFiles(Path.GetDirectoryName(m_FullPath), Path.GetFileNameWithoutExtension(m_FullPath) + ".*"))
            {
                Logger.a_2("Found " + s + ".", LogLevel.Info);
                if (Service.IsSupportedFileExtension(Path.GetExtension(s))
                    && DetectHeaderOrSourceFile(s, SourceName, SearchingForSource))
                {
                    Service.ServiceWrapper.o1(s, TextSpan2.q, true, false);
                    return;
                }
            }
            Logger.a_2("No match found. Looking for open documents with similar names...", LogLevel.Info);

            foreach (OpenDocument doc in Service.ServiceWrapper.w.b())
                if (DetectHeaderOrSourceFile(doc.q().FullPath, SourceName, SearchingForSource))
                {
                    Logger.a_2(String.Format("Found {0}", doc.q()), LogLevel.Info);
                    Service.ServiceWrapper.o1(doc.q().FullPath, TextSpan2.q, true, false);
                    return;
                }

            var sb = Service.GetService<SVsStatusbar, IVsStatusbar>();
            if (sb != null)
                sb.SetText("No " + (SearchingForSource ? "source" : "header") + " with a name of " + SourceName + " found in " + Context.o4.f());
        }
        catch (Exception ex)
        {
            Context.o4.b5.e2(ex);
        }
    }

    /// <summary>
    /// Resolves the caret entity with the same lookup as GetTargetCode and adds or reuses its node
    /// in the map taken from args. When the setting asks for it and the map holds more than one
    /// node, it runs a find-references query over all nodes. Relationships are added only on
    /// success, and map.a_4 is called at the end.
    /// </summary>
    private void AddToCodeMap(TextBuffer buffer, CommandArgs args)
    {
        try
        {
            SourceCoordinates point = ((ICursorProvider)buffer).c_4_2();
            PositionInfo pos = ((ICompletionContext)buffer).b_2(point);
            Context.o4.t2();
            EntityReferences[] addr = Context.v(point.WithCharOffset(pos.b), CharClassifier.SymbolCategory.Identifier, null, true, LookupFlags.ExactMatch, SearchMode.Normal, true, BackendOwner.ReferenceScope.ReuseIfAvailable);
            if (addr == null || addr.Length == 0)
                throw new Exception("Cannot locate entity at cursor location");

            CodeMap map = args.a_2().a_2();
            CodeMapProvider.GetOrCreateNode(map, addr[0].Entity.b(), ComHelper.a(addr[0].Entity.k), Service.Settings.CodeMap.StripScopeFromNodeNames);
            if (Service.Settings.CodeMap.FetchConnectionsToExistingNodes)
            {
                CodeMapNode[] nodes = ((ICodeMapNode)map).e_2();
                if (nodes != null && nodes.Length > 1)
                {
                    FindReferencesRequest.QueryBuilder builder = default(FindReferencesRequest.QueryBuilder);
                    builder.f = CommandId2.FindReferences;
                    builder.b = DelegateHelpers.l1<CodeMapNode, Locations.NodeInfo>(nodes, node => CodeMapProvider.CreateNodeInfo(node));
                    FindReferencesRequest.QueryItem item = builder.e(null);
                    FindReferencesRequest request = new FindReferencesRequest(Context.o4, Service.Settings.Indexing.Search.FindReferencesScope, SearchFilter.b, new FindReferencesRequest.QueryItem[] { item });
                    ReferenceFinder.d(request, addr[0].Entity.f());
                    // Relationships are added only when the d of the first query result is true.
                    if (request.z(0).d)
                        CodeMapProvider.AddRelationships(map, nodes, item.c);
                }
            }
            map.a_4();
        }
        catch (Exception ex)
        {
            Context.t1.c_2(ex, "while trying to add entity on code map", LogSeverity.Warning);
            // A MissingMethodException shows a message box instead of the generic error report;
            // both cases are logged first.
            if (ex is MissingMethodException)
                MessageBox.Show("Your Visual Studio version is too old. Please install VS2012 Update 3 or later.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Hand);
            else
                Context.o4.b5.e2(ex);
        }
    }

    /// <summary>
    /// Reads clipboard text into data; any exception leaves data null.
    /// </summary>
    public void GetContext(TextBuffer buffer, out object data)
    {
        try
        {
            data = ClipboardHelper.GetText(IntPtr.Zero);
        }
        catch
        {
            data = null;
        }
    }

    public bool TryInvoke(Point point, ThreadStart callback)
    {
        return Service.ClipboardRing.ShowHistoryMenu(point.X, point.Y, callback);
    }

    public void SetContext(TextBuffer buffer, object data)
    {
        try
        {
            // A value that is not a string is recorded as null because of the as cast; every
            // exception is ignored.
            Service.ClipboardRing.RecordClipboard(data as string);
        }
        catch
        {
        }
    }

    public bool TryHighlightSpan(ISourceFileEditorWithSnippets editor, ref TextSpan span, bool comment)
    {
        int lineCount = ((ICompletionContext)editor).a_2();
        List<CommentEdit> edits = new List<CommentEdit>();
        int lastLine = span.iEndLine;
        if (span.iEndIndex == 0 && span.iEndLine > span.iStartLine)
            lastLine--;

        for (int line = Math.Min(lastLine, lineCount - 1); line >= span.iStartLine; line--)
        {
            string text = TextHelpers.c((IEditorBuffer)editor, line);
            if (text == null)
                continue;

            if (comment)
            {
                int indent = 0;
                // In the AtIndentation style "//" goes after the text that CommentHelper.b
                // returns; otherwise it goes at column 0.
                if (Service.Settings.TypingAssist.CommentingStyle == CppLanguageServiceSettings.CommentingStyle.AtIndentation)
                    indent = CommentHelper.b(text).Length;
                edits.Add(new CommentEdit(TextSpan2.r(line, indent, indent), "//", CommentEditKind.Replace));
            }
            else
            {
                int indent = (CommentHelper.b(text) ?? "").Length;
                // Only "//" directly at the indent is removed. For "    // x" with indent 4,
                // characters 4 and 5 are deleted and "     x" remains. Lines too short or without
                // the marker are left alone.
                if (text.Length >= indent + 2 && text[indent] == '/' && text[indent + 1] == '/')
                    edits.Add(new CommentEdit(TextSpan2.r(line, indent, indent + 2), "", CommentEditKind.Replace));
            }
        }

        TextHelpers.e((TextBuffer)editor, edits, default(TextSpan2?), null);
        return true;
    }

    public IEnumerable<CommentEdit> GetCompletions(TextBuffer buffer, TextSpan2 span, FormatFlags flags, out TextSpan2? resultSpan)
    {
        return Context.f4(buffer, span, flags, out resultSpan);
    }

    public Guid LanguageId => typeof(ToolWindowMarker).GUID;

    public IFileEncodingManager EncodingManager
    {
        set { Context.e1(value); }
    }

    /// <summary>
    /// True only when the Custom suggestion list GUI is in effect.
    /// </summary>
    public bool IsCaseSensitive => Service.EffectiveSuggestionListGUI == CppLanguageServiceSettings.SuggestionListGUIType.Custom;

    /// <summary>
    /// The backend object itself is returned as the configuration entry.
    /// </summary>
    public ConfigurationEntry TokenColors => Context;

    public bool IsDisposed => m_Disposed;
}
