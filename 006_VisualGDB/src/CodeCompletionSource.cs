/*
 * Supplies editor code completion through the Visual Studio async completion API, with one object
 * acting as completion source, item manager and commit manager. InitializeCompletion decides
 * whether a session applies and which span it covers. GetCompletionContextAsync sends a
 * code-complete request to the language's parser, wraps the result in a SuggestionSession and
 * attaches a CompletionSession to the editor session's property bag. UpdateCompletionListAsync,
 * GetDescriptionAsync, ShouldCommitCompletion and TryCommit find that attached state through
 * CompletionSession.GetSession. If nothing was attached, they return null, empty text, false or a
 * cancelled commit. Item entries are tied back to parser suggestions by an index stored under
 * itemIndexKey.
 */
using CppProjectEngine.Interfaces;
using Microsoft.VisualStudio.Core.Imaging;
using Microsoft.VisualStudio.Editor;
using Microsoft.VisualStudio.Imaging;
using Microsoft.VisualStudio.Imaging.Interop;
using Microsoft.VisualStudio.Language.Intellisense.AsyncCompletion;
using Microsoft.VisualStudio.Language.Intellisense.AsyncCompletion.Data;
using Microsoft.VisualStudio.Package;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Adornments;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.TextManager.Interop;
using MeldeTia.Tools;
using Dravidor.GUI.WPF;
using GardaTec.Suggestions;
using ZalmeZa.Editor.Coordinates;
using ZalmeZa.Editor.Suggestions;
using ZalmeZa.Parsing;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Controls;

/// <summary>
/// One instance serves all three roles, so every CompletionItem it creates names this object as its
/// source and later calls about those items come back here.
/// </summary>
internal class CodeCompletionSource : IAsyncCompletionSource, IAsyncCompletionItemManager, IAsyncCompletionCommitManager
{
    /// <summary>
    /// Supplies the language service, token and colour information, the file path and the host
    /// extension used by every stage below.
    /// </summary>
    private CodeSource engine;
    private Microsoft.VisualStudio.Editor.IVsEditorAdaptersFactoryService editorAdapters;

    /// <summary>
    /// Shows a popup for the session through the text view's "completion" space reservation
    /// manager; the manager is fetched on the first Open and kept until Close.
    /// </summary>
    public class CompletionPresenter : ICompletionPresenter, IDisposable
    {
        readonly Microsoft.VisualStudio.Text.Editor.ITextView textView;
        readonly CodeSource engine;
        private Microsoft.VisualStudio.Text.Editor.ISpaceReservationManager reservationManager;
        private Microsoft.VisualStudio.Text.Editor.ISpaceReservationAgent popupAgent;

        public CompletionPresenter(Microsoft.VisualStudio.Text.Editor.ITextView textView, CodeSource engine, Microsoft.VisualStudio.Text.ITextBuffer textBuffer, Microsoft.VisualStudio.Editor.IVsEditorAdaptersFactoryService editorAdapters)
        {
            this.textView = textView;
            this.engine = engine;
        }

        public event EventHandler<CompletionFilterChangedEventArgs> FiltersChanged;
        public event EventHandler<CompletionItemSelectedEventArgs> CompletionItemSelected;
        public event EventHandler<CompletionItemEventArgs> CommitRequested;
        public event EventHandler<CompletionClosedEventArgs> CompletionClosed;

        /// <summary>
        /// Acts only when a popup is showing. The AgentChanged handler is detached before
        /// RemoveAgent, so that an AgentChanged raised by the removal does not call back into
        /// Close.
        /// </summary>
        public void Close()
        {
            if (popupAgent != null && reservationManager != null)
            {
                reservationManager.AgentChanged -= OnAgentChanged;
                reservationManager.RemoveAgent(popupAgent);
                popupAgent = null;
                reservationManager = null;
            }
        }

        public void Dispose()
        {
            if (reservationManager != null)
                reservationManager.AgentChanged -= OnAgentChanged;
        }

        /// <summary>
        /// The reservation manager and its AgentChanged subscription are set up once per presenter.
        /// Each Open then creates a new popup agent anchored to the view model's applicable span.
        /// </summary>
        public void Open(IAsyncCompletionSession session, CompletionPresentationViewModel viewModel)
        {
            if (reservationManager == null)
            {
                Microsoft.VisualStudio.Text.Editor.ISpaceReservationManager manager = (textView as Microsoft.VisualStudio.Text.Editor.IWpfTextView)?.GetSpaceReservationManager("completion");
                manager.AgentChanged += OnAgentChanged;
                reservationManager = manager;
            }

            popupAgent = reservationManager.CreatePopupAgent(viewModel.ApplicableToSpan, Microsoft.VisualStudio.Text.Adornments.PopupStyles.None, new ListBox { Width = 100, ItemsSource = new[] { "item1", "item2", "item3" }, Focusable = false });
            reservationManager.AddAgent(popupAgent);
        }

