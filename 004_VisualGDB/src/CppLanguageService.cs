/*
 * Connects a C++ engine to the editor. It builds a semantic outline for a parsed document, and it
 * creates per-project and per-file sessions. A ProjectSession subscribes to project model updates
 * and keeps a code-sense backend. It also keeps a list of the FileSessions opened against it, and
 * a model change asks each of them to refresh. A FileSession opens its editor context from that
 * backend when it is constructed. It then forwards edits, typed characters, tooltips, issue
 * searches and tracepoint edits to that context. If the backend is not there yet, the session has
 * no context and decides between C and C++ from the file extension.
 */
using System;
using System.Text;
using System.Collections.Generic;
using System.Linq;
using CppEngine;
using Dravidor.GUI.Portable.Services;
using ZalmeZa.Editor.Coordinates;
using ZalmeZa.Documents;
using ZalmeZa.Parsing.SemanticOutline;
using CppProjectEngine.Settings;
using CppProjectEngine.Interfaces;
using MeldeTia.Tools;

public abstract class CppLanguageService : LanguageServiceBase, IProjectSession, ISessionBase, IDisposable, IHostedEngine, IEngineLifecycle
{
    /// <summary>
    /// Created in the constructor and shared by the formatter factory, the project document and the
    /// outline parser; Dispose releases it.
    /// </summary>
    public readonly PathUtilities2 Engine;
    private FormatterFactory2 m_FormatterFactory;
    public readonly ProjectDocument projectDocuments;
    public abstract string Version { get; }

    public ISemanticOutlineParser OutlineParser => Engine.m_OutlineParser;

    public IDecodable Options => m_TokenSerializer;

    public Type ValueType => typeof(CppTokenColor);

    public string Path => "C++";

    public PathUtilities2 Services => Engine;

    /// <summary>
    /// Set when the field is declared and exposed through Options; it does not depend on the
    /// engine.
    /// </summary>
    readonly IDecodable m_TokenSerializer = new CppTokenTypeSerializer();

    public CppLanguageService(ICppProjectServiceHost host, ServiceContainer context, Dravidor.GUI.Portable.Services.PortableGUIService services, IWritableValueSource<CppLanguageServiceSettings> settings)
        : base(context)
        {
        // settings.Current is read once, here, so this call passes the value the settings hold at
        // construction.
        Engine = new PathUtilities2(host, null, services, settings.Current)
            {
            IntellisenseInterpretsSpacesAsTabs = true,
            };
        // Sends the engine's error output back through this service's logging by way of
        // LoggerAdapter.
        Engine.SimpleErrorProcessor.Owner = new LoggerAdapter(this);
        // Both this factory and the project document take Engine, so they must be created after it
        // is assigned.
        m_FormatterFactory = new FormatterFactory2(Engine);
        projectDocuments = new DefaultProjectDocument(Engine);
        }

    public IProjectSession2 CreateSession(IProjectRef project, ISessionConfig config)
        {
        // Returns null when config is null or has no update event for the C++ project model, so
        // callers must handle a null session.
        var fileUpdates = config?.TryGetEvent<CppProjectModel, CppProjectUpdate>();
        return fileUpdates != null ? new ProjectSession(this, project, fileUpdates) : null;
        }

    public IFileSession Evaluate(IDocumentHandle2 document, IProjectSession2 projectSession)
        {
        // The `as` cast gives null for any other session type, and the FileSession then runs
        // without a project backend.
        return new FileSession(this, document, projectSession as ProjectSession);
        }

    public override void Dispose()
        {
        Engine.Dispose();
        base.Dispose();
        }

    public ICompletionContext CreateContext()
        {
        return new CompletionContext2(Engine);
        }

