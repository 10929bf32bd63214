/*
 * Connects a text buffer's managed-package Source to a language extension reached through
 * Host.Extension. Commenting, formatting, smart indent, snippet keystrokes and brace matching go
 * to that extension when it is present, and fall back to the base Source behaviour otherwise.
 * Parses start through BeginParse and finish in the OnParseCompleted, OnBraceMatchParsed and
 * OnMethodTipParsed callbacks, which mostly drop results whose Timestamp no longer equals
 * ChangeCount. During a parse, ParseSink gathers brace spans, error tags and outline regions.
 * Those results become error tasks and hidden regions, and the definitionSpans recorded there
 * decide what CollapseToDefinitions folds.
 */
using CppProjectEngine.Parser;
using CppProjectEngine;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Package;
using Microsoft.VisualStudio.TextManager.Interop;
using MeldeTia.Tools;
using ZalmeZa.Editor.Coordinates;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using IVsTextColorState = Microsoft.VisualStudio.TextManager.Interop.IVsTextColorState;
using ParseReason = Microsoft.VisualStudio.Package.ParseReason;
using VSConstants = Microsoft.VisualStudio.VSConstants;
/// <summary>
/// Implementing the smart-tag backend client lets the backend call OnBackendAvailable once it
/// exists, which runs the sink lookup again.
/// </summary>
internal class CodeSource : Source, GalleRio.IUniversalSmartTagBackendClient
{
    /// <summary>
    /// A parser fills one of these per parse request, and the completion callbacks read it back
    /// through ParseRequest.Sink.
    /// </summary>
    public class ParseSink : AuthoringSink
    {
        public readonly CodeSource Owner;

        /// <summary>
        /// Filled by SetTags. OnParseCompleted applies these tags only when the parse produced no
        /// resultData report.
        /// </summary>
        internal MemberInfo[] tags;

        /// <summary>
        /// Created on the first valid span. It stays null when no span passes, which
        /// OnBraceMatchParsed treats as nothing to highlight.
        /// </summary>
        internal System.Collections.Generic.List<TextSpan> matchSpans;

        /// <summary>
        /// Receives the word-start decision made in CreateAuthoringSink, and is true only for the
        /// member-select and completion reasons.
        /// </summary>
        public readonly bool IsMatching;

        /// <summary>
        /// When this is set, OnParseCompleted takes the report path and ignores tags and the base
        /// sink's hidden regions.
        /// </summary>
        internal ICheckResult resultData;

        public ParseSink(CodeSource owner, ParseReason reason, int line, int col, int maxErrors, bool isMatching)
            : base(reason, line, col, maxErrors)
        {
            Owner = owner;
            IsMatching = isMatching;
        }

        /// <summary>
        /// The spans are checked and added later on the application host through BeginInvoke, so
        /// matchSpans may still be empty when this returns. A null or empty array schedules
        /// nothing.
        /// </summary>
        public void ScheduleHighlights(TextSpan[] braceSpans)
        {
            void AddValidSpans(TextSpan[] spans)
            {
                try
                {
                    // Any exception while checking spans is swallowed, so spans added before it
                    // are kept.
                    foreach (TextSpan span in spans)
                    {
                        if (TextSpanHelper.ValidSpan(Owner, span))
                        {
                            if (matchSpans == null)
                            {
                                matchSpans = new System.Collections.Generic.List<TextSpan>();
                            }
                            matchSpans.Add(span);
                        }
                    }
                }
                catch
                {
                }
            }

            if ((braceSpans?.Length ?? 0) == 0)
            {
                return;
            }
            AppHost.BeginInvoke(() => AddValidSpans(braceSpans));
        }

        internal void SetTags(MemberInfo[] decorations)
        {
            tags = decorations;
        }

        public void AddHiddenRegions(System.Collections.Generic.List<OutlineNode> regions)
        {
            try
            {
                if (regions == null)
                {
                    return;
                }
                // Clearing first makes each call replace the definition set instead of adding to
                // the one from the previous parse.
                Owner.definitionSpans.Clear();
                foreach (OutlineNode item in regions)
                {
                    // The flag is set inside the loop, so an empty list leaves it unchanged and
                    // OnParseCompleted then skips hidden-region processing for this sink.
                    ProcessHiddenRegions = true;
                    NewHiddenRegion region = default(NewHiddenRegion);
                    region.dwBehavior = 0u;
                    // Regions whose included flag is false start with state 1 (expanded); the rest start
                    // with state 0.
                    region.dwState = (!item.included) ? 1u : 0u;
                    region.iType = 1;
                    region.pszBanner = item.collapsed;
                    region.tsHiddenText = VsTextExtensions.ToTextSpan(item.source_range);
                    // Tagging each region with the cookie is what lets CollapseToDefinitions
                    // enumerate exactly these regions later.
                    region.dwClient = (IntPtr)Owner.HiddenRegionCookie;
                    AddHiddenRegion(region);
                    // Only regions flagged included are remembered as definitions; CollapseToDefinitions
                    // acts on these spans alone.
                    if (item.included)
                    {
                        Owner.definitionSpans?.Add(VsTextExtensions.ToTextSpan(item.source_range));
                    }
                }
            }
            catch
            {
            }
        }
    }

    protected CommentInfo CommentFormat;

    public readonly string FilePath;

    public VisualGdbLanguageService Language
    {
        get
        {
            return (VisualGdbLanguageService)base.LanguageService;
        }
    }

    public readonly SourceFile Host;

    public OutlineInfo Session;

    public event System.EventHandler Changed;