        /// <summary>
        /// Closes the presenter when the manager reports that this presenter's popup agent was
        /// removed without a replacement.
        /// </summary>
        private void OnAgentChanged(object s, Microsoft.VisualStudio.Text.Editor.SpaceReservationAgentChangedEventArgs e)
        {
            if (e.NewAgent == null && e.OldAgent == popupAgent)
                Close();
        }

        public void Update(IAsyncCompletionSession session, CompletionPresentationViewModel viewModel)
        {
        }
    }

    /// <summary>
    /// Requires a language service on the engine and throws without one. The icon cache is stored
    /// on the language object so that later sources for the same language reuse it.
    /// </summary>
    public CodeCompletionSource(CodeSource parser, Microsoft.VisualStudio.Text.ITextBuffer textBuffer, Microsoft.VisualStudio.Editor.IVsEditorAdaptersFactoryService editorAdapters)
    {
        engine = parser;
        this.editorAdapters = editorAdapters;
        // Range(32, 94) yields the characters 32 through 125, from space to '}'. Dropping the 52
        // ASCII letters leaves 42 characters, including digits and '_'.
        PotentialCommitCharacters = Enumerable.Range(32, 94).Select(c => (char)c).Where(c => (c < 'a' || c > 'z') && (c < 'A' || c > 'Z')).ToArray();

        var language = engine.Language ?? throw new Exception("Failed to locate the language service object");
        imageCache = language.CoreIconCache as ImageCache;
        if (imageCache == null)
            language.CoreIconCache = imageCache = new ImageCache(language.ImageList);

        logger = engine.Language.Configuration2.DebugLogger;
    }

    public IEnumerable<char> PotentialCommitCharacters { get; }

    /// <summary>
    /// Turns language-service icon selections into image-library monikers once per icon. A failed
    /// conversion is also stored, as a null handle, so it is not attempted again.
    /// </summary>
    private class ImageCache
    {
        private readonly ILanguageServiceImageList img;
        private Dictionary<EnumSelection, IImageHandle> dic = new Dictionary<EnumSelection, IImageHandle>();
        private readonly ImageLibrary imageLibrary;

        public ImageCache(ILanguageServiceImageList img)
        {
            this.img = img;
            imageLibrary = ImageLibrary.Default;
        }

        public ImageElement GetImageElement(EnumSelection icon)
        {
            if (!icon.HasValue)
                return null;
            IImageHandle handle;
            // The dictionary is locked so that concurrent callers neither corrupt it nor register
            // the same icon in the image library twice.
            lock (dic)
            {
                if (!dic.TryGetValue(icon, out handle))
                {
                    var img = this.img?.ToWinformsBitmap(icon);
                    if (img != null)
                        handle = imageLibrary.AddCustomImage(WPFTools.ToWPFImage(img), false);

                    dic[icon] = handle;
                }
            }

            if (handle == null)
                return null;
            // The moniker comes from the cached handle, and the icon value is built into the
            // element's automation name.
            return new ImageElement(handle.Moniker.ToImageId(), $"{"VisualGDB"}.CodeCompletion.Icon.{icon}");
        }
    }


    /// <summary>
    /// Walks back from the point over identifier characters on the same line, so Start is the
    /// beginning of the word being typed and End is the point itself. For the line text "obj.fo"
    /// with the point after "fo", the loop counts 'o' and 'f', stops at '.', and Start = End - 2.
    /// Directly after '.', Start equals End.
    /// </summary>
    static CompletionPoint GetCompletionPoint(SnapshotPoint cp)
    {
        int pos = cp.Position;
        var line = cp.GetContainingLine() ?? throw new Exception("Failed to locate matching line");

        var txt = cp.Snapshot.GetText(line.Start.Position, pos - line.Start.Position);

        int startPos = pos, endPos = pos;
        for (int i = txt.Length - 1; i >= 0 && Lexer2.IsIdentifierChar(txt[i]); i--)
            startPos--;

        return new CompletionPoint { Start = startPos, End = endPos, Line = line };
    }