    public ExpressionBase FindDeclaration(ISourceDocument document, SourceCoordinates coords, IFileSession session)
        {
        // A session that is not a FileSession counts as C++ (IsCSource false); cached data is
        // returned only when its range contains coords.
        var parsedFile = Engine?.TryGetCachedFileData(document, coords, (session as FileSession)?.IsCSource ?? false);
        if (parsedFile == null)
            return null;
        if (!parsedFile.GetRange().Contains(coords))
            return null;
        return parsedFile;
        }

    public OutlineData.OutlineResult BuildSemanticModel(ParseRequest request, IReadyState readyState)
        {
        SourceText text;
        ParseContext context;
        // Everything that uses resource.Owner stays inside this block, because the shared resource
        // is disposed when it ends.
        using (SharedResource resource = Engine.m_OutlineParser.ParseDocument(request, readyState, out text, out context))
            {
            var builder = new OutlineData.OutlineBuilder();
            // C++ formatting is chosen when the code sense reports no translation unit for the
            // parse context, and the same flag goes to the FileBackendInfo below.
            bool useCppFormatting = !context.CodeSense.HasTranslationUnit(context.TranslationUnit);
            FormatterState formatter = m_FormatterFactory.CreateFormatter(useCppFormatting);
            // The builder takes plain strings, so each line's text is copied into an array.
            string[] lines = DataExtensions.ArraySelect(text.GetLines(), l => l.Text).ToArray();
            var tokenization = new TokenizationRequest(null, 0, new FileBackendInfo(resource.Owner, useCppFormatting), null, DefaultFlags.Default, request.Settings.Dialect);
            OutlineData data = default(OutlineData);
            data.Language = "cpp";
            data.Tokens = builder.Build(formatter, tokenization, lines);
            List<OutlineNode> nodes = resource.Owner.GetOutlineNodes();
            // Items stays null, not empty, when the parser gives no outline nodes.
            data.Items = nodes == null ? null : DataExtensions.ArraySelect(nodes, n => n.ToItem());
            // The result carries the revision of the parsed text, which ties the tokens and items
            // to that version of the document.
            return new OutlineData.OutlineResult(data, text.Revision, builder);
            }
        }

    public void LogMessage(bool important, string message)
        {
        // Important messages are logged at Info level and all others at Debug.
        LoggerExtensions.LogEnum(this, EntryLogger.Component.CppEngine, message, important ? LogLevel2.Info : LogLevel2.Debug);
        }

    /// <summary>
    /// Logs an entry with an exception as an error; every other entry is logged at Info, whatever
    /// its type. It ignores the timestamps, returns null, and provides no parse tracker.
    /// </summary>
    sealed class LoggerAdapter : EntryLogger.ILogBackend
        {
        CppLanguageService _Source;
        public LoggerAdapter(CppLanguageService source) { _Source = source; }

        public IDisposable CreateParseTracker() => null;

        public IEnumerable<string> LogLineFromArbitraryThread(EntryLogger.EntryType type, EntryLogger.Component component, string message, DateTime time, TimeSpan? relativeTime, Exception exception)
            {
            if (exception != null)
                LoggerExtensions.LogError(_Source, exception, message);
            else
                LoggerExtensions.LogEnum(_Source, component, message, LogLevel2.Info);
            return null;
            }

        public void ResetRelativeTime()
        {
        }
        }

    class ProjectSession : IProjectSession2, IDisposable, IUpdateTarget<CppProjectModel, CppProjectUpdate>, IProjectSessionHandle
        {
        CppLanguageService m_Service;
        IProjectRef m_Project;
        IDisposable m_Subscription;
        ProjectCodeSense m_CodeSense;

        public ProjectCodeSense Backend => m_CodeSense;

        List<FileSession> m_Sessions = new List<FileSession>();

        public ProjectSession(CppLanguageService service, IProjectRef project, IUpdateChannel<CppProjectModel, CppProjectUpdate> channel)
            {
            m_Service = service;
            m_Project = project;
            // The session receives ApplyModel and ApplyUpdate through this subscription until
            // Dispose releases it.
            m_Subscription = channel.Subscribe(this);
            }

