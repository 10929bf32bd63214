/*
 * Connects a C++ text buffer to the Visual Studio managed language service. Editor events such as
 * typed characters, line changes, comment and uncomment, reformatting and auto-indent go to the
 * host's extension, and parses are started whose results drive hidden regions, brace highlighting,
 * method tips and completion. Parses start through BeginParse or StartParse, which calls the base
 * class's non-public BeginParse overload by reflection. They finish on callbacks that compare the
 * request Timestamp with ChangeCount and drop results for a buffer edited since then. The
 * definitionSpans set is filled by ApplyHiddenRegions or ParseSink.AddHiddenRegions and read by
 * CollapseDefinitions, so regions must be loaded before definitions can be collapsed.
 */
using CppProjectEngine.Parser;
using EnvDTE;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Package;
using Microsoft.VisualStudio.TextManager.Interop;
using Microsoft.VisualStudio.VCProjectEngine;
using MeldeTia.Tools;
using ZalmeZa.Editor.Coordinates;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Remoting;
using System.Threading;

/// <summary>
/// Source subclass for one buffer. Host is set once in the constructor and is dereferenced without
/// a null check in OnChangeLineText, OnCommand, GetViewContext, MatchBraces and ReformatSpan, so it
/// must not be null.
/// </summary>
internal class CppSource : Source, IEditorSource
{
    protected CommentInfo CommentFormat;
    /// <summary>
    /// Backing delegate for the Changed event. It is only raised from Dispose, after the base
    /// object has been disposed.
    /// </summary>
    private EventHandler changed;
    public readonly string FilePath;

    public readonly SourceFile Host;
    /// <summary>
    /// Cleared atomically in Dispose with Interlocked.Exchange.
    /// </summary>
    public MethodTipResult ActiveParser;

    /// <summary>
    /// Client cookie that tags the hidden regions this source creates. It is read from the base
    /// class in the constructor, and CollapseDefinitions uses it to enumerate only those regions.
    /// </summary>
    public readonly uint HiddenRegionCookie;


    private bool hasAdvancedQuickInfo;

    private TextLineChange[] lastLineChanges;
    private CompletionSet completionSet;

    public CppLanguageService2 Language
    {
        get { return (CppLanguageService2)LanguageService; }
    }

    private char lastTypedChar;

    private MethodData methodData;