    /// <summary>
    /// Runs the parser for the word at the trigger point and turns the result into the session
    /// state that all later calls for this editor session depend on.
    /// </summary>
    public async Task<CompletionContext> GetCompletionContextAsync(IAsyncCompletionSession session, CompletionTrigger trigger, SnapshotPoint cp, SnapshotSpan applicableToSpan, CancellationToken token)
    {
        logger?.Log("GetCompletionContextAsync() - starting");
        var coords = GetCompletionPoint(cp);

        var parser = (ISourceParseRequestSink)engine.Language.Configuration2.Parser;
        // Every reason except a typed insertion (Invoke, Deletion, Backspace) is passed to the
        // parser as an explicit request.
        bool isManual = trigger.Reason != CompletionTriggerReason.Insertion;
        // The request carries the file path, the word-start coordinates, the token at the word
        // start, and whether the caret position counts as a word start.
        var parseContext = new ParseInputData(engine.FilePath, null, coords.ToCoordinates(), TokenConversions.ToTokenSpan(engine.GetTokenInfo(coords.LineNumber, coords.StartColumn)), engine.IsWordStart(coords.LineNumber, coords.EndColumn, isManual));
        var src = new TextViewAdapter(session.TextView, engine);
        SourceParseRequest.CodeComplete cc = new SourceParseRequest.CodeComplete(engine.Host.Extension?.Tree, parseContext, src, null, null, isManual);

        // Submit runs on a pool thread to keep the caller free. cc.Result is read straight
        // afterwards, so this relies on Submit having produced the result by the time it returns.
        await Task.Run(() => { parser.Submit(cc); });
        // A null parse result falls back to a default CompletionResult, whose null list makes the
        // method return an empty context.
        var intellisense = cc.Result?.GetResult(src, new SourceCoordinates(coords.LineNumber, coords.StartColumn)) ?? default(CompletionResult);
        if (intellisense.Properties == null)
        {
            logger?.Log($"GetCompletionContextAsync({coords}) -> empty");
            return CompletionContext.Empty;
        }

        // The parser's caret position, which AdjustCaret may shift below if the text before the
        // word is rewritten.
        var caretCoordinates = intellisense.CaretPosition;
        // Any failure while rewriting is ignored, and the list is then shown with the positions
        // unchanged.
        try
        {
            TriggerState snippet = intellisense.State;
            // When the parser supplies both texts, the text just before the word is rewritten (CaretChar
            // to BufferChar) before the list is shown, and all stored positions shift by the length
            // difference.
            if (snippet.CaretChar != null && snippet.BufferChar != null)
            {
                int delta = snippet.BufferChar.Length - snippet.CaretChar.Length;
                // The span is the CaretChar.Length characters that end at the word start. For
                // example, with CaretChar "." and BufferChar "->" and the word starting at 10, the
                // span is (9, 1), delta is 1, and Start and End move up by one.
                var span = new Microsoft.VisualStudio.Text.Span(coords.Start - snippet.CaretChar.Length, snippet.CaretChar.Length);
                // The replacement happens only if the buffer still holds the expected text at that
                // spot.
                if (session.TextView.TextBuffer.CurrentSnapshot.GetText(span) == snippet.CaretChar)
                {
                    session.TextView.TextBuffer.Replace(span, snippet.BufferChar);
                    coords.Start += delta;
                    coords.End += delta;
                    // Replace produced a new snapshot, so the line is fetched again from the
                    // view's current snapshot instead of keeping the line object from the old
                    // snapshot.
                    coords.Line = session.TextView.TextSnapshot.GetLineFromLineNumber(coords.Line.LineNumber);
                    snippet.AdjustCaret(ref caretCoordinates);
                }
            }
        }
        catch
        {
        }

        // The wrapped searcher holds the parser's full suggestion list, and
        // UpdateCompletionListAsync narrows it as the user types.
        SuggestionSession completionListWrapper = new SuggestionSession(new CompletionSearcher(intellisense));
        (engine.Language.Configuration2 as EditorHost)?.BindSessionParametersToPersistentSettings(completionListWrapper);

        logger?.Log("GetCompletionContextAsync() before switch to GUI thread");

        logger?.Log("GetCompletionContextAsync() switched to GUI thread");
        // Attach stores the state in the editor session's properties. The constructor also
        // registers it as the engine's busy state and subscribes to dismissal and commit.
        new CompletionSession(session, completionListWrapper, coords, engine, engine.Language, src, intellisense.Committer, caretCoordinates).Attach();

        // One placeholder item ("#0", "#1", …) is created per entry. These carry no index
        // property, and the displayed items are built later in UpdateCompletionListAsync.
        CompletionItem[] items = new CompletionItem[completionListWrapper.GetEntries().Length];
        for (int i = 0; i < items.Length; i++)
            items[i] = new CompletionItem("#" + i, this);

        logger?.Log($"GetCompletionContextAsync({coords}) -> {items.Length} results");
        return new CompletionContext(ImmutableArray.Create(items));
    }