        public override string ToString()
            {
            return m_Project?.Location.FullPath ?? "(unknown project)";
            }

        public void ApplyModel(CppProjectModel model)
            {
            // The old code sense is disposed before a new one is made. With no model or no profile
            // it stays null, and ApplyUpdate then does nothing.
            ActionDisposable.DisposeAndClear(ref m_CodeSense);
            if (model?.Profile != null)
                m_CodeSense = m_Service.Engine.CreateCodeSense(m_Project, model.Configuration, model.Profile);
            // Iterating a copy means a session added or removed during a refresh does not break
            // the loop.
            foreach (var session in m_Sessions.ToArray())
                session.RequestRefresh();
            }

        public void ApplyUpdate(CppProjectUpdate update)
            {
            if (m_CodeSense == null)
                return;
            // Null file lists count as empty. Added files are attached first, then removed files
            // are dropped, and then compiler arguments are updated.
            foreach (DocumentPath path in update.AddedFiles ?? new DocumentPath[0])
                m_CodeSense.AttachFile(m_CodeSense.GetFullPath(path), true);
            foreach (DocumentPath path in update.RemovedFiles ?? new DocumentPath[0])
                m_CodeSense.RemoveFile(m_CodeSense.GetFullPath(path));
            m_CodeSense.UpdateCompilerArguments(update.PendingFileUpdateEvents);
            }

        public void Dispose()
            {
            // The subscription is released first, so no update can reach the code sense while it
            // is being disposed.
            ActionDisposable.DisposeAndClear(ref m_Subscription);
            ActionDisposable.DisposeAndClear(ref m_CodeSense);
            }

        public void AddSession(FileSession session)
            {
            m_Sessions.Add(session);
            }

        public void RemoveSession(FileSession session)
            {
            m_Sessions.Remove(session);
            }
        }

    class FileSession : ISourceAnalyzer, ISourceBase, IFileSession, IDisposable, IDisposableResource, IFileSessionHandle
        {
        CppLanguageService m_Service;
        ProjectSession m_ProjectSession;
        readonly EditorContext m_Context;
        FormatterState m_Formatter;
        readonly IDocumentHandle2 m_Document;

        public FileSession(CppLanguageService service, IDocumentHandle2 document, ProjectSession projectSession)
            {
            m_Service = service;
            m_Document = document;
            m_ProjectSession = projectSession;
            // Registering lets ApplyModel refresh this session; Dispose removes it again.
            projectSession?.AddSession(this);
            // The context is null when there is no project session or its model has not yet
            // produced a backend.
            m_Context = m_ProjectSession?.Backend?.OpenSourceFile(Document, false, null);
            // Without a context the extension decides, case-insensitively: "util.C" gives false
            // and "main.cpp" gives true. A context overrides this with IsEnabled.
            bool isCpp = !Document.Path.FullPath.EndsWith(".c", StringComparison.OrdinalIgnoreCase);
            if (m_Context != null)
                isCpp = m_Context.IsEnabled;
            Formatter = m_Service.m_FormatterFactory.CreateFormatter(isCpp);
            }

        public FormatterState Formatter
            {
            get { return m_Formatter; }
            private set { m_Formatter = value; }
            }

        public IDocumentHandle2 Document => m_Document;

        public IBackendInfo BackendInfo => m_Context;

        public ProjectDocument Project => m_Service.projectDocuments;

        /// <summary>
        /// Uses the same rule as the constructor, inverted, so it agrees with the formatter chosen
        /// there.
        /// </summary>
        public bool IsCSource => m_Context != null ? !m_Context.IsEnabled : Document.Path.FullPath.EndsWith(".c", StringComparison.OrdinalIgnoreCase);

        public void Dispose()
            {
            m_Context?.Dispose();
            m_ProjectSession?.RemoveSession(this);
            }

        public override string ToString()
            {
            return Document?.ToString() ?? "(null backend)";
            }