    /// <summary>
    /// Read by reflection from the base Source's static field in the constructor, so regions made
    /// here carry the same client value as the base class uses.
    /// </summary>
    public readonly uint HiddenRegionCookie;

    /// <summary>
    /// Set by EnableAdvancedQuickInfo. Nothing in this class sets it back to false.
    /// </summary>
    private bool isParsePending;

    public bool IsParsePending
    {
        get
        {
            return isParsePending;
        }
        private set
        {
            isParsePending = value;
        }
    }

    /// <summary>
    /// Returns true and marks a parse as pending only when the configured parser accepts
    /// AdvancedQuickInfoRequest. Any null along the Language chain gives false.
    /// </summary>
    public bool EnableAdvancedQuickInfo()
    {
        if (Language?.Configuration2?.Parser is ZalmeZa.Parsing.ISourceParseRequestSink parser && parser.SupportsType<CppProjectEngine.Parser.AdvancedQuickInfoRequest>())
        {
            IsParsePending = true;
            return true;
        }
        return false;
    }

    /// <summary>
    /// The change array from the most recent OnChangeLineText call, kept as is.
    /// </summary>
    private TextLineChange[] lastChanges;

    /// <summary>
    /// Remembered by CreateCompletionSet so that Completion and IsCompletionSessionActive2 can
    /// inspect the current set.
    /// </summary>
    private CompletionSet completionSet;

    public readonly ScopeStack Scopes = new ScopeStack();

    /// <summary>
    /// Where the last word start was found, with -1 for none. IsWordStart accepts the column just
    /// after it while a character is being typed, so typing on inside a word keeps counting as a
    /// word start.
    /// </summary>
    private int lastWordLine = -1;

    private int lastWordColumn = -1;

    /// <summary>
    /// Non-zero only while OnCommand handles TYPECHAR. The finally block there resets it to '\0',
    /// so the checks in IsWordStart and MethodTip see the key only during that command.
    /// </summary>
    private char lastTypedChar;

    /// <summary>
    /// Captured in CreateMethodData so OnMethodTipParsed can refresh or close the tip it belongs
    /// to.
    /// </summary>
    private MethodData methodData;

    /// <summary>
    /// Last brace highlight result. MatchBraces reuses it at once for the same token while a fresh
    /// parse is running.
    /// </summary>
    private BraceMatch lastBraceMatch;

    /// <summary>
    /// Exact spans of outline regions flagged included, rebuilt by AddHiddenRegions and
    /// ApplyHiddenRegionSpans and read by CollapseToDefinitions.
    /// </summary>
    private System.Collections.Generic.HashSet<TextSpan> definitionSpans = new System.Collections.Generic.HashSet<TextSpan>();

    public VSConstants.VSStd97CmdID CommandId;

    private GalleRio.IUniversalSmartTagBackend suggestedActionsSink;

    internal SnippetViewFilter.ExpansionAction tipData;

    internal ElapsedTimer Timing;

    /// <summary>
    /// Refreshed with local time on every OnChangeLineText, even when the change array is empty.
    /// </summary>
    internal DateTime LastChangeTime;

    private ServiceHub serviceHub;

    private readonly bool legacyCompletionFlag;

    private IParseState stateProvider;

    internal IBusyState busyState;

    private TipSource tipSource;