    /// <summary>
    /// Returns false for null or empty text and true as soon as any character is not an identifier
    /// character.
    /// </summary>
    private static bool ContainsNonIdentifierChars(string filter)
    {
        if (filter == null)
            return false;
        foreach (var ch in filter.ToCharArray())
        {
            if (!Lexer2.IsIdentifierChar(ch))
                return true;
        }

        return false;
    }

    /// <summary>
    /// The button's Tag caches the filter object, which is built with its icon on the first call.
    /// Each call then refreshes its selected flag from IsChecked and writes the new object back to
    /// Tag.
    /// </summary>
    private CompletionFilterWithState ToFilterState(ICategoryFilterButton button)
    {
        var state = button.Tag as CompletionFilterWithState ?? new CompletionFilterWithState(new CompletionFilter(button.Text, button.AccessKey.ToString(), imageCache.GetImageElement(new EnumSelection(button.Icon))), true, button.IsChecked);
        button.Tag = state = state.WithSelected(button.IsChecked);
        return state;
    }

    /// <summary>
    /// The entry index is stored under itemIndexKey so that GetDescriptionAsync and TryCommit can
    /// find the matching suggestion. Flag bit 1 highlights the whole display text. A null
    /// suggestion is shown as "???" with no icon.
    /// </summary>
    private CompletionItemWithHighlight MakeCompletionItem(ILimitBase suggestion, int index)
    {
        string displayText = suggestion?.Text ?? "???";
        var item = new CompletionItem(displayText, this, imageCache.GetImageElement(suggestion != null ? new EnumSelection((suggestion as CompletionItemBase)?.Icon) : default(EnumSelection)));
        item.Properties[itemIndexKey] = index;
        if (suggestion != null && ((int)suggestion.Flags & 1) != 0)
            return new CompletionItemWithHighlight(item, ImmutableArray.Create(new Span(0, displayText.Length)));
        return new CompletionItemWithHighlight(item);
    }

    /// <summary>
    /// The parser's order is kept unchanged.
    /// </summary>
    public async Task<ImmutableArray<CompletionItem>> SortCompletionListAsync(IAsyncCompletionSession session, AsyncCompletionSessionInitialDataSnapshot data, CancellationToken token)
    {
        return data.InitialList;
    }


    /// <summary>
    /// Per-session state, reached through the editor session's property bag, that lives from
    /// GetCompletionContextAsync until the session is committed or dismissed.
    /// </summary>
    private class CompletionSession : CodeSource.IBusyState
    {
        public readonly SuggestionSession sessionData;
        public readonly TextViewAdapter textViewAdapter;
        public readonly IAsyncCompletionSession completionSession;
        public readonly ICategoryFilterButton[] filterButtons;
        private readonly Dictionary<string, ICategoryFilterButton> filtersByName;
        /// <summary>
        /// The word start recorded at trigger time; the search text is always measured from its
        /// Start.
        /// </summary>
        public CompletionPoint triggerPosition;
        private CodeSource engine;
        private IDisposable topLevelBarSuppression;
        public readonly ZalmeZa.ExtensibilityLinkage.Editors.ICompletionInserter settings;
        public readonly SourceCoordinates caretCoordinates;

        public bool IsActive
        {
            get => isActive;
            private set => isActive = value;
        }

        /// <summary>
        /// Stays -1 until UpdateCompletionListAsync stores the list's selection. TryCommit cancels
        /// while it is negative.
        /// </summary>
        public int selectedIndex = -1;

        private bool isActive = true;

        public CompletionSession(IAsyncCompletionSession session, SuggestionSession sessionData, CompletionPoint coords, CodeSource engine, VisualGdbLanguageService languageService, TextViewAdapter adapter, ZalmeZa.ExtensibilityLinkage.Editors.ICompletionInserter settings, SourceCoordinates caretCoordinates)
        {
            completionSession = session;
            this.sessionData = sessionData;
            textViewAdapter = adapter;
            this.settings = settings;
            this.caretCoordinates = caretCoordinates;
            filterButtons = sessionData.GetPredefinedSuggestionFilters(true);
            filtersByName = filterButtons.EnsureNotNull().ToOverridingDictionary(b => b.Text, null);
            triggerPosition = coords;
            session.Dismissed += OnDismissed;
            session.ItemCommitted += OnItemCommitted;
            this.engine = engine;
            // The engine sees this session as its busy state until Close runs.
            engine.busyState = this;
            // The returned handle is held, and the suppression lasts, until Close disposes it.
            topLevelBarSuppression = languageService?.Configuration2?.SuppressTopLevelBarChanges();
        }