        public void RequestRefresh()
            {
            Document.Invalidate(UpdateKinds.RefreshKind);
            }

        public void ApplyEdit(ISourceDocument document, InsertInfo insert, ChangeInfo change)
            {
            m_Context?.OnTextChanged(document, insert, change);
            }

        public void OnCharTyped(ISourceDocument document, char ch)
            {
            m_Context?.HandleCharTyped(document, ch);
            }

        public void ApplyTypedCharacter(ISourceDocument document, CharContext context)
            {
            // Acts only on a CharInfo that carries a character. The handled flag starts from the
            // context's value and is only ever set to true here, never cleared.
            var info = context.Info as CharInfo;
            if (info != null)
                {
                char? typed = info.Character;
                if (typed.HasValue)
                    {
                    char ch = typed.GetValueOrDefault();
                    bool handled = context.Handled;
                    m_Context?.HandleTypedChar(document, ch, ref handled);
                    if (handled)
                        context.Handled = true;
                    }
                }
            }

        public TextOrCallback<ToolTipInfo> GetTooltip(ISourceDocument document, SourceCoordinates coords, string text, CompletionRequest request)
            {
            // Without a context there is no tooltip. Otherwise the tooltip carries the
            // InsertGeneratedText callback instead of fixed text.
            if (m_Context == null)
                return default(TextOrCallback<ToolTipInfo>);
            return new TextOrCallback<ToolTipInfo>(new ToolTipInfo(InsertGeneratedText));
            }

        /// <summary>
        /// Inserts at column 0 of the given line. With a prefix, the inserted text is prefix, line
        /// ending, text, and the caret goes after the prefix. For example, prefix "//" and text "x"
        /// insert "//\nx" with the caret at column 2. Without a prefix the caret goes to the end of
        /// text, and text is empty when there is no context.
        /// </summary>
        void InsertGeneratedText(ISourceDocument document, int line, CompletionRequest request)
            {
            string prefix = null;
            string text = m_Context?.GetInsertionText(document, line, out prefix) ?? "";
            if (!string.IsNullOrEmpty(prefix))
                {
                string lineEnding = document.GetLineEnding(Math.Max(0, line - 1)) ?? "\n";
                document.ReplaceText(SourceRange.MakeSingleLine(line, 0, 0), prefix + lineEnding + text);
                document.CaretPosition = new SourceCoordinates(line, prefix.Length);
                return;
                }
            document.ReplaceText(SourceRange.MakeSingleLine(line, 0, 0), text);
            document.CaretPosition = new SourceCoordinates(line, text.Length);
            }

        public QuickInfo GetQuickInfo(ISubscriptionHost host)
            {
            return m_Context?.GetQuickInfo(host);
            }

        public IEnumerable<DocumentRun> FindIssues(ISourceDocument document, SourceRange range, CodeActionOptions options, out SourceRange? affectedRange)
            {
            affectedRange = null;
            return m_Context?.FindIssues(document, range, options, out affectedRange);
            }

        public ExpressionBase GetTarget(ISourceDocument document, SourceCoordinates coords)
            {
            return m_Service.FindDeclaration(document, coords, this);
            }

        public string[] GetSuggestions(ISourceDocument document, SourceCoordinates coordinates)
            {
            return m_Context?.GetIdentifiers(document, coordinates, 3)?.ToArray();
            }

        /// <summary>
        /// Preprocesses name as standalone text at this file's id and the given line, then joins
        /// the tokens. Returns null when there is no context, no resource handle or no tokens.
        /// </summary>
        public string Format(ISourceDocument document, SourceCoordinates coordinates, string name)
            {
            var asUnsafe = true;
            // A using statement on a null handle is allowed, so the null check can sit inside the
            // block.
            using (SharedResource.ResourceHandle handle = m_Context?.AcquireResource(false, false))
                {
                if (handle == null)
                    return null;

                var text = new SourceText(name);
                LexerExtensions.TokenInfo[] tokens = m_Context.CodeSense.PreprocessRange(handle.Target, null, text, SourceRange.Invalid, new ProjectCodeSense.FileLocation { fileId = m_Context.FileId, line = coordinates.Line }, true);
                if (tokens == null)
                    return null;
                return TextJoiner.CombineTokens(tokens, asUnsafe);
                }
            }