    public CodeSource(VisualGdbLanguageService service, IVsTextLines textLines, Colorizer colorizer, CommentInfo commentFormat, SourceFile sourceFile)
        : base(service, textLines, colorizer)
    {
        CommentFormat = commentFormat;
        Host = sourceFile;
        // Subscribing here makes every host reparse drop the cached suggested-actions sink and
        // look it up again.
        sourceFile.Reparsed += new System.EventHandler(OnHostReparsed);
        FilePath = GetFilePath();
        UpdateSuggestedActionsSink();
        // serviceHub is still null during the UpdateSuggestedActionsSink call above, so its
        // publish is skipped there, and the annotations are published here instead.
        serviceHub = ServiceHub.FromTextLines(textLines);
        serviceHub?.Publish<AnnotationSource>(sourceFile?.Extension?.Annotations);
        try
        {
            // Any failure here, such as a missing field or a value that cannot convert, falls
            // through to the fixed fallback cookie below.
            object value = typeof(Source).GetField("HiddenRegionCookie", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
            HiddenRegionCookie = Convert.ToUInt32(value);
        }
        catch
        {
            HiddenRegionCookie = 25u;
        }
    }

    private void OnHostReparsed(object sender, System.EventArgs e)
    {
        // Clearing the sink first stops UpdateSuggestedActionsSink from returning early, so a new
        // backend can be picked up.
        suggestedActionsSink = null;
        UpdateSuggestedActionsSink();
    }

    /// <summary>
    /// Walks the hidden regions tagged with HiddenRegionCookie over the whole document. For each
    /// one whose state has bit 1 set and whose span exactly equals a recorded definition span, it
    /// flips that bit. Spans are compared for equality, so a region that has moved since the last
    /// parse is left alone. The CompoundAction groups all state changes into one undoable step.
    /// </summary>
    public void CollapseToDefinitions()
    {
        TextSpan[] documentSpan = new TextSpan[1] { GetDocumentSpan() };
        ErrorHandler.ThrowOnFailure(GetHiddenTextSession().EnumHiddenRegions(1u, (IntPtr)HiddenRegionCookie, documentSpan, out IVsEnumHiddenRegions ppenum));
        IVsHiddenRegion[] rgelt = new IVsHiddenRegion[1];
        using (new CompoundAction(this, "CollapseToDefinitions"))
        {
            // The loop stops as soon as Next fails or fetches no region.
            while (ppenum.Next(1u, rgelt, out var pceltFetched) == 0 && pceltFetched == 1)
            {
                rgelt[0].GetState(out var pdwState);
                if ((pdwState & 1) != 1)
                {
                    continue;
                }
                TextSpan[] regionSpan = new TextSpan[1];
                ErrorHandler.ThrowOnFailure(rgelt[0].GetSpan(regionSpan));
                if (definitionSpans.Contains(regionSpan[0]))
                {
                    pdwState ^= 1u;
                    ErrorHandler.ThrowOnFailure(rgelt[0].SetState(pdwState, 0u));
                }
            }
        }
    }

    public override string GetFilePath()
    {
        // Returns null when no language service is attached.
        return Language?.ResolveDocumentPath(GetTextLines());
    }

    /// <summary>
    /// Republishes the host's annotations on every call, then stops if a sink is already known.
    /// Otherwise it reads the backend from the buffer's properties. AttachProvider is reached only
    /// for a sink found in this call, and only when the host offers a feature provider.
    /// </summary>
    private void UpdateSuggestedActionsSink()
    {
        serviceHub?.Publish<AnnotationSource>(Host?.Extension?.Annotations);
        if (suggestedActionsSink != null)
        {
            return;
        }
        GalleRio.IUniversalSmartTagManager provider = Host?.Extension?.Features;
        if (provider != null)
        {
            ReflectedPropertyAccessor accessor = new ReflectedPropertyAccessor(base.GetTextLines());
            suggestedActionsSink = accessor.ReadProperty(typeof(GalleRio.IUniversalSmartTagBackend)) as GalleRio.IUniversalSmartTagBackend;
            // Registers this object on the text buffer so other components can find it; when no
            // sink was found it is also registered as the buffer's smart-tag backend client.
            accessor.WriteProperty(typeof(CodeSource), this);
            if (suggestedActionsSink == null)
            {
                accessor.WriteProperty(typeof(GalleRio.IUniversalSmartTagBackendClient), this);
            }
        }
        suggestedActionsSink?.AttachProvider(provider);
    }

    public override CommentInfo GetCommentFormat()
    {
        return CommentFormat;
    }

    private void AdjustSpanEnd(ref TextSpan span)
    {
        // A selection ending at column 0 of a line does not really include that line, so the end
        // moves back to the end of the previous line before commenting. For example, an end of
        // line 5, column 0 becomes the end of line 4. A span ending on its start line is left as
        // it is, so the end never moves before the start.
        if (span.iEndIndex == 0 && span.iEndLine > span.iStartLine)
        {
            try
            {
                span.iEndLine--;
                span.iEndIndex = GetLineLength(span.iEndLine);
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// The extension gets the first chance to comment, with true selecting commenting. When it
    /// handles the request, the span it rewrote through ref is returned, and the base commenter
    /// runs only otherwise.
    /// </summary>
    public override TextSpan CommentSpan(TextSpan span)
    {
        if (Host?.Extension?.CommentOrUncommentLines(GetBufferInfo(null), ref span, true) == true)
        {
            return span;
        }
        AdjustSpanEnd(ref span);
        return base.CommentSpan(span);
    }

    public override TextSpan UncommentSpan(TextSpan span)
    {
        // The span is captured before the extension can rewrite it through ref, so the handled
        // path returns the caller's original span after a round trip through the native span form.
        SourceSpan visibleSpan = TokenConversions.TextSpanToNativeSpan(span);
        if (Host?.Extension?.CommentOrUncommentLines(GetBufferInfo(null), ref span, false) == true)
        {
            return TokenConversions.NativeSpanToTextSpan(visibleSpan);
        }
        AdjustSpanEnd(ref span);
        return base.UncommentSpan(span);
    }

    /// <summary>
    /// Only ASCII letters, digits and underscore count as word characters, so accented letters or
    /// other non-ASCII characters end a word.
    /// </summary>
    internal static bool IsWordChar(char ch)
    {
        if ((ch >= '0' && ch <= '9') || (ch >= 'a' && ch <= 'z') || (ch >= 'A' && ch <= 'Z') || ch == '_')
        {
            return true;
        }
        return false;
    }

    /// <summary>
    /// For the member-select, complete-word and member-list reasons, this records or resets the
    /// last word-start position. Every other reason leaves that state untouched and builds a sink
    /// with isWordStart false.
    /// </summary>
    public override AuthoringSink CreateAuthoringSink(ParseReason reason, int line, int col)
    {
        if (reason == ParseReason.Goto)
        {
            Language?.Configuration2?.DebugLogger?.Log("Preparing for GoTo parsing", Constants.Info);
        }
        bool isWordStart = false;
        switch (reason)
        {
            case ParseReason.MemberSelect:
            case ParseReason.MemberSelectAndHighlightBraces:
            case ParseReason.CompleteWord:
            case ParseReason.DisplayMemberList:
                // Strict checking is used for every listed reason except
                // MemberSelectAndHighlightBraces.
                isWordStart = IsWordStart(line, col, reason != ParseReason.MemberSelectAndHighlightBraces);
                if (isWordStart)
                {
                    lastWordLine = line;
                    lastWordColumn = col;
                }
                else
                {
                    lastWordColumn = (lastWordLine = -1);
                }
                break;
        }
        return new ParseSink(this, reason, line, col, Language.Preferences.MaxErrorMessages, isWordStart);
    }

    /// <summary>
    /// Decides whether col begins an identifier. Example: in "foo.b" at col 4, line[3] is '.', so
    /// the result is true. In "a.xy" at col 3 after typing 'x', with strict false, line[2] matches
    /// the typed char, line[3] is a word char and line[1] is not, so the result is true. When col
    /// is at or past the line end, only the rule about the recorded previous column can give true.
    /// Exceptions are logged and give false.
    /// </summary>
    internal bool IsWordStart(int lineNumber, int col, bool strict)
    {
        bool result = false;
        try
        {
            string line = GetLine(lineNumber);
            if (line != null && col < line.Length)
            {
                if (col == 0 && IsWordChar(line[col]))
                {
                    result = true;
                }
                else if (!IsWordChar(line[col - 1]))
                {
                    result = true;
                }
                else if (col >= 1 && col < line.Length && lastTypedChar == line[col - 1] && !strict && IsWordChar(line[col]) && (col < 2 || !IsWordChar(line[col - 2])))
                {
                    result = true;
                }
            }

            // Typing right after a recorded word start counts as still starting that word, but
            // only while a typed character is present.
            if (!result && lastWordLine == lineNumber && lastWordColumn == col - 1 && lastWordColumn != -1 && lastTypedChar != 0)
            {
                result = true;
            }

            if (!result)
            {
                Language?.Configuration2?.DebugLogger.Log($"Creating non-word-start authoring sink (text=\"{line}\", col={col}, lastLine={lastWordLine}, lastCol={lastWordColumn}, ch={(int)lastTypedChar})", Constants.Info);
            }
        }
        catch (Exception ex)
        {
            Language?.Configuration2?.DebugLogger.LogException(ex, "Failed to determine start-of-word status");
        }
        return result;
    }

    public override void Dispose()
    {
        // Clears Session atomically so another thread reading it sees either the old session or
        // null.
        Interlocked.Exchange(ref Session, null);
        if (suggestedActionsSink != null)
        {
            suggestedActionsSink.DetachProvider();
            suggestedActionsSink = null;
        }
        base.Dispose();
        // Changed is raised after the base disposal, so handlers see a source that has already
        // been disposed.
        Changed?.Invoke(this, System.EventArgs.Empty);
    }

    public TextLineChange[] LastChanges
    {
        get
        {
            return lastChanges;
        }
        private set
        {
            lastChanges = value;
        }
    }

    public bool IsInteractive
    {
        get
        {
            return false;
        }
    }

    /// <summary>
    /// Only the first entry of the change array is converted and sent to the extension's
    /// RequestCompletion, together with the editor's undo context.
    /// </summary>
    public override void OnChangeLineText(TextLineChange[] lineChange, int last)
    {
        base.OnChangeLineText(lineChange, last);
        LastChanges = lineChange;
        if (lineChange != null && lineChange.Length != 0)
        {
            ISourceFile extension = Host.Extension;
            SourceCoordinates start = new SourceCoordinates(lineChange[0].iStartLine, lineChange[0].iStartIndex);
            SourceCoordinates oldEnd = new SourceCoordinates(lineChange[0].iOldEndLine, lineChange[0].iOldEndIndex);
            SourceCoordinates newEnd = new SourceCoordinates(lineChange[0].iNewEndLine, lineChange[0].iNewEndIndex);
            TextLinesChange change = new TextLinesChange(start, oldEnd, newEnd);
            TextViewEditor editor = GetBufferInfo(null);
            extension?.RequestCompletion(editor, editor?.GetUndoContext(), change);
        }
        LastChangeTime = DateTime.Now;
    }

    /// <summary>
    /// The adapter is used only when the configuration supports the extended completion interfaces.
    /// Either way, the set is stored for the later checks on completionSet.
    /// </summary>
    public override CompletionSet CreateCompletionSet()
    {
        if (Language.Configuration2.SupportsExtendedCompletionInterfaces)
        {
            return completionSet = new CompletionSetAdapter(Language.GetImageList(), this);
        }
        return completionSet = base.CreateCompletionSet();
    }

    internal TextViewEditor GetBufferInfo(IVsTextView textView)
    {
        // Callers with no view at hand pass null to get the registry's default editor.
        return Host.viewRegistry.GetEditorOrDefault(textView);
    }

    /// <summary>
    /// TYPECHAR, BACKSPACE, TAB and RETURN are forwarded to the extension's snippet handling as the
    /// typed char, '\b', '\t' and '\n'. TYPECHAR, TAB and RETURN also open a commit follow-up scope
    /// around the base command. The character is recorded before base.OnCommand runs, so completion
    /// and method-tip logic started by it can see the key.
    /// </summary>
    public override void OnCommand(IVsTextView textView, VSConstants.VSStd2KCmdID command, char ch)
    {
        ISourceFile extension = Host.Extension;
        if (command == VSConstants.VSStd2KCmdID.TYPECHAR)
        {
            if (extension != null)
            {
                extension.OnSnippetCharTyped(GetBufferInfo(textView), ch);
            }
        }
        else if (command == VSConstants.VSStd2KCmdID.BACKSPACE)
        {
            if (extension != null)
            {
                extension.OnSnippetCharTyped(GetBufferInfo(textView), '\b');
            }
        }
        else if (command == VSConstants.VSStd2KCmdID.TAB)
        {
            if (extension != null)
            {
                extension.OnSnippetCharTyped(GetBufferInfo(textView), '\t');
            }
        }
        else if (command == VSConstants.VSStd2KCmdID.RETURN)
        {
            if (extension != null)
            {
                extension.OnSnippetCharTyped(GetBufferInfo(textView), '\n');
            }
        }
        // A completion commit made while the command runs leaves what is to follow it here (006
        // CodeCompletionSource.TryCommit); it is read once the command is done.
        CommitFollowUp followUp = null;
        IDisposable followUpScope = null;
        if (command == VSConstants.VSStd2KCmdID.TYPECHAR || command == VSConstants.VSStd2KCmdID.TAB || command == VSConstants.VSStd2KCmdID.RETURN)
            followUpScope = CommitFollowUp.Begin(this, out followUp);
        try
        {
            if (command == VSConstants.VSStd2KCmdID.TYPECHAR)
            {
                if (IsInteractive)
                {
                    return;
                }

                lastTypedChar = ch;
            }

            base.OnCommand(textView, command, ch);
        }
        finally
        {
            lastTypedChar = '\0';
            // The scope closes before the follow-up is read, and this happens even when the
            // command returns early or throws.
            followUpScope?.Dispose();
        }

        // There is nothing more to do when the command was not one of the three, or when no
        // completion commit took place during it.
        if (followUp == null)
            return;
        // The committed entry asks for its parameters to be shown at the caret.
        if (followUp.ShowParameterInfo && ErrorHandler.Succeeded(textView.GetCaretPos(out int line, out int column)))
            MethodTip(textView, line, column, new TokenInfo());
        // The commit took over an opening bracket: it is typed now, the normal way.
        if (followUp.Flags.Finished && followUp.TriggerChar != '\0')
            OnCommand(textView, VSConstants.VSStd2KCmdID.TYPECHAR, followUp.TriggerChar);
    }

    /// <summary>
    /// For member-select reasons, the request is dropped while an adapter completion list is
    /// displayed but not yet committed. A hidden list or a base completion set lets it through.
    /// Afterwards the configuration may still cancel the parse for this reason.
    /// </summary>
    public override void Completion(IVsTextView textView, TokenInfo info, Microsoft.VisualStudio.Package.ParseReason reason)
    {
        if (reason == Microsoft.VisualStudio.Package.ParseReason.MemberSelectAndHighlightBraces || reason == Microsoft.VisualStudio.Package.ParseReason.MemberSelect)
        {
            bool? skip;
            if (completionSet is not { IsDisplayed: not false })
            {
                skip = null;
            }
            else
            {
                CompletionSetAdapter adapter = completionSet as CompletionSetAdapter;
                skip = ((adapter != null) ? new bool?(!adapter.Committed) : null);
            }
            if (skip == true)
            {
                return;
            }
        }
        if (Language?.Configuration2?.ShouldCancelParse((Dravidor.LanguageServices.Interfaces.ParseReasonWrapper)reason) == true)
        {
            return;
        }
        base.Completion(textView, info, reason);
    }

    /// <summary>
    /// Returns 0 when the buffer has no color state or when the query fails.
    /// </summary>
    public int GetColorStateAtLineStart(int line)
    {
        if (!(GetTextLines() is IVsTextColorState pIVsTextColorState))
        {
            return 0;
        }
        int iState;
        return (!ErrorHandler.Failed(pIVsTextColorState.GetColorStateAtStartOfLine(line, out iState))) ? iState : 0;
    }

    public override MethodData CreateMethodData()
    {
        return methodData = base.CreateMethodData();
    }

    /// <summary>
    /// A result for the current ChangeCount refreshes the tip with its overload list, or dismisses
    /// the completor when there are no overloads. A stale result only closes a tip that is already
    /// displayed. Exceptions are swallowed.
    /// </summary>
    private void OnMethodTipParsed(ParseRequest request)
    {
        try
        {
            if (request.Timestamp == base.ChangeCount && methodData != null)
            {
                if (request.Scope.GetMethods(request.Line, request.Col, null) is MethodOverloadList methods)
                {
                    if (methods.GetCount() > 0)
                    {
                        methodData.Refresh(request.View, methods, methods.ContextId, TextLinesExtensions.ToTextSpan(methods.options.Position));
                        return;
                    }
                }
                base.DismissCompletor();
            }
            else if (methodData != null && methodData.IsDisplayed)
            {
                methodData.Close();
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Starts a method-tip parse unless the last typed key was a word character. Outside a typed
    /// command lastTypedChar is '\0', so requests made then always parse; typing '(' parses, while
    /// typing 'a' does not.
    /// </summary>
    public override void MethodTip(IVsTextView textView, int line, int index, TokenInfo info)
    {
        if (!IsWordChar(lastTypedChar))
        {
            BeginParse(line, index, info, Microsoft.VisualStudio.Package.ParseReason.MethodTip, textView, OnMethodTipParsed);
        }
    }

    /// <summary>
    /// When the extension handles commands, a cached match for the same token start and line is
    /// highlighted at once. A new HighlightBraces parse is then always started, and its callback
    /// replaces the cache. Without such an extension, base matching is used.
    /// </summary>
    public override void MatchBraces(IVsTextView textView, int line, int index, TokenInfo info)
    {
        if (Host.Extension != null && Host.Extension.HandlesCommands)
        {
            BraceMatch match = lastBraceMatch;
            if (match != null && match.Token != null && info != null && match.Token.StartIndex == info.StartIndex && match.Line == line)
            {
                if (match.Spans != null)
                {
                    textView.HighlightMatchingBrace((uint)Language.Preferences.HighlightMatchingBraceFlags, (uint)match.Spans.Length, match.Spans);
                }
            }
            BeginParse(line, index, info, Microsoft.VisualStudio.Package.ParseReason.HighlightBraces, textView, OnBraceMatchParsed);
        }
        else
        {
            base.MatchBraces(textView, line, index, info);
        }
    }

    /// <summary>
    /// Stale results, foreign sinks and sinks without spans are ignored and leave the previous
    /// cache in place. A current result replaces lastBraceMatch and highlights its spans on the
    /// request's view.
    /// </summary>
    private void OnBraceMatchParsed(ParseRequest request)
    {
        try
        {
            if (Language == null || request.Timestamp != base.ChangeCount || !(request.Sink is ParseSink) || (request.Sink as ParseSink).matchSpans == null)
            {
                return;
            }
            TextSpan[] spans = (request.Sink as ParseSink).matchSpans.ToArray();
            lastBraceMatch = new BraceMatch
            {
                Spans = spans,
                Token = request.TokenInfo,
                Line = request.Line
            };
            ErrorHandler.ThrowOnFailure(request.View.HighlightMatchingBrace((uint)Language.Preferences.HighlightMatchingBraceFlags, (uint)spans.Length, spans));
        }
        catch
        {
        }
    }

    private static string FormatLocation(string file, int line, int column, string text)
    {
        // For example, ("a.c", 3, 5, "x") gives "a.c:3:5:x".
        return string.Format("{0}:{1}:{2}:{3}", file, line, column, text);
    }

    /// <summary>
    /// LastParseTime is updated first. When the sink's report is present, its tags, errors, outline
    /// regions and recoloring are applied without any Timestamp check. Otherwise, only a current
    /// parse with error tasks available applies the sink's tags and the hidden regions stored in
    /// the base sink. Language.OnParseComplete runs on both paths, but exceptions are swallowed and
    /// skip it.
    /// </summary>
    private void OnParseCompleted(ParseRequest request)
    {
        try
        {
            if (Language == null)
            {
                return;
            }

            base.LastParseTime = request.Timestamp;
            ProjectInfo2 result = (request.Sink as ParseSink)?.resultData?.Report(new ParseContext(this, request.View));
            if (result != null)
            {
                ApplyTags(result.Entries);
                if (result.Name != null)
                {
                    Language.UpdateErrors(result.Name, GetFilePath(), result.Sections);
                }

                if (result.References != null)
                {
                    ApplyHiddenRegionSpans(result.References);
                }

                if (result.IsEnabled)
                {
                    request.View.GetBuffer(out IVsTextLines ppBuffer);
                    (ppBuffer as IVsTextColorState)?.ReColorizeLines(-1, -1);
                    try
                    {
                        if (ErrorHandler.Succeeded(request.View.GetCaretPos(out var piLine, out var piCol)))
                        {
                            // Redoing brace matching at the caret refreshes the highlight after
                            // the buffer has been recolored.
                            MatchBraces(request.View, piLine, piCol, GetTokenInfo(piLine, piCol));
                        }
                    }
                    catch
                    {
                    }
                }
            }
            else if (request.Timestamp == base.ChangeCount && Language?.ErrorTasks != null)
            {
                if (request.Sink is ParseSink sink)
                {
                    ApplyTags(sink.tags);
                }

                if (request.Sink.ProcessHiddenRegions)
                {
                    // The base AuthoringSink keeps its regions in a private field, so reflection
                    // is the only way to pass them on. When the field is not found, the regions
                    // are skipped.
                    if (typeof(AuthoringSink).GetField("hiddenRegions", BindingFlags.Instance | BindingFlags.NonPublic) is FieldInfo fieldInfo)
                    {
                        if (fieldInfo.GetValue(request.Sink) is ArrayList value)
                        {
                            ProcessHiddenRegions(value);
                        }
                    }
                }
            }

            Language.OnParseComplete(request);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Parses only when the last active view shows this buffer, and clears IsDirty before queuing
    /// the parse. On a secondary parsing thread, the request is stamped with ChangeCount so the
    /// callback can recognise stale results.
    /// </summary>
    public override void BeginParse()
    {
        IVsTextView vsTextView = Language.LastActiveTextView;
        if (vsTextView == null)
        {
            return;
        }

        if (ErrorHandler.Failed(vsTextView.GetBuffer(out IVsTextLines ppBuffer)) || ppBuffer != GetTextLines())
        {
            return;
        }

        IsDirty = false;
        if (Language?.Configuration2?.SupportsSecondaryParsingThread ?? false)
        {
            ParseRequest parseRequest = Language.CreateParseRequest(this, 0, 0, new TokenInfo(), GetText(), GetFilePath(), ParseReason.Check, vsTextView);
            parseRequest.Timestamp = base.ChangeCount;
            Language.QueueParse(parseRequest, OnParseCompleted);
        }
        else
        {
            BeginParse(0, 0, new TokenInfo(), ParseReason.Check, vsTextView, OnParseCompleted);
        }
    }

    public override void ReformatSpan(EditArray edits, TextSpan selection)
    {
        if (Host.Extension is { } extension)
        {
            ErrorHandler.ThrowOnFailure(edits.TextView.GetBuffer(out IVsTextLines ppBuffer));
            ErrorHandler.ThrowOnFailure(ppBuffer.GetLineCount(out var plCount));
            System.Collections.Generic.IEnumerable<TextChange> enumerable = extension.Format(GetBufferInfo(edits.TextView), VsTextExtensions.ToSourceRange(selection), FormatMode.Selection, out SourceRange? prangeToSelect);
            foreach (TextChange item in enumerable.EnsureNotNull())
            {
                TextSpan span = VsTextExtensions.ToTextSpan(item.Range);
                string newText = item.NewText;
                if (span.iStartLine >= plCount || span.iEndLine >= plCount)
                {
                    if (plCount == 0)
                    {
                        continue;
                    }
                    string text = TextLinesExtensions.GetLineEnding(ppBuffer, plCount - 1);
                    ErrorHandler.ThrowOnFailure(ppBuffer.GetLengthOfLine(plCount - 1, out var plLength));
                    span.iStartLine = plCount - 1;
                    span.iStartIndex = plLength;
                    span.iEndLine = plCount - 1;
                    span.iEndIndex = plLength;
                    newText = text + newText;
                }
                edits.Add(new EditSpan(span, newText));
            }

            if (prangeToSelect.HasValue)
            {
                IVsTextView textView = edits.TextView;
                // The edits must be applied before selecting, otherwise the range would refer to
                // text that is not there yet.
                edits.ApplyEdits();
                SelectRange(textView, prangeToSelect.Value);
            }
        }
        else
        {
            base.ReformatSpan(edits, selection);
        }
    }

    public static void SelectRange(IVsTextView textView, SourceRange range)
    {
        // Invalid ranges leave the selection unchanged.
        if (range.IsValid)
        {
            textView.SetSelection(range.InclusiveStart.Line, range.InclusiveStart.CharOffset, range.ExclusiveEnd.Line, range.ExclusiveEnd.CharOffset);
        }
    }

    /// <summary>
    /// Returns false when there is no extension or when it offers no indentation. Otherwise the
    /// leading blanks are replaced only when they differ. For example, indent "    " on the line "
    /// x" replaces the 2 leading characters. A caret inside the new indent moves to its end. A
    /// token prefix is inserted as a new line at the caret line, and the caret goes after it.
    /// </summary>
    public bool AutoIndent(IVsTextView textView)
    {
        ErrorHandler.ThrowOnFailure(textView.GetCaretPos(out var piLine, out var piCol));
        ISourceFile extension = Host.Extension;
        if (extension == null)
        {
            return false;
        }

        string smartIndentation = extension.GetLineIndent(GetBufferInfo(textView), piLine, out var tokenPrefix);
        if (smartIndentation == null)
        {
            return false;
        }

        string line = GetLine(piLine);
        int indentLength;
        // Counts the run of leading spaces and tabs that the smart indentation replaces.
        for (indentLength = 0; indentLength < line.Length && (line[indentLength] == ' ' || line[indentLength] == '\t'); indentLength++)
        {
        }

        if (smartIndentation != line.Substring(0, indentLength))
        {
            textView.ReplaceTextOnLine(piLine, 0, indentLength, smartIndentation, smartIndentation.Length);
        }

        if (piCol < smartIndentation.Length && tokenPrefix == null)
        {
            textView.SetCaretPos(piLine, smartIndentation.Length);
        }

        if (tokenPrefix != null && piLine > 0 && ErrorHandler.Succeeded(textView.GetBuffer(out IVsTextLines ppBuffer)))
        {
            // The prefix ends with the previous line's newline, so the existing text on the caret
            // line moves down below the inserted prefix.
            string text = tokenPrefix + GetNewLine(piLine - 1);
            TextSpan[] deletedSpan = new TextSpan[1];
            nint bstr = Marshal.StringToBSTR(text);
            try
            {
                ppBuffer.ReplaceLines(piLine, 0, piLine, 0, bstr, text.Length, deletedSpan);
            }
            finally
            {
                // The BSTR is freed even when ReplaceLines throws.
                Marshal.FreeBSTR(bstr);
            }

            textView.SetCaretPos(piLine, tokenPrefix.Length);
        }

        return true;
    }

    public void OnBackendAvailable(GalleRio.IUniversalSmartTagBackend backend)
    {
        UpdateSuggestedActionsSink();
    }

    /// <summary>
    /// A null array becomes an empty one, so both the host decorations and the error list are
    /// cleared instead of keeping stale entries.
    /// </summary>
    public void ApplyTags(MemberInfo[] decorations)
    {
        if (decorations == null)
        {
            decorations = new MemberInfo[0];
        }

        Host.decorations = decorations;
        Language?.ErrorTasks?.SetErrors(decorations, base.GetTextLines());
    }

    public override void OnHiddenRegionChange(IVsHiddenRegion region, HIDDEN_REGION_EVENT evType, int fBufferModifiedAsWell)
    {
        base.OnHiddenRegionChange(region, evType, fBufferModifiedAsWell);
    }

    /// <summary>
    /// Builds the same regions as ParseSink.AddHiddenRegions, but applies them at once through a
    /// temporary sink, whose private region list is read by reflection. definitionSpans is rebuilt
    /// from scratch on each call.
    /// </summary>
    public void ApplyHiddenRegionSpans(System.Collections.Generic.IEnumerable<OutlineNode> regions)
    {
        AuthoringSink source = new AuthoringSink(ParseReason.Check, 0, 0, 0)
        {
            ProcessHiddenRegions = true
        };
        definitionSpans.Clear();
        foreach (OutlineNode item in regions.EnsureNotNull())
        {
            NewHiddenRegion region = default(NewHiddenRegion);
            region.dwBehavior = 0u;
            region.dwState = (!item.included) ? 1u : 0u;
            region.iType = 1;
            region.pszBanner = item.collapsed;
            region.tsHiddenText = VsTextExtensions.ToTextSpan(item.source_range);
            region.dwClient = (IntPtr)HiddenRegionCookie;
            source.AddHiddenRegion(region);
            if (item.included)
            {
                definitionSpans.Add(VsTextExtensions.ToTextSpan(item.source_range));
            }
        }

        if (typeof(AuthoringSink).GetField("hiddenRegions", BindingFlags.Instance | BindingFlags.NonPublic) is FieldInfo fieldInfo)
        {
            if (fieldInfo.GetValue(source) is ArrayList value)
            {
                ProcessHiddenRegions(value);
            }
        }
    }

    /// <summary>
    /// Converts an absolute buffer position into a Goto parse request for the token there. Token
    /// bounds become absolute by adding the line start: a line at 100 with token indices 4 to 7
    /// gives 104 to 107. tokenSpan is already set when the missing-view exception is thrown.
    /// </summary>
    public ParseRequest CreateParseRequestAt(int position, out TokenSpan tokenSpan)
    {
        GetLineIndexOfPosition(position, out var line, out var col);
        int positionOfLineIndex = GetPositionOfLineIndex(line, 0);
        TokenInfo tokenInfo = GetTokenInfo(line, col);
        tokenSpan = new TokenSpan
        {
            Start = positionOfLineIndex + tokenInfo.StartIndex,
            End = positionOfLineIndex + tokenInfo.EndIndex
        };
        IVsTextView lastActiveTextView = Language.LastActiveTextView;
        if (lastActiveTextView == null)
        {
            throw new Exception("Last known active text view not defined");
        }

        return Language.CreateParseRequest(this, line, col, tokenInfo, GetText(), GetFilePath(), ParseReason.Goto, lastActiveTextView);
    }

    /// <summary>
    /// Parses synchronously and throws unless the result is a CodeAuthoringScope.
    /// </summary>
    public CodeAuthoringScope ParseAt(int position)
    {
        ParseRequest parseRequest = CreateParseRequestAt(position, out _);
        if (!(Language.ParseSource(parseRequest) is CodeAuthoringScope result))
        {
            throw new Exception("Source parse failed");
        }

        return result;
    }

    [Obsolete("Use 'IsCompletionSessionActive()' instead", true)]
    public bool LegacyCompletionFlag
    {
        get
        {
            return legacyCompletionFlag;
        }
    }

    /// <summary>
    /// True while the base completor is active, while the adapter holds a session, or while
    /// busyState reports activity.
    /// </summary>
    public bool IsCompletionSessionActive2()
    {
        if (base.IsCompletorActive)
        {
            return true;
        }

        if ((completionSet as CompletionSetAdapter)?.Session != null)
        {
            return true;
        }

        IBusyState state = busyState;
        if (state != null && state.IsActive)
        {
            return true;
        }

        return false;
    }

    public IParseState StateProvider
    {
        get
        {
            return stateProvider;
        }
        set
        {
            stateProvider = value;
        }
    }

    /// <summary>
    /// Also counts as busy while the assigned state provider holds a session.
    /// </summary>
    public bool IsBusy()
    {
        if (IsCompletionSessionActive2())
        {
            return true;
        }

        if (StateProvider?.HasSession == true)
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Stores a pending snippet action that formats on commit over the given range, replacing any
    /// earlier pending action.
    /// </summary>
    public void SetOperation(string xml, SourceRange range)
    {
        tipData = new SnippetViewFilter.SnippetXmlAction
        {
            snippetXml = xml,
            span = VsTextExtensions.ToTextSpan(range),
            kind = SnippetViewFilter.PendingAction.FormatOnCommit
        };
    }

    public void NotifyChange(BufferChange change)
    {
        // Looked up lazily from the buffer properties. A failed lookup stores null, so the next
        // call tries again.
        tipSource ??= new ReflectedPropertyAccessor(GetTextLines()).ReadProperty(typeof(TipSource)) as TipSource;
        tipSource?.OnBufferChanged(change);
    }

    private class BraceMatch
    {
        public TextSpan[] Spans;

        public TokenInfo Token;

        public int Line;
    }

    /// <summary>
    /// Both values depend on the caller setting Start and End. IdleMilliseconds is measured from
    /// End to the current local time.
    /// </summary>
    internal class ElapsedTimer
    {
        public DateTime Start;

        public DateTime End;

        public double ElapsedMilliseconds
        {
            get
            {
                return (End - Start).TotalMilliseconds;
            }
        }

        public double IdleMilliseconds
        {
            get
            {
                return (DateTime.Now - End).TotalMilliseconds;
            }
        }
    }

    /// <summary>
    /// Passed to the sink's report so it can reach the editor session for the view, which is
    /// resolved once when the context is built.
    /// </summary>
    private class ParseContext : IAccessRequest
    {
        private readonly CodeSource owner;

        private IVsTextView view;

        private readonly EditorSession session;

        public EditorSession Buffer
        {
            get
            {
                return session;
            }
        }

        public ParseContext(CodeSource source, IVsTextView textView)
        {
            owner = source;
            view = textView;
            session = source.GetBufferInfo(textView);
        }
    }

    public interface IParseState
    {
        bool HasSession { get; }

        void SetUndoEnabled(bool enabled);

        IValueProvider GetState2(int index);
    }

    /// <summary>
    /// Absolute character positions in the buffer, produced by CreateParseRequestAt, with End taken
    /// from the token's EndIndex.
    /// </summary>
    public struct TokenSpan
    {
        public int Start;

        public int End;
    }

    public interface IValueProvider
    {
        object GetValue2();
    }

    public interface IBusyState
    {
        bool IsActive { get; }
    }
}