        void Close()
        {
            ActionDisposable.DisposeAndClear(ref topLevelBarSuppression);
            IsActive = false;

            // The busy state is cleared only if it still refers to this session, so a newer
            // session that has since replaced it is left in place.
            Interlocked.CompareExchange(ref engine.busyState, null, this);
        }

        void OnItemCommitted(object sender, CompletionItemEventArgs e)
        {
            Close();
        }

        void OnDismissed(object sender, EventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Returns null when nothing was attached to the session, and each caller treats that as
        /// "no session".
        /// </summary>
        public static CompletionSession GetSession(IAsyncCompletionSession session)
        {
            session.Properties.TryGetProperty(typeof(CompletionSession), out CompletionSession result);
            return result;
        }

        /// <summary>
        /// Returns the text from the word start to the caret with leading colons removed, or ""
        /// when the caret has moved before the word start. With Start 20, the caret at 23 and text
        /// "::x", the result is "x".
        /// </summary>
        public string GetSearchText()
        {
            var caret = completionSession.TextView.Selection.Start.Position;
            if (caret.Position < triggerPosition.Start)
                return "";
            return caret.Snapshot.GetText(triggerPosition.Start, caret.Position - triggerPosition.Start)?.TrimStart(':');
        }

        public void Attach()
        {
            completionSession.Properties[typeof(CompletionSession)] = this;
        }

        internal void SetFilterChecked(string name, bool val)
        {
            ICategoryFilterButton button;
            if (filtersByName.TryGetValue(name, out button))
                button.IsChecked = val;
        }
    }

    /// <summary>
    /// Holds absolute buffer positions together with their line, so column values are computed
    /// relative to the line start. For a line "obj.fo" starting at 100 with Start 104 and End 106,
    /// StartColumn is 4, EndColumn is 6, and ToString gives "obj.&lt;fo&gt;".
    /// </summary>
    public struct CompletionPoint
    {
        public int Start;
        public int End;
        public ITextSnapshotLine Line;

        public int LineNumber => Line.LineNumber;

        public int EndColumn => End - Line.Start.Position;

        public int StartColumn => Start - Line.Start.Position;

        public int Length => End - Start;

        public override string ToString()
        {
            var line = Line.GetText();
            return line.Substring(0, StartColumn) + "<" + line.Substring(StartColumn, EndColumn - StartColumn) + ">" + line.Substring(EndColumn);
        }

        /// <summary>
        /// Uses the word start rather than the caret as the position sent to the parser.
        /// </summary>
        public SourceCoordinates ToCoordinates()
        {
            return new SourceCoordinates(LineNumber, StartColumn);
        }
    }

    /// <summary>
    /// Lets the parsing library work on the text view: it converts line/column pairs to buffer
    /// positions and back, reads and replaces ranges, and reads or moves the caret. Every member
    /// reads the view's snapshot at the moment of the call.
    /// </summary>
    private class TextViewAdapter : ParseHandler, EditorView, TextDocument2, ISourceDocument, IPositionProvider, EditorSession
    {
        private ITextView textView;
        private readonly CodeSource engine;

        public TextViewAdapter(ITextView textView, CodeSource engine)
        {
            this.textView = textView;
            this.engine = engine;
        }

        private ITextSnapshot Snapshot => textView.TextSnapshot;

        public int Version => Snapshot.Version.VersionNumber;

        public SourceCoordinates Coordinates
        {
            get
            {
                var point = textView.Caret.Position.BufferPosition;
                var line = point.GetContainingLine();
                return new SourceCoordinates(line.LineNumber, point.Position - line.Start.Position);
            }
            set
            {
                // The offset is added to the line start as given, so it must lie within that line.
                var point = textView.TextSnapshot.GetLineFromLineNumber(value.Line).Start.Add(value.CharOffset);
                textView.Caret.MoveTo(point);
            }
        }

        public SourceCoordinates GetCaretCoordinates()
        {
            return Coordinates;
        }

        public int LineCount => Snapshot.LineCount;