        public SignatureHelp CreateSignatureHelp(IEnumerable<string> arguments, int index)
            {
            return Tracepoint.Create(arguments, index, null);
            }

        /// <summary>
        /// Builds a statement such as GIGATRACEPOINT("hit", 1, ""); for text "hit". The caret is
        /// placed just after the text, at indent length plus prefix length. There are three cases:
        /// fill a blank line, wrap a statement whose parent is a block, or insert a new line above
        /// the current one.
        /// </summary>
        public DocumentRun[] CreateTracepointEdits(ISourceDocument document, SourceCoordinates coords, string text, out SourceCoordinates caret)
            {
            string prefix = "GIGATRACEPOINT(\"" + text;
            string suffix = "\", 1, \"\");";
            string statementText = prefix + suffix;
            string lineText = SourceRangeExtensions.GetLineText(document, coords.Line);
            string indent = Indentation.GetLeadingWhitespace(lineText);

            // A blank line needs no parse and no context. It takes its own indent, or else the
            // indent of the nearest line above that has one. No newline is added because the line
            // already exists.
            if (string.IsNullOrEmpty(lineText?.Trim()))
                {
                if (string.IsNullOrEmpty(indent))
                    {
                    for (int line = coords.Line - 1; line >= 0; line--)
                        {
                        string previousIndent = Indentation.GetLeadingWhitespace(SourceRangeExtensions.GetLineText(document, line));
                        if (!string.IsNullOrEmpty(previousIndent))
                            {
                            indent = previousIndent;
                            break;
                            }
                        }
                    }
                caret = new SourceCoordinates(coords.Line, (indent?.Length ?? 0) + prefix.Length);
                return new[] { new DocumentRun(new SourceRange(new SourceCoordinates(coords.Line, 0), new SourceCoordinates(coords.Line, 0)), indent + statementText, ContentFormat.DefaultEditFlags) };
                }

            if (m_Context == null)
                {
                caret = SourceCoordinates.Invalid;
                return null;
                }
            // The file is parsed before scanning so that the scan cursor sees up-to-date syntax.
            m_Context.EnsureParsed(document, null);
            using (SyntaxSessions.ScanCursor scan = m_Context.CreateScanCursor(coords.Line, 0, document, null))
                {
                ParseHelpers.ParseCursor cursor = ParseHelpers.GetCursorAt(scan, coords.Line, coords.CharOffset);
                var lexer = new Lexer(m_Context.CodeSense.Host.CreateLexerSettings(), false);
                List<SyntaxNode> list = ParseHelpers.ParseStatements(scan, m_Context.ParseOptions, cursor, lexer, SourceCoordinates.Invalid, SourceCoordinates.Invalid, false, m_Context.CodeSense.Host.Settings.Formatting, null);
                // When no statements are found around the cursor, the result is null with an
                // invalid caret.
                if (list == null || list.Count == 0)
                    {
                    caret = SourceCoordinates.Invalid;
                    return null;
                    }

                StatementPair? stmt = null;
                // Takes the first top-level node that has a statement spanning the caret's line.
                foreach (var item in list)
                    {
                    var tmp = FindStatement(item, null, coords.Line);
                    if (tmp.HasValue)
                        {
                        stmt = tmp;
                        break;
                        }
                    }

                if (stmt?.Parent is BlockNode)
                    {
                    SyntaxNode userStmt = stmt?.Statement;
                    if (userStmt != null)
                        {
                        // Replaces from column 0 of the statement's first line to the end of its
                        // last token, so the original indent is kept inside originalCode.
                        SourceRange range = new SourceRange(new SourceCoordinates(userStmt.FirstToken.Start.Line, 0), userStmt.LastToken.End);
                        string originalCode = ((ITextSource)document).TextInRange(range, true);
                        string innerIndent = Indentation.GetLeadingWhitespace(SourceRangeExtensions.GetLineText(document, userStmt.FirstToken.Start.Line));
                        string outerIndent = innerIndent;
                        // The outer indent drops one tab or four spaces; for example, an inner
                        // indent of 8 spaces gives an outer indent of 4. Any other indent is
                        // reused unchanged.
                        if (innerIndent.EndsWith("\t"))
                            outerIndent = innerIndent.Substring(0, innerIndent.Length - 1);
                        else if (innerIndent.EndsWith("    "))
                            outerIndent = innerIndent.Substring(0, innerIndent.Length - 4);

                        // The replacement is an opening brace, the tracepoint, the original
                        // statement and a closing brace, each ended by AppendLine's newline.
                        StringBuilder transformedCode = new StringBuilder();
                        transformedCode.AppendLine(outerIndent + "{");
                        transformedCode.AppendLine(innerIndent + statementText);
                        transformedCode.AppendLine(originalCode);
                        transformedCode.AppendLine(outerIndent + "}");

                        // The caret moves one line down, past the new opening brace, onto the
                        // tracepoint line.
                        caret = new SourceCoordinates(userStmt.FirstToken.Start.Line + 1, (innerIndent?.Length ?? 0) + prefix.Length);
                        return new[] { new DocumentRun(range, transformedCode.ToString(), ContentFormat.DefaultEditFlags) };
                        }
                    }

                // Fallback: inserts the statement with its own "\n" at column 0 of the current
                // line, which pushes the existing line down. The caret stays on the same line
                // number, now the new line.
                caret = new SourceCoordinates(coords.Line, (indent?.Length ?? 0) + prefix.Length);
                return new[] { new DocumentRun(new SourceRange(new SourceCoordinates(coords.Line, 0), new SourceCoordinates(coords.Line, 0)), indent + statementText + "\n", ContentFormat.DefaultEditFlags) };
                }
            }