    /// <summary>
    /// Hand-written add and remove that use a compare-and-swap loop, so that concurrent subscribers
    /// cannot lose each other's handlers.
    /// </summary>
    public event EventHandler Changed
    {
        add
        {
            EventHandler handler2;
            EventHandler comparand = this.changed;
            // Retry until no other thread replaced the delegate between the read and the swap.
            // CompareExchange returns the value it found, and a mismatch with handler2 means the
            // combined delegate was built from a stale list.
            do
            {
                handler2 = comparand;
                EventHandler handler3 = (EventHandler)Delegate.Combine(handler2, value);
                comparand = Interlocked.CompareExchange<EventHandler>(ref this.changed, handler3, handler2);
            }
            while (comparand != handler2);
        }
        remove
        {
            EventHandler handler2;
            EventHandler comparand = this.changed;
            do
            {
                handler2 = comparand;
                EventHandler handler3 = (EventHandler)Delegate.Remove(handler2, value);
                comparand = Interlocked.CompareExchange<EventHandler>(ref this.changed, handler3, handler2);
            }
            while (comparand != handler2);
        }
    }
    public bool HasAdvancedQuickInfo
    {
        get { return hasAdvancedQuickInfo; }
        private set { hasAdvancedQuickInfo = value; }
    }
    /// <summary>
    /// Reports and records whether the language's parser, cast to CppParser, accepts
    /// AdvancedQuickInfoRequest through b_2. It returns false when Language, o2 or the parser is
    /// missing, or when the parser is not a CppParser. Once true, HasAdvancedQuickInfo stays true
    /// for this source.
    /// </summary>
    public bool TryEnableQuickInfo()
    {
        var p = Language?.o2?.Parser as CppParser;
        if (p != null && p.b_2<AdvancedQuickInfoRequest>()) { HasAdvancedQuickInfo = true; return true; } else return false;
    }
    public readonly ScopeStack ColorState = new ScopeStack();
    private BraceMatch braceMatch;
    public VSConstants.VSStd97CmdID CommandId;
    /// <summary>
    /// The constructor subscribes to host.Reset so the markers can be rebuilt. It registers the
    /// TrackingOption service with the buffer's registry, which may be absent, and then reads the
    /// base class's HiddenRegionCookie.
    /// </summary>
    public CppSource(CppLanguageService2 languageService, IVsTextLines textLines, Microsoft.VisualStudio.Package.Colorizer colorizer, CommentInfo commentInfo, SourceFile host) : base(languageService, textLines, colorizer)
    {
        CommentFormat = commentInfo;
        this.Host = host;
        host.Reset += OnHostReset;
        FilePath = GetFilePath();
        AttachMarkers();
        serviceRegistry = ServiceRegistry.FromTextLines(textLines);
        serviceRegistry?.RegisterService<TrackingOption>(host?.Extension?.u_2);
        try
        {
            // Reads the base class's private static cookie by reflection so that regions added
            // here use the same client value as the base implementation. If the field is not found
            // or the conversion fails, the catch falls back to 25.
            object r = typeof(Source).GetField("HiddenRegionCookie", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
            HiddenRegionCookie = Convert.ToUInt32(r);
        }
        catch { HiddenRegionCookie = 25;  }
    }

    /// <summary>
    /// On a host reset the old markers are dropped before AttachMarkers runs, because AttachMarkers
    /// returns early while markers is still set.
    /// </summary>
    private void OnHostReset(object sender, EventArgs e)
    {
        markers = null;
        AttachMarkers();
    }

    QuickActionMarkers markers;
    internal SnippetViewFilter.ExpansionAction pendingReplacement;

    internal ParseTiming timing;
    internal DateTime lastChangeTime;
    private ServiceRegistry serviceRegistry;
    private readonly bool legacyEnabled;
    internal ICompletionState completionSession;
    private TokenScanner tokenScanner;

    /// <summary>
    /// Collapses only those hidden regions, among the ones tagged with HiddenRegionCookie, whose
    /// spans were recorded as definitions. All state changes happen inside one CompoundAction named
    /// CollapseToDefinitions.
    /// </summary>
    public void CollapseDefinitions()
    {
        IVsEnumHiddenRegions ppEnum;
        IVsHiddenTextSession hiddenTextSession = base.GetHiddenTextSession();
        TextSpan[] ptsSpan = new TextSpan[] { base.GetDocumentSpan()};
        ErrorHandler.ThrowOnFailure(hiddenTextSession.EnumHiddenRegions((uint)1, this.HiddenRegionCookie, ptsSpan, out ppEnum));
        IVsHiddenRegion[] rgelt = new IVsHiddenRegion[1];
        uint pceltFetched;
        using (new CompoundAction(this, "CollapseToDefinitions"))
        {
            // Fetches one region at a time and stops when Next fails or returns nothing.
            while ((ppEnum.Next(1, rgelt, out pceltFetched) == 0) && (pceltFetched == 1))
            {
                uint state;
                TextSpan[] pSpan = new TextSpan[] { new TextSpan() };
                rgelt[0].GetState(out state);
                // Bit 1 is the same bit ApplyHiddenRegions sets when region.f is false. Regions
                // that already have it clear are left alone.
                if ((state & 1) == 1)
                {
                    ErrorHandler.ThrowOnFailure(rgelt[0].GetSpan(pSpan));
                    // TextSpan is a struct, so this lookup needs an exact match on all four
                    // coordinates with a span stored by ApplyHiddenRegions or AddHiddenRegions.
                    if (this.definitionSpans.Contains(pSpan[0]))
                    {
                        // Clears bit 1 and keeps the other state bits.
                        state ^= 1;
                        ErrorHandler.ThrowOnFailure(rgelt[0].SetState(state, 0));
                    }
                }
            }
        }
    }

    public override string GetFilePath()
    {
        return Language?.y1(base.GetTextLines());
    }

    /// <summary>
    /// Re-registers TrackingOption on every call, including settings changes, but creates and
    /// attaches QuickActionMarkers only when none exist. A second call therefore does not replace
    /// existing markers.
    /// </summary>
    private void AttachMarkers()
    {
        serviceRegistry?.RegisterService<TrackingOption>(Host?.Extension?.u_2);
        if (markers != null)
            return;
        var preferences = Host?.Extension?.i_2;
        markers = new QuickActionMarkers(base.GetTextLines());
        markers?.Attach(preferences);
    }
    public override CommentInfo GetCommentFormat()
    {
        return this.CommentFormat;
    }

    private void ExcludeTrailingLineBreak(ref TextSpan span)
    {
        if (span.iEndIndex == 0 && span.iEndLine > span.iStartLine)
        {
            try
            {
                // If GetLineLength throws, the decremented iEndLine is kept without an adjusted
                // index.
                span.iEndLine--;
                span.iEndIndex = GetLineLength(span.iEndLine);
            }
            catch
            {  }
        }
    }
    /// <summary>
    /// The extension gets the first chance to comment the span and may change it through ref. Only
    /// when it declines, or no extension exists, is the span trimmed and the base implementation
    /// used.
    /// </summary>
    public override TextSpan CommentSpan(TextSpan span)
    {
        if (Host?.Extension?.f1(GetViewContext(null), ref span, true) ?? false)
            return span;
        ExcludeTrailingLineBreak(ref span);
        return base.CommentSpan(span);
    }

    public override TextSpan UncommentSpan(TextSpan span)
    {
        // The snapshot is taken before f1 can change span through ref, and that pre-call snapshot
        // is what xs2.i receives when the extension handles the uncomment.
        var snapshot = xs2.h(span);
        if (Host?.Extension?.f1(GetViewContext(null), ref span, false) ?? false)
            return xs2.i(snapshot);
        ExcludeTrailingLineBreak(ref span);
        return base.UncommentSpan(span);
    }


    /// <summary>
    /// ASCII-only identifier test: digits, Latin letters and underscore. Letters with accents and
    /// other non-ASCII characters count as non-word characters.
    /// </summary>
    internal static bool IsWordChar(char ch)
    {
        if (((ch >= '0') && (ch <= '9')) || ((((ch >= 'a') && (ch <= 'z')) || ((ch >= 'A') && (ch <= 'Z'))) || (ch == '_')))
        {
            return true;
        }
        return false;
    }
    /// <summary>
    /// For member-select and completion reasons, it records where a word starts so that a later
    /// request one column to the right can still count as a word start. Any other reason leaves the
    /// remembered position unchanged.
    /// </summary>
    public override AuthoringSink CreateAuthoringSink(ParseReason reason, int line, int col)
    {
        if (reason == ParseReason.Goto)
            Language?.o2?.DebugLogger?.a_2("Preparing for GoTo parsing", 0);
        var wordStart = false;
        switch (reason)
        {
            case ParseReason.MemberSelect:
            case ParseReason.MemberSelectAndHighlightBraces:
            case ParseReason.CompleteWord:
            case ParseReason.DisplayMemberList:
                // strict is false only for MemberSelectAndHighlightBraces, the one reason that may
                // use the relaxed single-typed-character rule in IsWordStart.
                wordStart = IsWordStart(line, col, reason != ParseReason.MemberSelectAndHighlightBraces);
                if (wordStart)
                {
                    lastWordStartLine = line;
                    lastWordStartColumn = col;
                }
                else
                    lastWordStartLine = lastWordStartColumn = -1;
                break;
        }
        return new ParseSink(this, reason, line, col, Language.Preferences.MaxErrorMessages, wordStart);
    }

    /// <summary>
    /// Decides whether col begins an identifier. It returns true when col is 0 on a word character,
    /// or when the character before col is not a word character. Example: in "p-&gt;ab" at col 3,
    /// text[2] is '&gt;', so the result is true.
    /// </summary>
    internal bool IsWordStart(int line, int col, bool strict)
    {
        var ok = false;
        string text = null;
        try
        {
            text = GetLine(line);
            if (text != null && col < text.Length)
            {
                if (col == 0 && IsWordChar(text[col]))
                    ok = true;
                else if (col > 0 && !IsWordChar(text[col - 1]))
                    ok = true;
                else if (col >= 1 && (col < text.Length) && (this.lastTypedChar == text[col - 1]) && (!strict && IsWordChar(text[col])) && ((col < 2) || !IsWordChar(text[col - 2])))
                    ok = true;
            }
            // Carry-over rule: while a character is being typed, a position one column past the
            // last recorded word start on the same line still counts as a word start.
            if (!ok && lastWordStartLine == line && lastWordStartColumn == col - 1 && lastWordStartColumn != -1 && this.lastTypedChar != 0)
                ok = true;
            if (!ok)
                Language?.o2?.DebugLogger.a_2($"Creating non-word-start authoring sink (text=\"{text}\", col={col}, lastLine={lastWordStartLine}, lastCol={lastWordStartColumn}, ch={(int)this.lastTypedChar})", 0);
        }
        catch (Exception e)
        {
            Language?.o2?.DebugLogger.d_2(e, "Failed to determine start-of-word status", 0);
        }
        return ok;
    }
    /// <summary>
    /// Exact spans of hidden regions marked as definitions (region.c). The set is cleared and
    /// refilled each time a new set of regions is applied.
    /// </summary>
    private HashSet<TextSpan> definitionSpans = new HashSet<TextSpan>();


    /// <summary>
    /// The active parser is cleared first so pending work sees null. Markers are detached before
    /// the base dispose, and Changed subscribers are told last.
    /// </summary>
    public override void Dispose()
    {
        Interlocked.Exchange<MethodTipResult>(ref this.ActiveParser, null);
        if (markers != null)
        {
            markers.Detach();
            markers = null;
        }
        base.Dispose();
        changed?.Invoke(this, EventArgs.Empty);
    }
    public ISessionState SessionState
    {
        get { return sessionState; }
        set { sessionState = value; }
    }

    private int lastWordStartLine = -1;

    private int lastWordStartColumn = -1;

    private ISessionState sessionState;

    public TextLineChange[] LastLineChanges
    {
        get
        {
            return this.lastLineChanges;
        }
        private set
        {
            this.lastLineChanges = value;
        }
    }

    public bool IsCommandBlocked
    {
        get { return false; }
    }

    /// <summary>
    /// Records the change and forwards the first TextLineChange to the extension as a ChangeRange.
    /// Later entries in the array are stored in LastLineChanges but are not forwarded.
    /// </summary>
    public override void OnChangeLineText(TextLineChange[] changes, int last)
    {
        base.OnChangeLineText(changes, last);
        uint pdwReadOnly;
        // Skips recording when the buffer state flags can be read, bit 4 is clear, and the only
        // change starts at 0,0 with an old end of 0,0, an insertion at the very start that
        // replaced nothing. In that case LastLineChanges and lastChangeTime are left unchanged.
        if (ErrorHandler.Succeeded(base.GetTextLines().GetStateFlags(out pdwReadOnly)) && (((pdwReadOnly & 4) == 0) && ((changes != null) && ((changes.Length == 1) && ((((changes[0].iStartIndex == 0) && (changes[0].iStartLine == 0)) && (changes[0].iOldEndIndex == 0)) && (changes[0].iOldEndLine == 0))))))
        {
            return;
        }
        this.LastLineChanges = changes;
        if ((changes != null) && (changes.Length != 0))
        {
            var handler = this.Host.Extension;
            // The three coordinates give the change's start, its old end and its new end, so the
            // extension can map old positions to new ones.
            SourceCoordinates start = new SourceCoordinates(changes[0].iStartLine, changes[0].iStartIndex);
            SourceCoordinates oldEnd = new SourceCoordinates(changes[0].iOldEndLine, changes[0].iOldEndIndex);
            SourceCoordinates end = new SourceCoordinates(changes[0].iNewEndLine, changes[0].iNewEndIndex);
            ChangeRange change = new ChangeRange(start, oldEnd, end);
            var editor = this.GetViewContext(null);
            handler?.f_2(editor, editor?.GetUndoUnit(), change);
        }
        // Updated for every change that is not skipped, including a null or empty changes array.
        lastChangeTime = DateTime.Now;
    }
    /// <summary>
    /// The created set is kept in completionSet so that Completion and IsCompletionSessionActive2
    /// can inspect it later.
    /// </summary>
    public override CompletionSet CreateCompletionSet()
    {
        if (Language.o2.SupportsExtendedCompletionInterfaces)
            return completionSet = new SuggestionCompletionSet(Language.GetImageList(), this);
        return completionSet = base.CreateCompletionSet();
    }

    internal TextViewEditor GetViewContext(IVsTextView view)
    {
        return this.Host.viewTracker.b(view);
    }
    /// <summary>
    /// The extension sees each keystroke before the base class handles it. Backspace, Tab and
    /// Return are passed as control characters 8, 9 and 10, and other commands are not forwarded.
    /// </summary>
    public override void OnCommand(IVsTextView view, VSConstants.VSStd2KCmdID command, char ch)
    {
        var collector = Host.Extension;
        if (command == VSConstants.VSStd2KCmdID.TYPECHAR)
            collector?.d_2(GetViewContext(view), ch);
        else if (command == VSConstants.VSStd2KCmdID.BACKSPACE)
            collector?.d_2(GetViewContext(view), (char)8);
        else if (command == VSConstants.VSStd2KCmdID.TAB)
            collector?.d_2(GetViewContext(view), (char)9);
        else if (command == VSConstants.VSStd2KCmdID.RETURN)
            collector?.d_2(GetViewContext(view), (char)10);
        try
        {
            if (command == VSConstants.VSStd2KCmdID.TYPECHAR)
            {
                if (IsCommandBlocked)
                    return;
                // lastTypedChar is set only while base.OnCommand runs. IsWordStart and MethodTip
                // see the typed character during this synchronous handling, and the finally block
                // resets it to '\0' even if the base call throws.
                this.lastTypedChar = ch;
            }
            base.OnCommand(view, command, ch);
        }
        finally
        {
            this.lastTypedChar = '\0';
        }
    }

    /// <summary>
    /// A member-select request is ignored while a SuggestionCompletionSet is displayed and not yet
    /// committed, so the open list is not replaced mid-selection. The language's ShouldCancelParse
    /// can also veto any reason.
    /// </summary>
    public override void Completion(IVsTextView textView, TokenInfo info, ParseReason reason)
    {
        if ((reason == ParseReason.MemberSelectAndHighlightBraces) || (reason == ParseReason.MemberSelect))
        {
            CompletionSet set = this.completionSet;
            if ((set != null) && set.IsDisplayed)
            {
                SuggestionCompletionSet set2 = this.completionSet as SuggestionCompletionSet;
                if ((set2 != null) && !set2.Committed)
                {
                    return;
                }
            }
        }
        if (Language?.o2?.ShouldCancelParse(reason) ?? false)
            return;
        base.Completion(textView, info, reason);
    }

    /// <summary>
    /// Returns the colorizer state at the start of the line. It returns 0 when the buffer does not
    /// expose IVsTextColorState or the call fails.
    /// </summary>
    public int GetLineColorState(int line)
    {
        IVsTextColorState textLines = base.GetTextLines() as IVsTextColorState;
        if (textLines == null)
        {
            return 0;
        }
        int pdwState;
        if (ErrorHandler.Failed(textLines.GetColorStateAtStartOfLine(line, out pdwState)))
        {
            return 0;
        }
        return pdwState;
    }
    /// <summary>
    /// Keeps the created MethodData so that OnMethodTipParsed can refresh or close the same tip
    /// window.
    /// </summary>
    public override MethodData CreateMethodData()
    {
        return (this.methodData = base.CreateMethodData());
    }
    /// <summary>
    /// A result is used only if the buffer has not changed since the request (Timestamp equals
    /// ChangeCount). A stale result closes any displayed tip instead of showing outdated overloads.
    /// </summary>
    private void OnMethodTipParsed(ParseRequest req)
    {
        try
        {
            if ((req.Timestamp == base.ChangeCount) && (this.methodData != null))
            {
                var methods = req.Scope.GetMethods(req.Line, req.Col, null) as MethodOverloadList;
                // An empty or missing overload list dismisses the completor rather than showing an
                // empty tip.
                if ((methods != null) && (methods.GetCount() > 0))
                {
                    var data = LineTextHelper.b(methods.options.a);
                    this.methodData.Refresh(req.View, (Methods)methods, methods.ContextId, data);
                }
                else
                {
                    base.DismissCompletor();
                }
            }
            else if ((this.methodData != null) && this.methodData.IsDisplayed)
            {
                this.methodData.Close();
            }
        }
        catch
        {      
        }
    }
    /// <summary>
    /// Invokes the base class's BeginParse overload that takes line, index, TokenInfo, reason, view
    /// and callback, found by reflection with public and non-public instance binding. An exception
    /// from the target comes back wrapped in TargetInvocationException.
    /// </summary>
    internal void StartParse(int line, int idx, TokenInfo info, ParseReason reason, IVsTextView view, ParseResultHandler callback)
    {
        Type[] types = new Type[] { typeof(int), typeof(int), typeof(TokenInfo), typeof(ParseReason), typeof(IVsTextView), typeof(ParseResultHandler) };
        typeof(Source).GetMethod("BeginParse", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance, null, types, new ParameterModifier[0]).Invoke(this, new object[] { line, idx, info, reason, view, callback });
    }
    /// <summary>
    /// No method tip is requested while an identifier character is being typed. Outside OnCommand
    /// lastTypedChar is '\0', which is not a word character, so the tip is requested.
    /// </summary>
    public override void MethodTip(IVsTextView textView, int line, int index, TokenInfo info)
    {
        if (IsWordChar(this.lastTypedChar))
            return;
        this.StartParse(line, index, info, ParseReason.MethodTip, textView, new ParseResultHandler(this.OnMethodTipParsed));
    }

    /// <summary>
    /// When the extension's c_2 is set, the cached result is redrawn at once if it belongs to the
    /// same token start and line, and a fresh HighlightBraces parse is started whose callback
    /// replaces the cache.
    /// </summary>
    public override void MatchBraces(IVsTextView textView, int line, int index, TokenInfo info)
    {
        if (this.Host.Extension != null && this.Host.Extension.c_2)
        {
            var braceHighlightingResults = braceMatch;
            if ((braceHighlightingResults != null) && (braceHighlightingResults.Token != null) && (info != null)
                    && (braceHighlightingResults.Token.StartIndex == info.StartIndex) && (braceHighlightingResults.Line == line) && (braceHighlightingResults.Spans != null))
            {
                textView.HighlightMatchingBrace((uint)(int)Language.Preferences.HighlightMatchingBraceFlags, (uint)braceHighlightingResults.Spans.Length, braceHighlightingResults.Spans);
            }
            this.StartParse(line, index, info, ParseReason.HighlightBraces, textView, new ParseResultHandler(OnBraceMatchParsed));
        }
        else
            base.MatchBraces(textView, line, index, info);
    }
    public QuickActionMarkers Outliner
    {
        get { return markers; }
    }

    /// <summary>
    /// Caches the brace spans with the token and line that produced them and highlights them, but
    /// only for a current buffer (Timestamp equals ChangeCount) and a ParseSink that queued at
    /// least one span.
    /// </summary>
    private void OnBraceMatchParsed(ParseRequest req)
    {
        try
        {
            if ((Language != null) && (req.Timestamp == base.ChangeCount) && ((req.Sink is ParseSink) && ((req.Sink as ParseSink).Spans != null)))
            {
                TextSpan[] spanArray = (req.Sink as ParseSink).Spans.ToArray();
                braceMatch = new BraceMatch();
                braceMatch.Spans = spanArray;
                braceMatch.Token = req.TokenInfo;
                braceMatch.Line = req.Line;
                ErrorHandler.ThrowOnFailure(req.View.HighlightMatchingBrace((uint)(int)Language.Preferences.HighlightMatchingBraceFlags, (uint)spanArray.Length, spanArray));
            }
        }
        catch  { }
    }
    /// <summary>
    /// Joins the parts with colons. Example: ("a.cpp", 3, 7, "msg") gives "a.cpp:3:7:msg".
    /// </summary>
    private static string FormatLocation(string file, int line, int column, string text)
    {
        return string.Format("{0}:{1}:{2}:{3}", new object[] { file, line, column, text });
    }
    /// <summary>
    /// Completion handler for Check parses. It always records LastParseTime and passes the request
    /// to Language.OnParseComplete, unless Language is null or an earlier step throws.
    /// </summary>
    private void OnBackgroundParseComplete(ParseRequest req)
    {
        try
        {
            if (Language == null)
                return;
            base.LastParseTime = req.Timestamp;
            // When the sink carries Regions, that result wins, and the hidden regions, r.d data
            // and r.e descriptors are applied whether or not the buffer changed since the request.
            var r = (req.Sink as ParseSink)?.Regions?.a(new ParseContextBinding(this, req.View));
            if (r != null)
            {
                SetHiddenRegions(r.b);
                if (r.d != null)
                    Language.a2(r.d, GetFilePath(), r.a);
                if (r.e != null)
                    this.ApplyHiddenRegions(r.e);
                // r.c forces the whole buffer to be recolorized (-1,-1) and brace matching to
                // rerun at the caret, so highlighting reflects the new result.
                if (r.c)
                {
                    req.View.GetBuffer(out var tl);
                    (tl as IVsTextColorState)?.ReColorizeLines(-1, -1);
                    try
                    {
                        if (ErrorHandler.Succeeded(req.View.GetCaretPos(out var line, out var column)))
                            this.MatchBraces(req.View, line, column, this.GetTokenInfo(line, column));
                    }
                    catch { }
                }
            }
            else if (req.Timestamp == base.ChangeCount)
            {
                if (Language?.i != null)
                {
                    if (req.Sink is ParseSink s)
                        this.SetHiddenRegions(s.HiddenRegions);
                    if (req.Sink.ProcessHiddenRegions)
                    {
                        // The base sink's hidden-region list is private, so it is read by
                        // reflection and handed to the base ProcessHiddenRegions, which takes an
                        // ArrayList. If the field is missing, this step is skipped.
                        var field = typeof(AuthoringSink).GetField("hiddenRegions", BindingFlags.Instance | BindingFlags.NonPublic);
                        if (field != null)
                        {
                            var regions = field.GetValue(req.Sink);
                            if (regions is ArrayList al)
                                ProcessHiddenRegions(al);
                        }
                    }
                }
            }
            Language.OnParseComplete(req);
        }
        catch  { }
    }
    /// <summary>
    /// Background parse entry point. It runs only when the last active view shows this buffer, and
    /// it clears IsDirty before the request goes out.
    /// </summary>
    public override void BeginParse()
    {
        var view = Language.LastActiveTextView;
        if (view == null)
            return;
        if (ErrorHandler.Failed(view.GetBuffer(out var tl)) || (tl != GetTextLines()))
            return;
        IsDirty = false;
        if (Language?.o2?.SupportsSecondaryParsingThread == true)
        {
            var rq = Language.CreateParseRequest(this, 0, 0, new TokenInfo(), GetText(), GetFilePath(), ParseReason.Check, view);
            // Stamping the request with the current ChangeCount lets OnBackgroundParseComplete
            // tell whether the buffer changed meanwhile.
            rq.Timestamp = ChangeCount;
            Language.y(rq, OnBackgroundParseComplete);
        }
        else
            StartParse(0, 0, new TokenInfo(), ParseReason.Check, view, new ParseResultHandler(this.OnBackgroundParseComplete));
    }

    /// <summary>
    /// Reformatting is delegated to the extension's edits when an extension exists. Each edit is
    /// queued on mgr, and edits that fall past the buffer's last line are moved to the end of that
    /// line.
    /// </summary>
    public override void ReformatSpan(EditArray mgr, TextSpan span)
    {
        var handler = this.Host.Extension;
        if (handler != null)
        {
            ErrorHandler.ThrowOnFailure(mgr.TextView.GetBuffer(out var textLines));
            ErrorHandler.ThrowOnFailure(textLines.GetLineCount(out var lineCount));
            SourceRange? selection;
            foreach (var edit in handler.g_2(this.GetViewContext(mgr.TextView), VsTextLinesExtensions.ToSourceRange(span), ParseMode.Reformat, out selection).EnsureNotNull())
            {
                var editSpan = VsTextLinesExtensions.ToTextSpan(edit.c);
                string newText = edit.b;
                // An edit past the last line is moved to the end of the last line, with that
                // line's ending put in front of the new text; an empty buffer skips it.
                if (editSpan.iStartLine >= lineCount || editSpan.iEndLine >= lineCount)
                {
                    if (lineCount == 0)
                        continue;
                    var lastLine = LineTextHelper.a(textLines, lineCount - 1);
                    ErrorHandler.ThrowOnFailure(textLines.GetLengthOfLine(lineCount - 1, out var lastLineLength));
                    editSpan.iStartLine = lineCount - 1;
                    editSpan.iStartIndex = lastLineLength;
                    editSpan.iEndLine = lineCount - 1;
                    editSpan.iEndIndex = lastLineLength;
                    newText = lastLine + newText;
                }
                mgr.Add(new EditSpan(editSpan, newText));
            }
            // Only when the extension returns a selection are the queued edits applied here, so
            // that the selection can be set on the edited text. Otherwise mgr keeps the edits for
            // its caller to apply.
            if (selection != null)
            {
                var view = mgr.TextView;
                mgr.ApplyEdits();
                SelectRange(view, selection.Value);
            }
        }
        else
            base.ReformatSpan(mgr, span);
    }
    /// <summary>
    /// Invalid ranges are ignored. The selection runs from the inclusive start to the exclusive
    /// end.
    /// </summary>
    public static void SelectRange(IVsTextView view, SourceRange range)
    {
        if (range.IsValid)
            view.SetSelection(range.InclusiveStart.Line, range.InclusiveStart.CharOffset, range.ExclusiveEnd.Line, range.ExclusiveEnd.CharOffset);
    }
    /// <summary>
    /// Replaces the leading spaces and tabs of the caret line with the indent the extension returns
    /// and can insert extraLine above it. It returns false when there is no extension or no indent
    /// to apply.
    /// </summary>
    public bool ApplyAutoIndent(IVsTextView view)
    {
        int line;
        int column;
        ErrorHandler.ThrowOnFailure(view.GetCaretPos(out line, out column));
        string extraLine;
        var handler = Host.Extension;
        if (handler == null)
            return false;
        string indent = handler.b1(GetViewContext(view), line, out extraLine);
        if (indent == null)
            return false;

        string lineText = GetLine(line);
        int length = 0;
        // Counts the leading whitespace. Example: "\t  x" gives length 3, so those 3 characters
        // are replaced when the indent differs.
        while (length < lineText.Length)
        {
            if ((lineText[length] != ' ') && (lineText[length] != '\t'))
            {
                break;
            }
            length++;
        }
        if (indent != lineText.Substring(0, length))
        {
            view.ReplaceTextOnLine(line, 0, length, indent, indent.Length);
        }
        // Moves the caret to the end of the indent only if it sat inside the indent and no extra
        // line follows. Example: column 1 with indent "    " moves it to column 4.
        if ((column < indent.Length) && (extraLine == null))
        {
            view.SetCaretPos(line, indent.Length);
        }
        IVsTextLines ppTextLines;
        // extraLine is inserted at the start of the caret line, followed by the newline of the
        // line above, so it becomes its own line. The caret then goes to its end. This requires
        // line > 0.
        if (((extraLine != null) && (line > 0)) && ErrorHandler.Succeeded(view.GetBuffer(out ppTextLines)))
        {
            string bstr = extraLine + base.GetNewLine(line - 1);
            TextSpan[] pSpanArray = new TextSpan[] { new TextSpan() };
            // ReplaceLines takes a BSTR pointer, so the text is marshalled by hand and freed in
            // finally even if the call fails.
            IntPtr ptr = Marshal.StringToBSTR(bstr);
            try
            {
                ppTextLines.ReplaceLines(line, 0, line, 0, ptr, bstr.Length, pSpanArray);
            }
            finally
            {
                Marshal.FreeBSTR(ptr);
            }
            view.SetCaretPos(line, extraLine.Length);
        }
        return true;
    }

    public void OnSettingsChanged(IMarkerProvider provider)
    {
        AttachMarkers();
    }

    /// <summary>
    /// A null array is treated as empty. The regions are stored on the host and passed to
    /// Language.i together with this buffer.
    /// </summary>
    public void SetHiddenRegions(RegionData[] regions)
    {
        if (regions == null)
            regions = new RegionData[0];
        this.Host.bufferListeners = regions;
        Language?.i?.i(regions, this.GetTextLines());
    }
    public override void OnHiddenRegionChange(IVsHiddenRegion region, HIDDEN_REGION_EVENT evt, int bufferModified)
    {
        base.OnHiddenRegionChange(region, evt, bufferModified);
    }

    /// <summary>
    /// Builds a throwaway AuthoringSink only to reuse the base ProcessHiddenRegions path. Regions
    /// with region.f set start in state 0, the others in state 1, all tagged with
    /// HiddenRegionCookie.
    /// </summary>
    public void ApplyHiddenRegions(IEnumerable<HiddenRegionDescriptor> regions)
    {
        var sink = new AuthoringSink(ParseReason.Check, 0, 0, 0)
        {
            ProcessHiddenRegions = true
        };
        definitionSpans.Clear();
        foreach (var region in regions.EnsureNotNull())
        {
            sink.AddHiddenRegion(new NewHiddenRegion()
            {
                dwBehavior = 0,
                dwState = (uint)(region.f ? 0 : 1),
                iType = 1,
                pszBanner = region.g,
                tsHiddenText = VsTextLinesExtensions.ToTextSpan(region.e),
                dwClient = HiddenRegionCookie
            });
            // Only regions flagged c are remembered, and CollapseDefinitions collapses only those.
            if (region.c)
                definitionSpans.Add(VsTextLinesExtensions.ToTextSpan(region.e));
        }
        var field = typeof(AuthoringSink).GetField("hiddenRegions", BindingFlags.Instance | BindingFlags.NonPublic);
        if (field != null)
        {
            var hiddenRegions = field.GetValue(sink);
            if (hiddenRegions is ArrayList al)
                ProcessHiddenRegions(al);
        }
    }

    /// <summary>
    /// Absolute character offsets into the buffer text: Start is inclusive and End is exclusive,
    /// taken from the token's start and end indexes.
    /// </summary>
    public struct OffsetRange
    {
        public int Start;
        public int End;
    }

    /// <summary>
    /// Converts a buffer offset to a line and column, finds the token there and returns its
    /// absolute range. Example: a line starting at offset 120 and a token at columns 4 to 9 give
    /// Start 124 and End 129. It throws when no text view has been active.
    /// </summary>
    public ParseRequest CreateParseRequestAt(int position, out OffsetRange range)
    {
        this.GetLineIndexOfPosition(position, out var line, out var col);
        int lineStart = this.GetPositionOfLineIndex(line, 0);
        var tokenInfo = GetTokenInfo(line, col);
        range = new OffsetRange() { Start = lineStart + tokenInfo.StartIndex, End = lineStart + tokenInfo.EndIndex };
        var view = Language.LastActiveTextView;
        if (view == null)
            throw new Exception("Last known active text view not defined");
        return Language.CreateParseRequest(this, line, col, tokenInfo, this.GetText(), GetFilePath(), ParseReason.Goto, view);
    }

    /// <summary>
    /// Runs a Goto parse synchronously on the calling thread and throws if the result is not a
    /// GoToAuthoringScope.
    /// </summary>
    public GoToAuthoringScope ParseAt(int position)
    {
        var req = this.CreateParseRequestAt(position, out var range);
        var scope = this.Language.ParseSource(req) as GoToAuthoringScope;
        if (scope == null)
            throw new Exception("Source parse failed");
        return scope;
    }
    [Obsolete("Use 'IsCompletionSessionActive()' instead", true)]
    public bool IsLegacyEnabled
    {
        get { return this.legacyEnabled; }
    }

    /// <summary>
    /// A completion session counts as active if the base completor is active, if a
    /// SuggestionCompletionSet has an ActiveSession, or if completionSession reports IsActive,
    /// checked in that order.
    /// </summary>
    public bool IsCompletionSessionActive2()
    {
        if (base.IsCompletorActive)
            return true;
        if ((this.completionSet as SuggestionCompletionSet)?.ActiveSession != null)
            return true;
        return this.completionSession?.IsActive ?? false;
    }
    /// <summary>
    /// Also counts a pending SessionState as busy. A null SessionState counts as not pending.
    /// </summary>
    public bool IsAnySessionActive()
    {
        if (IsCompletionSessionActive2())
            return true;
        if (SessionState?.IsPending == true)
            return true;
        return false;
    }

    /// <summary>
    /// Records an insert-snippet action for the given range, to run after command execution.
    /// Nothing is inserted here.
    /// </summary>
    public void SetPendingReplacement(string snippetXml, SourceRange range)
    {
        this.pendingReplacement = new SnippetViewFilter.InsertSnippetAction()
        {
            SnippetXml = snippetXml,
            Span = VsTextLinesExtensions.ToTextSpan(range),
            Timing = SnippetViewFilter.ActionTiming.PostExecution
        };
    }

    public void OnHiddenRegionsChanged(CommandData data)
    {
    }

    /// <summary>
    /// Per-parse sink that collects brace spans, hidden regions and the Regions check result for
    /// the completion callbacks. IsWordStartSink holds the decision made in CreateAuthoringSink.
    /// </summary>
    public class ParseSink : AuthoringSink
    {
        public readonly CppSource Owner;
        internal RegionData[] HiddenRegions;
        internal List<TextSpan> Spans;
        public readonly bool IsWordStartSink;
        internal CheckResult Regions;

        public ParseSink(CppSource owner, ParseReason reason, int line, int col, int maxErrors, bool isWordStart) : base(reason, line, col, maxErrors)
        {
            this.Owner = owner;
            this.IsWordStartSink = isWordStart;
        }
        /// <summary>
        /// Null or empty input is ignored. The spans are added inside the delegate passed to the
        /// service locator's u, not on the calling thread, so Spans may still be null when a caller
        /// reads it.
        /// </summary>
        public void QueueSpans(TextSpan[] spans)
        {
            if ((spans?.Length ?? 0) == 0)
                return;
            ExtensionHost.ServiceLocator.p1().u(delegate
            {
                try
                {
                    foreach (var span in spans)
                    {
                        // Spans that TextSpanHelper.ValidSpan rejects for the owner buffer are
                        // dropped. Spans is created only when the first valid span arrives.
                        if (TextSpanHelper.ValidSpan(this.Owner, span))
                        {
                            if (this.Spans == null)
                                this.Spans = new List<TextSpan>();
                            this.Spans.Add(span);
                        }
                    }
                }
                catch { }
            });
        }

        internal void SetRegions(RegionData[] regions)
        {
            this.HiddenRegions = regions;
        }
        /// <summary>
        /// Same conversion as CppSource.ApplyHiddenRegions, but regions are added to this sink. A
        /// null list returns before the owner's definitionSpans is cleared, so the previous
        /// definitions stay.
        /// </summary>
        public void AddHiddenRegions(List<HiddenRegionDescriptor> regions)
        {
            try
            {
                if (regions == null)
                    return;
                this.Owner.definitionSpans.Clear();
                foreach (var region in regions)
                {
                    // Turning on ProcessHiddenRegions inside the loop means an empty list leaves
                    // the flag unchanged.
                    base.ProcessHiddenRegions = true;
                    base.AddHiddenRegion(new NewHiddenRegion()
                    {
                        dwBehavior = 0,
                        dwState = (uint)(region.f ? 0 : 1),
                        iType = 1,
                        pszBanner = region.g,
                        tsHiddenText = VsTextLinesExtensions.ToTextSpan(region.e),
                        dwClient = this.Owner.HiddenRegionCookie
                    });
                    if (region.c)
                        this.Owner.definitionSpans?.Add(VsTextLinesExtensions.ToTextSpan(region.e));
                }
            }
            catch
            {  }
        }
    }

    public interface ICompletionState
    {
        bool IsActive { get; }
    }

    /// <summary>
    /// Last brace-match result, with the token and line it was computed for, so that MatchBraces
    /// can redraw it without waiting for a parse.
    /// </summary>
    private class BraceMatch
    {
        public TextSpan[] Spans;
        public TokenInfo Token;
        public int Line;
    }

    public interface ISessionState
    {
        bool IsPending { get; }
        void SetBusy(bool busy);
        IValueSource GetState2(int index);
    }

    public interface IValueSource
    {
        object GetValue2();
    }

    /// <summary>
    /// Two timestamps: ElapsedMilliseconds is End minus Start, and SinceLastChange is the time from
    /// End to now, both in milliseconds.
    /// </summary>
    internal class ParseTiming
    {
        public DateTime Start;
        public DateTime End;
        public double ElapsedMilliseconds
        {
            get { return (this.End - this.Start).TotalMilliseconds; }
        }

        public double SinceLastChange
        {
            get
            {
                return (DateTime.Now - this.End).TotalMilliseconds;
            }
        }
    }

    /// <summary>
    /// Callback object that carries the source and view to the Regions result. The view context is
    /// resolved once in the constructor through the owner's GetViewContext.
    /// </summary>
    private class ParseContextBinding : ParseCallback
    {
        private readonly CppSource owner;
        private IVsTextView view;

        public ParseContext Context { get { return context; } }
        private readonly ParseContext context;
        public ParseContextBinding(CppSource owner, IVsTextView view)
        {
            this.owner = owner;
            this.view = view;
            this.context = owner.GetViewContext(view);
        }
    }
}