        public SourceCoordinates GetCoordinates(int position)
        {
            var line = Snapshot.GetLineFromPosition(position);
            return new SourceCoordinates(line.LineNumber, position - line.Start.Position);
        }

        public int GetLineLength(int line)
        {
            return Snapshot.GetLineFromLineNumber(line).Length;
        }

        public string TextInRange(SourceRange range, bool throwOnError)
        {
            try
            {
                var snapshot = Snapshot;
                int endLine = range.ExclusiveEnd.Line;
                if (endLine < 0 || endLine == int.MaxValue)
                {
                    if (snapshot.LineCount == 0)
                        return "";
                    endLine = snapshot.LineCount - 1;
                }

                int endOffset = range.ExclusiveEnd.CharOffset;
                if (endOffset < 0 || endOffset == int.MaxValue)
                    endOffset = snapshot.GetLineFromLineNumber(endLine).Length;

                int start = GetPositionOf(range.InclusiveStart);
                int end = GetPositionOf(new SourceCoordinates(endLine, endOffset));
                return textView.TextSnapshot.GetText(start, end - start);
            }
            catch (Exception) when (!throwOnError)
            {
                return "";
            }
        }

        public TokenSpan GetTokenInfo(SourceCoordinates coords)
        {
            // A negative offset asks for the line-start state, which is returned as the colour
            // state at the start of the line with an empty span.
            if (coords.CharOffset < 0)
                return new TokenSpan(engine.GetColorStateAtLineStart(coords.Line), 0, 0);

            TokenInfo token = engine.GetTokenInfo(coords.Line, coords.CharOffset);
            return new TokenSpan(token.Token, token.StartIndex, token.EndIndex);
        }

        public int GetPositionOf(SourceCoordinates coords)
        {
            // The offset is not checked against the line length, so callers must keep it within
            // the line.
            return Snapshot.GetLineFromLineNumber(coords.Line).Start.Position + coords.CharOffset;
        }

        public void ReplaceTextInRange(SourceRange range, string text)
        {
            int start = GetPositionOf(range.InclusiveStart);
            int end = GetPositionOf(range.ExclusiveEnd);
            textView.TextBuffer.Replace(new Span(start, end - start), text);
        }
    }

    /// <summary>
    /// Finds the suggestion by the item's stored index and builds the description popup through
    /// AppHost.Invoke. An action button is added only when the description supplies ActionText. A
    /// missing session or any exception gives "".
    /// </summary>
    public async Task<object> GetDescriptionAsync(IAsyncCompletionSession session, CompletionItem item, CancellationToken token)
    {
        try
        {
            CompletionSession data = CompletionSession.GetSession(session) ?? throw new Exception("Missing session extension");

            var itemAtts = item.Properties;
            int itemIndex;
            if (!itemAtts.TryGetProperty(itemIndexKey, out itemIndex))
                return "";

            ZalmeZa.ExtensibilityLinkage.Editors.CompletionDescription itemData = data.sessionData.Searcher.DescribeAt(itemIndex);
            if (itemData == null)
                return "";

            var descriptionHost = itemData as ZalmeZa.ExtensibilityLinkage.Editors.IDescriptionHost;
            return AppHost.Invoke(() => new VisualGDB.WPF.Adornments.SuggestionDescriptionPopup(descriptionHost?.Description ?? itemData.ToString(), descriptionHost?.ExtraText, descriptionHost?.ActionText, descriptionHost?.ActionText == null ? null : ((sender, e) => descriptionHost.Execute())));
        }
        catch
        {
            return "";
        }
    }