        /// <summary>
        /// Returns the deepest statement spanning line together with its direct parent, and null
        /// when line lies outside node. A top-level node that has no matching child is returned
        /// with the parent passed in, which is null from the caller.
        /// </summary>
        StatementPair? FindStatement(SyntaxNode node, SyntaxNode parent, int line)
            {
            if (line < node.FirstToken.Line.Index ||
                line > node.LastToken.Line.Index)
                return null;
            foreach (var child in node.ChildStatements())
                {
                var tmp = FindStatement(child, node, line);
                if (tmp.HasValue)
                    return tmp;
                }
            return new StatementPair(node, parent);
            }

        /// <summary>
        /// Pairs a statement with its enclosing node, so CreateTracepointEdits can check whether
        /// the parent is a BlockNode.
        /// </summary>
        public record struct StatementPair(SyntaxNode Statement, SyntaxNode Parent);
        }

    /// <summary>
    /// Adapts a semantic outline for the tokenization request. It has no document (always null),
    /// and its line queries go straight to the outline.
    /// </summary>
    class FileBackendInfo : IBackendInfo, ICoordinateMapper
        {
        ISemanticOutline m_Outline;
        readonly bool m_IsEnabled;

        public FileBackendInfo(ISemanticOutline outline, bool isEnabled)
            {
            m_Outline = outline;
            m_IsEnabled = isEnabled;
            }

        public IDocumentHandle2 Document => null;

        public bool IsEnabled => m_IsEnabled;

        public bool TryGetLine(int line)
            {
            return m_Outline.HasLine(line);
            }

        public LineStatus MapToPosition(SourceCoordinates coords)
            {
            return m_Outline.GetLineStatus(coords);
            }
        }
    }