    /// <summary>
    /// Takes part only when the host extension handles commands and the reason is Insertion,
    /// Deletion, Invoke or Backspace. A typed insertion also needs the token at the caret to carry
    /// the member-select trigger.
    /// </summary>
    public CompletionStartData InitializeCompletion(CompletionTrigger trigger, SnapshotPoint triggerLocation, CancellationToken token)
    {
        logger?.Log("InitializeCompletion()");
        try
        {
            if (engine.Host?.Extension?.HandlesCommands != true)
                return new CompletionStartData(CompletionParticipation.DoesNotProvideItems, default(SnapshotSpan));

            switch (trigger.Reason)
            {
                case CompletionTriggerReason.Insertion:
                case CompletionTriggerReason.Deletion:
                case CompletionTriggerReason.Invoke:
                case CompletionTriggerReason.Backspace:
                    break;
                default:
                    return new CompletionStartData(CompletionParticipation.DoesNotProvideItems, default(SnapshotSpan));
            }

            var coords = GetCompletionPoint(triggerLocation);

            // The token is taken at the caret column, not at the word start.
            var tokenInfo = engine.GetTokenInfo(coords.LineNumber, coords.EndColumn);
            if (trigger.Reason == CompletionTriggerReason.Insertion)
            {
                if (0 == (tokenInfo.Trigger & TokenTriggers.MemberSelect))
                    return new CompletionStartData(CompletionParticipation.DoesNotProvideItems, default(SnapshotSpan));
            }

            // The span covers the identifier prefix already typed, so it is empty right after a
            // member-select character such as '.'.
            var span = new SnapshotSpan(triggerLocation.Snapshot, new Span(coords.Start, coords.Length));
            // Logging is wrapped separately so that a failure in the log text cannot stop the
            // session.
            try
            {
                logger?.Log($"InitializeCompletion({coords.LineNumber}, {coords.StartColumn}):  \"{coords}\"");
            }
            catch
            {
            }
            return new CompletionStartData(CompletionParticipation.ProvidesItems, span);
        }
        catch (Exception ex)
        {
            // Errors are logged and the method falls through to report no participation.
            Diagnostics2.Log.Error(ex, "failed to create completion session");
        }
        return new CompletionStartData(CompletionParticipation.DoesNotProvideItems, default(SnapshotSpan));
    }

    /// <summary>
    /// Runs after each change to the session. It narrows the suggestion list with the text typed
    /// since the word start, syncs the filter buttons and builds the displayed items and selection.
    /// </summary>
    public async Task<FilteredCompletionModel> UpdateCompletionListAsync(IAsyncCompletionSession session, AsyncCompletionSessionDataSnapshot data, CancellationToken token)
    {
        logger?.Log("UpdateCompletionListAsync() - background thread");
        var ctx = CompletionSession.GetSession(session);
        if (ctx == null)
            return null;

        logger?.Log("UpdateCompletionListAsync() - GUI thread");

        string filter = ctx.GetSearchText().TrimStart();
        // The editor's filter selections are copied onto the session's buttons by display text, so
        // UpdateList sees the current choices.
        foreach (var f in data.SelectedFilters.EnsureNotNull())
            ctx.SetFilterChecked(f.Filter.DisplayText, f.IsSelected);

        logger?.Log("UpdateCompletionListAsync() UpdateList starting");
        var completionList = ctx.sessionData.UpdateList(filter);
        logger?.Log("UpdateCompletionListAsync() UpdateList done");

        // Each displayed item keeps the entry index of its suggestion, which links it back to the
        // same entry in later calls.
        var items = completionList.Items.EnsureNotNull().Select(e => MakeCompletionItem(ctx.sessionData.GetEntries().TryGet(e.Index), e.Index)).ToArray();

        logger?.Log("UpdateCompletionListAsync() created items");

        var ci = completionList;
        // The model's selection is clamped to 0, while selectedIndex keeps the raw value so that
        // -1 still means nothing is chosen.
        int selected = Math.Max(0, ci.SelectedIndex);
        ctx.selectedIndex = ci.SelectedIndex;

        logger?.Log($"UpdateCompletionListAsync(\"{filter}\") -> {items.Length} results");

        // With no matches, a filter such as "ab." that contains a non-identifier character
        // dismisses the session. Otherwise a single item showing the typed text is offered, and it
        // has no index property, so TryCommit cancels it.
        if (items.Length == 0)
        {
            if (ContainsNonIdentifierChars(filter))
            {
                session.Dismiss();
                return null;
            }

            items = new CompletionItemWithHighlight[] {new CompletionItemWithHighlight(new CompletionItem(filter, this))};
        }

        // Only visible filter buttons are listed. A prefix match fully selects the chosen item;
        // otherwise it is only soft-selected.
        var result = new FilteredCompletionModel(ImmutableArray.Create(items), selected, ctx.filterButtons.Where(f => f.IsVisible).Select(ToFilterState).ToImmutableArray(), ci.IsPrefixMatch ? UpdateSelectionHint.Selected : UpdateSelectionHint.SoftSelected, false, null);
        logger?.Log("UpdateCompletionListAsync() returning");
        return result;
    }

    /// <summary>
    /// The inserter decides from the search text, the selected index and the typed character.
    /// Without an inserter, any non-identifier character commits. Errors give false.
    /// </summary>
    public bool ShouldCommitCompletion(IAsyncCompletionSession session, SnapshotPoint caretPos, char typedChar, CancellationToken token)
    {
        try
        {
            var ctx = CompletionSession.GetSession(session);
            if (ctx == null)
                return false;

            string filter = ctx.GetSearchText();
            bool result = ctx.settings?.IsCommitChar(filter, ctx.selectedIndex, typedChar) ?? !Lexer2.IsIdentifierChar(typedChar);


            logger?.Log($"ShouldCommitCompletion('{typedChar}', {token.IsCancellationRequested}) -> {result}");
            return result;
        }
        catch (Exception ex)
        {
            logger?.Log($"ShouldCommitCompletion('{typedChar}') -> {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Notifies the suggestion that it was committed, lets the inserter handle the key or falls
    /// back to inserting its text, and then updates the follow-up state that controls parameter
    /// info and further key handling.
    /// </summary>
    public CommitResult TryCommit(IAsyncCompletionSession session, Microsoft.VisualStudio.Text.ITextBuffer buffer, CompletionItem item, char typedChar, CancellationToken token)
    {
        var ctx = CompletionSession.GetSession(session);
        if (ctx == null || ctx.selectedIndex < 0)
            return new CommitResult(true, CommitBehavior.CancelCommit);

        IVsTextView textView = editorAdapters.GetViewAdapter(session.TextView);
        logger?.Log($"TryCommit({ctx.selectedIndex})");

        if (ctx.selectedIndex < 0)
            return new CommitResult(true, CommitBehavior.CancelCommit);

        // Items without a stored index, such as the placeholders and the typed-text item, are
        // never committed.
        if (!item.Properties.TryGetProperty<int>(itemIndexKey, out int itemIndex))
            return new CommitResult(true, CommitBehavior.CancelCommit);

        string filter = ctx.GetSearchText();

        (ctx.sessionData.GetEntries().TryGet(itemIndex) as ICommitObserver)?.OnCommitted();
        bool confirmed = true;

        // With no inserter, this method inserts no text.
        if (ctx.settings is ZalmeZa.ExtensibilityLinkage.Editors.ICompletionInserter facade)
        {
            ZalmeZa.ExtensibilityLinkage.Editors.CompletionSession2 editInfo = new CharacterInputEditor(engine, textView, ctx.sessionData.Searcher, ctx.textViewAdapter, ctx.caretCoordinates, filter, itemIndex, confirmed, typedChar);
            if (!facade.HandleKey(editInfo))
            {
                logger?.Log($"TryCommit(): fallback commit of '{editInfo.TextToInsert}'");
                // The fallback replaces the session's applicable span, mapped to the buffer's
                // current snapshot, with the text the inserter produced.
                if (!editInfo.TextToInsert.IsNullOrEmpty())
                    buffer.Replace(session.ApplicableToSpan.GetSpan(buffer.CurrentSnapshot).Span, editInfo.TextToInsert);
            }
        }

        var finishState = CommitFollowUp.Decision.Create(typedChar, confirmed);
        var st = CommitFollowUp.GetCurrent(engine);
        if (st != null)
        {
            st.Flags = finishState;
            var origAtCaret = session.TextView.Selection.Start;
            try
            {
                // Parsed as (character before the caret is '(') || (typed character is ',').
                // Either case requests parameter info.
                if (origAtCaret.Position.Position > 0 && origAtCaret.Position.Snapshot.GetText()[origAtCaret.Position.Position - 1] == '(' || typedChar == ',')
                    st.ShowParameterInfo = true;
            }
            catch
            {
            }

            if (!finishState.Finished)
            {
                // An unfinished commit typed with '(', '<' or '[' is marked finished, and that
                // character is recorded as the trigger.
                if (typedChar == '(' || typedChar == '<' || typedChar == '[')
                {
                    st.Flags.Finished = true;
                    st.TriggerChar = typedChar;
                }
            }
        }

        // A finished follow-up lets the Return and Tab command handlers run after the commit;
        // otherwise nothing further happens.
        return new CommitResult(true, st != null && st.Flags.Finished ? CommitBehavior.RaiseFurtherReturnKeyAndTabKeyCommandHandlers : CommitBehavior.None);
    }

    /// <summary>
    /// May be null, so every use goes through ?.
    /// </summary>
    private readonly ILogger logger;
    /// <summary>
    /// A private object used as a property key, so only items created by this instance are
    /// recognised as carrying an entry index.
    /// </summary>
    private object itemIndexKey = new object();
    /// <summary>
    /// Shared through the language's CoreIconCache with other sources for the same language.
    /// </summary>
    private readonly ImageCache imageCache;
}
