/*
 * Draws a set of suggested edits over a WPF text view so the user can review them. Removed lines
 * appear as struck-through rows between lines, removed text inside a line as struck-through inline
 * text, and changed blocks and inserted text as coloured background rectangles; a top bar adds
 * navigation and a scroll-bar overlay adds an overview. ChangesetTagger owns the view hooks and
 * answers tag queries, and delegates all content to one active ChangesetSession created by
 * StartSession. The session keeps one LineState per buffer line, and RebuildEdits turns the
 * model's changes into edit objects attached to those lines. Each later buffer change is replayed
 * as line-map deletions and insertions so the edits follow the text. NavigationModel marks edits
 * accepted, can revert them in the buffer, and then triggers a full redraw.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Formatting;
using Microsoft.VisualStudio.Text.Outlining;
using Microsoft.VisualStudio.Text.Tagging;
using MeldeTia.Settings;
using MeldeTia.Tools;
using Dravidor.GUI.Portable.AdvancedEditor;
using Dravidor.GUI.Portable.AdvancedEditor.Extensions;
using Dravidor.GUI.Portable.Controls.Specialized;
using Dravidor.GUI.Portable.Tools;
using GardaTec.Editor;
using ZalmeZa.Editor.Coordinates;
using ZalmeZa.Tools;
using VisualGDB.VSPackage;

/// <summary>
/// Tagger for both inter-line and intra-text adornment tags, plus the manager of the
/// background-rectangle layer. It holds at most one session at a time in state, and every query
/// returns nothing while state is null.
/// </summary>
internal class ChangesetTagger : ITagger<InterLineAdornmentTag>, ITagger<IntraTextAdornmentTag>, IDisposable
{
    private IWpfTextView _view;
    private ITextBuffer _buffer;
    private readonly EditorServices _services;
    private ISpaceReservationManager _spaceManager;
    private IAdornmentLayer _adornmentLayer;
    private ChangesetSession state;
    /// <summary>
    /// Cache for the editor font and colours. It stays empty while no package instance is
    /// available, so the read is retried on the next access instead of keeping a default value.
    /// </summary>
    private FontInfo? _fontInfo;
    private bool _watchingBuffer;

    /// <summary>
    /// Returns default(FontInfo) without caching when no active package instance exists. Callers
    /// such as InterLineSpan then see a null Typeface and fall back to a line spacing of 1.
    /// </summary>
    public FontInfo FontInfo
    {
        get
        {
            if (!_fontInfo.HasValue)
            {
                var package = VisualGDBPackageCommon.ProvideActiveInstance(true, null);
                if (package == null)
                    return default(FontInfo);
                _fontInfo = package.FontsAndColorsReader.ReadFontInfo();
            }
            return _fontInfo.Value;
        }
    }

    /// <summary>
    /// The space reservation manager and the adornment layer are looked up under one shared name,
    /// which has to match an adornment layer definition exported for this view. Buffer and layout
    /// events are hooked at once, and their handlers do nothing until a session exists.
    /// </summary>
    public ChangesetTagger(IWpfTextView view, ITextBuffer buffer, EditorServices services)
    {
        _view = view;
        _buffer = buffer;
        _services = services;
        _spaceManager = view.GetSpaceReservationManager("VisualGDBChangeset Presenter");
        _adornmentLayer = view.GetAdornmentLayer("VisualGDBChangeset Presenter");
        WatchBuffer = true;
    }

    /// <summary>
    /// Ignored until the session has run RebuildEdits, because before that there are no edits whose
    /// positions could move.
    /// </summary>
    void _buffer_Changed(object sender, TextContentChangedEventArgs e)
    {
        if (state?.IsReady != true)
            return;
        // All changes of one event carry old spans in the Before snapshot, sorted by position.
        // Replaying them from last to first leaves the line indices of earlier changes untouched
        // while later ones insert or remove LineState entries.
        foreach (var change in e.Changes.Reverse())
        {
            var oldRange = new SnapshotSpan(e.Before, change.OldSpan).AsSourceRange();
            var newRange = new SnapshotSpan(e.After, change.NewSpan).AsSourceRange();
            // The new end is taken relative to the change start, as earlier changes are not applied
            // yet.
            int newLines = newRange.ExclusiveEnd.Line - newRange.InclusiveStart.Line;
            // Example: inserting "abc" at (3,10) gives a new range of (3,10)-(3,13), so newLines
            // is 0 and newEnd is (3,13). Inserting "x\ny" at (3,10) gives a new range ending at
            // (4,1), so newLines is 1 and newEnd is (4,1), with the character offset taken as is
            // because it counts from the new line's start.
            var newEnd = newLines == 0
                ? new SourceCoordinates(oldRange.InclusiveStart.Line, oldRange.InclusiveStart.CharOffset + newRange.ExclusiveEnd.CharOffset - newRange.InclusiveStart.CharOffset)
                : new SourceCoordinates(oldRange.InclusiveStart.Line + newLines, newRange.ExclusiveEnd.CharOffset);
            // Packs the start, old end and new end into one IErrorSink value, which
            // ApplyTextChange splits into a deletion and an insertion.
            state?.ApplyTextChange(new IErrorSink(oldRange.InclusiveStart, oldRange.ExclusiveEnd, newEnd));
        }
    }

    /// <summary>
    /// Only lines whose visuals were created or re-created need new rectangles. Other visible lines
    /// keep the adornments they already carry in the layer.
    /// </summary>
    void _view_LayoutChanged(object sender, TextViewLayoutChangedEventArgs e)
    {
        foreach (var line in e.NewOrReformattedLines)
            BuildAdornmentForLine(line);
    }

    /// <summary>
    /// Raised only by ReplaceAdornments, always over the whole current snapshot, so the editor asks
    /// again for every inter-line and intra-text tag.
    /// </summary>
    public event EventHandler<SnapshotSpanEventArgs> TagsChanged;

    /// <summary>
    /// Only unhooks the buffer and layout events. A session still held in state is left as it is.
    /// </summary>
    public void Dispose()
    {
        WatchBuffer = false;
    }

    /// <summary>
    /// The setter does nothing when the value is unchanged, so handlers are never attached twice.
    /// StartSession relies on this when it sets the value to true again after the old session's
    /// Dispose has set it to false.
    /// </summary>
    private bool WatchBuffer
    {
        set
        {
            if (_watchingBuffer == value)
                return;
            _watchingBuffer = value;
            if (value)
            {
                _view.LayoutChanged += _view_LayoutChanged;
                _buffer.Changed += _buffer_Changed;
                return;
            }
            _view.LayoutChanged -= _view_LayoutChanged;
            _buffer.Changed -= _buffer_Changed;
        }
    }

    IEnumerable<ITagSpan<InterLineAdornmentTag>> ITagger<InterLineAdornmentTag>.GetTags(NormalizedSnapshotSpanCollection spans)
    {
        if (spans.Count == 0 || state == null)
            return Enumerable.Empty<ITagSpan<InterLineAdornmentTag>>();

        var ret = new List<ITagSpan<InterLineAdornmentTag>>();
        foreach (var span in spans)
        {
            var lines = span.AsSourceRange();
            for (int iLine = lines.InclusiveStart.Line; iLine <= lines.ExclusiveEnd.Line; iLine++)
                state?.AddInterLineTags(iLine, ret);
        }
        return ret;
    }

    /// <summary>
    /// Same line walk as the inter-line query. Only pure deletions produce intra-text tags here;
    /// inserted and replaced text is drawn by the adornment layer instead.
    /// </summary>
    IEnumerable<ITagSpan<IntraTextAdornmentTag>> ITagger<IntraTextAdornmentTag>.GetTags(NormalizedSnapshotSpanCollection spans)
    {
        if (spans.Count == 0 || state == null)
            return Enumerable.Empty<ITagSpan<IntraTextAdornmentTag>>();

        var ret = new List<ITagSpan<IntraTextAdornmentTag>>();
        foreach (var span in spans)
        {
            var lines = span.AsSourceRange();
            for (int iLine = lines.InclusiveStart.Line; iLine <= lines.ExclusiveEnd.Line; iLine++)
                state?.AddIntraTextTags(iLine, ret);
        }

        return ret;
    }

    public SourceCoordinates GetCaretPosition()
    {
        return _view.Caret.Position.BufferPosition.AsSourceCoordinates();
    }

    /// <summary>
    /// Ordered so a selection made backwards still yields start &lt;= end. For an empty selection
    /// both ends sit at the caret, so AcceptAtCaret then matches only edits that contain that
    /// point.
    /// </summary>
    public SourceRange GetSelectionRange()
    {
        var start = _view.Selection.Start.Position.AsSourceCoordinates();
        var end = _view.Selection.End.Position.AsSourceCoordinates();
        return new SourceRange(start, end).OrderAscending();
    }

    /// <summary>
    /// Clears every rectangle, redraws them for the visible lines, and then invalidates all tags.
    /// Errors while drawing are logged so that TagsChanged is still raised and the struck-through
    /// rows stay in step with edit state.
    /// </summary>
    private void ReplaceAdornments()
    {
        _adornmentLayer.RemoveAllAdornments();
        try
        {
            foreach (var line in _view.TextViewLines)
                BuildAdornmentForLine(line);
        }
        catch (Exception ex)
        {
            Log.Errors.Report(ex, "failed to rebuild changeset adornments");
        }
        var cur = _view.TextSnapshot;

        TagsChanged?.Invoke(this, new SnapshotSpanEventArgs(new SnapshotSpan(cur, 0, cur.Length)));
    }

    /// <summary>
    /// Maps a view line to its buffer line number through the containing snapshot line of its
    /// start. With no session nothing is drawn, which is how ReplaceAdornments empties the view
    /// after a session ends.
    /// </summary>
    private void BuildAdornmentForLine(ITextViewLine line)
    {
        state?.AddLineAdornment(line, line.Start.GetContainingLine().LineNumber);
    }

    /// <summary>
    /// Disposes the previous session first. Because it is still the current one at that moment, its
    /// Dispose clears state, unhooks events and redraws. The new session has no edits until the
    /// caller runs RebuildEdits on it, and until then buffer changes are ignored.
    /// </summary>
    public ChangesetSession StartSession(ChangesetModel model, ChangesetActions actions)
    {
        state?.Dispose();
        // Null when the editor services provide no outlining service, in which case the session
        // skips collapsed-region tracking and the overview bar.
        var outlining = _services.OutliningManagerService?.GetOutliningManager(_view);
        var s = state = new ChangesetSession(this, model, actions, outlining);
        WatchBuffer = true;

        return s;
    }

    /// <summary>
    /// Per-review state. _lines is indexed by current buffer line number and holds null for lines
    /// that carry nothing. Edits keep LineState references instead of line numbers, so replaying
    /// text changes only has to move list entries.
    /// </summary>
    public class ChangesetSession : IDisposable
    {
        private ChangesetTagger _owner;
        private readonly ChangesetModel _model;
        private readonly ChangesetActions _actions;
        private readonly IOutliningManager _outliningManager;
        /// <summary>
        /// Tab size read from the view options once. It is used to expand tabs in removed-line text
        /// shown between lines.
        /// </summary>
        private readonly int _indentSize;
        private NavigationModel _navigation;
        private ChangesetMargin _barMargin;
        private ChangesetMargin _lineStatusMargin;
        private ScrollBarOverlay _overviewBar;
        private Grid _adornmentGrid;
        private UIElement _leftAdornment;
        private UIElement _rightAdornment;
        /// <summary>
        /// Filled once by RebuildEdits in the model's change order. AcceptAtCaret stops at the
        /// first edit that lies past the selection, so it relies on this array running down the
        /// document.
        /// </summary>
        private ChangesetEdit[] _edits;
        /// <summary>
        /// Cleared by every replayed text change. UpdateLineNumbers then rewrites
        /// LineState.LineNumber before anything converts a LineState back into a buffer line.
        /// </summary>
        private bool _lineNumbersValid;
        private ITextDocument _doc;
        /// <summary>
        /// Incremented on each recount of collapsed regions. Counts stored in a LineState under an
        /// older generation read as zero, so regions that were expanded are forgotten without
        /// visiting their lines.
        /// </summary>
        private int _outlinerGeneration;
        private int _collapsedLineCount;
        /// <summary>
        /// Bumped whenever edit state or the line map changes. HighlightProvider exposes it as the
        /// overlay generation, and NavigationModel uses it to decide when its cached pending count
        /// is stale.
        /// </summary>
        private int _generation;
        private ColoredTextBlockBrushes _diffBrushes;

        public bool IsReady { get; private set; }

        /// <summary>
        /// ActionRequested carries actions from this session, such as Complete after a save or
        /// after the last edit is accepted. ActionRaised carries actions passed in through
        /// NavigationModel.Notify.
        /// </summary>
        public event Action<ReviewAction> ActionRequested;
        public event Action<ReviewAction> ActionRaised;

        private void OnActionRequested(ReviewAction action)
        {
            ActionRequested?.Invoke(action);
        }

        private void OnActionRaised(ReviewAction action)
        {
            ActionRaised?.Invoke(action);
        }

        /// <summary>
        /// Sized to the model's line count in the constructor, with every entry null.
        /// </summary>
        private List<LineState> _lines = new List<LineState>();
        /// <summary>
        /// Starts true so the first overview size estimate counts the collapsed regions already
        /// present.
        /// </summary>
        private bool _needCollapsedLinesUpdate = true;

        public ChangesetSession(ChangesetTagger owner, ChangesetModel model, ChangesetActions actions, IOutliningManager outliningManager)
        {
            _owner = owner;
            _model = model;
            _actions = actions;
            _outliningManager = outliningManager;
            _indentSize = _owner._view.Options.GetOptionValue<int>(DefaultOptions.TabSizeOptionId);
            _lines.AddRange(new LineState[model.LineMap.GetLineCount()]);
            // The text document is needed for save notifications and for the file name shown by
            // navigation. Without it neither feature is active.
            if (_owner._view.TextBuffer.Properties.TryGetProperty(typeof(ITextDocument), out ITextDocument d))
            {
                _doc = d;
                _doc.FileActionOccurred += _doc_FileActionOccurred;
            }

            _navigation = new NavigationModel(this);
            // The bar margin is present only when its provider has stored itself in the view
            // properties under the provider type. Grid columns are: 0 left adornment, 1 star
            // filler, 2 navigation buttons, 3 right adornment.
            if (owner._view.Properties.TryGetProperty(typeof(ChangesetBarMarginProvider), out _barMargin))
            {
                var grid = new Grid();
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                _adornmentGrid = grid;

                RawDisplayAdornment(_actions.GetBarAdornments());

                var btns = new ChangesetNavigationBar(_navigation, true);
                Grid.SetColumn(btns, 2);
                grid.Children.Add(btns);

                _barMargin.ApplyTheme();
                // The style is looked up from the margin's resources. If it is not found, the
                // as-cast yields null and the control keeps its default style.
                _barMargin.Content = new UserControl { Content = _adornmentGrid, Style = _barMargin.TryFindResource("DockedTopBar") as Style };
                // Keeps the left and right adornments in step with the actions object. Dispose
                // removes this handler.
                actions.AddAdornmentsChangedHandler(OnBarAdornmentsChanged);
            }
            // The overview bar needs both an outlining manager and the line-status margin, because
            // its row positions subtract collapsed lines. All three outlining events only mark the
            // collapsed count as stale.
            if (_outliningManager != null && owner._view.Properties.TryGetProperty(typeof(ChangesetLineStatusMarginProvider), out _lineStatusMargin))
            {
                _outliningManager.RegionsChanged += RegionsChanged_EventHandler;
                _outliningManager.RegionsCollapsed += RegionsCollapsed_EventHandler;
                _outliningManager.RegionsExpanded += RegionsExpanded_EventHandler;
                IVisualScrollBarOverlayModel overviewModel = ScrollBarOverlayAdapter.Wrap<HighlightKind>(
                    new HighlightProvider(this),
                    new AdvancedScrollBar.DiffOverlayAttributeManager(ExtensibilityHelper.GetInstance().ThemingEngine.CommonColors));

                _lineStatusMargin.ApplyTheme();
                // The overlay receives estimateTotalLines as a callback, so its height scale is
                // recomputed from the live line map.
                _lineStatusMargin.Content = _overviewBar = new ScrollBarOverlay(overviewModel, estimateTotalLines);
            }
        }

        /// <summary>
        /// The estimate is buffer lines plus one viewport of lines, minus the lines hidden in
        /// collapsed regions. For example, 200 lines, a 600-pixel viewport with 15-pixel lines and
        /// 30 hidden lines give 200 + 40 - 30 = 210. Any exception falls back to 100.
        /// </summary>
        private int estimateTotalLines()
        {
            try
            {
                UpdateCollapsedLineCount();
                var view = _owner._view;
                int viewportLines = (int)Math.Round(view.ViewportHeight / view.LineHeight);
                return _lines.Count + viewportLines - _collapsedLineCount;
            }
            catch
            {
                return 100;
            }
        }

        #region Collapsed lines support

        private void RegionsExpanded_EventHandler(object sender, RegionsExpandedEventArgs e)
        {
            MarkOutlinedRegionsNeedUpdate();
        }

        private void RegionsCollapsed_EventHandler(object sender, RegionsCollapsedEventArgs e)
        {
            MarkOutlinedRegionsNeedUpdate();
        }

        private void RegionsChanged_EventHandler(object sender, RegionsChangedEventArgs e)
        {
            MarkOutlinedRegionsNeedUpdate();
        }

        /// <summary>
        /// The recount is deferred to the next size estimate. Bumping the generation here makes the
        /// overlay redraw and ask for that estimate.
        /// </summary>
        private void MarkOutlinedRegionsNeedUpdate()
        {
            _needCollapsedLinesUpdate = true;
            InvalidateOverview();
        }

        private void UpdateCollapsedLineCount()
        {
            if (!_needCollapsedLinesUpdate || _outliningManager == null)
                return;

            // The flag is cleared before the work starts, so a failing recount is not retried
            // until the next outlining event.
            _needCollapsedLinesUpdate = false;
            try
            {
                _outlinerGeneration++;

                int totalLineDiff = 0;
                var snapshot = _owner._view.TextBuffer.CurrentSnapshot;
                // A null result from GetCollapsedRegions is treated as no regions.
                foreach (var region in _outliningManager.GetCollapsedRegions(new SnapshotSpan(snapshot, new Span(0, snapshot.Length))).EnsureNotNull())
                {
                    var startPoint = region.Extent.GetStartPoint(snapshot);
                    var endPoint = region.Extent.GetEndPoint(snapshot);

                    var startCoords = startPoint.AsSourceCoordinates();
                    int diff = endPoint.AsSourceCoordinates().Line - startCoords.Line;
                    totalLineDiff += diff;
                    (_lines[startCoords.Line] ?? (_lines[startCoords.Line] = new LineState())).SetCollapsedRegion(_outlinerGeneration, diff);
                }

                _collapsedLineCount = totalLineDiff;
            }
            catch (Exception ex)
            {
                Log.Debug.Report(ex, "failed to update collapsed regions");
            }
        }
        #endregion

        /// <summary>
        /// Runs only after the content is saved to disk, and only if a preference value exists.
        /// When ResolveYesNoAsk returns true, the possibly changed value is written back and
        /// committed. A Yes value then requests the Complete action.
        /// </summary>
        private void _doc_FileActionOccurred(object sender, TextDocumentFileActionEventArgs e)
        {
            if (e.FileActionType == FileActionTypes.ContentSavedToDisk)
            {
                var pref = _owner._services.ChangeReviewPreferences;
                if (pref != null && pref.GetCurrentValue() != null)
                {
                    var val = pref.GetCurrentValue().ConfirmAllOnSave;
                    if (ExtensibilityHelper.GetInstance().MessageBoxes.ResolveYesNoAsk(ref val, "Do you want to confirm all suggested edits when saving files?"))
                    {
                        _owner._services.ChangeReviewPreferences.GetModifiableValue().ConfirmAllOnSave = val;
                        _owner._services.ChangeReviewPreferences.CommitModifiedValue();
                    }

                    if (val == YesNoAsk.Yes)
                        _navigation.RaiseMessage(ReviewActions.Complete);
                }
            }
        }

        /// <summary>
        /// Removes the previously shown left and right elements before placing the new ones, so the
        /// grid never holds stale elements. Content that is not a UIElement is ignored. Passing
        /// default(BarAdornments) empties both sides, which is how Dispose clears the bar.
        /// </summary>
        private void RawDisplayAdornment(BarAdornments adornments)
        {
            if (_leftAdornment != null)
                _adornmentGrid.Children.Remove(_leftAdornment);
            if (_rightAdornment != null)
                _adornmentGrid.Children.Remove(_rightAdornment);
            _leftAdornment = adornments.Left as UIElement;
            if (_leftAdornment != null)
            {
                _adornmentGrid.Children.Add(_leftAdornment);
                Grid.SetColumn(_leftAdornment, 0);
            }

            _rightAdornment = adornments.Right as UIElement;
            if (_rightAdornment != null)
            {
                _adornmentGrid.Children.Add(_rightAdornment);
                Grid.SetColumn(_rightAdornment, 3);
            }
        }

        private void OnBarAdornmentsChanged(object sender, EventArgs e)
        {
            RawDisplayAdornment(_actions.GetBarAdornments());
        }

        /// <summary>
        /// Unhooks this session's handlers and clears both margins. Only when this session is still
        /// the tagger's current one does it also clear state, stop buffer watching and redraw, so
        /// disposing an old session never tears down a newer one.
        /// </summary>
        public void Dispose()
        {
            if (_doc != null)
                _doc.FileActionOccurred -= _doc_FileActionOccurred;
            if (_outliningManager != null)
            {
                _outliningManager.RegionsChanged -= RegionsChanged_EventHandler;
                _outliningManager.RegionsCollapsed -= RegionsCollapsed_EventHandler;
                _outliningManager.RegionsExpanded -= RegionsExpanded_EventHandler;
            }
            if (_lineStatusMargin != null)
                _lineStatusMargin.Content = null;
            if (_actions != null)
                _actions.RemoveAdornmentsChangedHandler(OnBarAdornmentsChanged);

            RawDisplayAdornment(default(BarAdornments));
            if (_barMargin?.Content != null)
                _barMargin.Content = null;

            if (_owner.state == this)
            {
                _owner.state = null;
                _owner.WatchBuffer = false;
                _owner.ReplaceAdornments();
            }
        }

        /// <summary>
        /// Every change to edit state passes through here. The generation bump is what lets both
        /// the overlay and EditCount notice that they are out of date.
        /// </summary>
        private void InvalidateOverview()
        {
            _generation++;
            _overviewBar?.InvalidateVisual();
        }

        private LineState GetOrCreateLine(int index)
        {
            return _lines[index] ?? (_lines[index] = new LineState());
        }

        public void RebuildEdits()
        {
            var edits = new List<ChangesetEdit>();
            // One metrics value is reused by reference across all fragments of all lines.
            var metrics = default(ChangesetModel.LineMetrics);
            foreach (ChangesetModel.Change change in _model.Changes)
            {
                change.Prepare();
                if (change is ChangesetModel.BlockChange blockChange)
                {
                    var range = blockChange.Range;
                    if (range.OldLength != 0)
                    {
                        // Removed lines use Expanded text mode because they are displayed, not
                        // compared against buffer offsets.
                        var oldLines = _model.Source.Lines.Slice(range.OldStart, range.OldLength).ArraySelect(GetDisplayText);
                        if (range.NewStart > 0)
                        {
                            var edit = new ChangesetEdit.LineInsertEdit(blockChange, oldLines, this);
                            GetOrCreateLine(range.NewStart - 1).AttachEdit(edit, false);
                            edits.Add(edit);
                        }
                        else
                        {
                            var edit = new ChangesetEdit.LineInsertEdit(blockChange, oldLines, this);
                            GetOrCreateLine(range.NewStart).AttachEdit(edit, true);
                            edits.Add(edit);
                        }
                    }
                    if (range.NewLength > 0)
                    {
                        // The block runs from the LineState at NewStart to the one before
                        // GetNewEnd(). Every line from NewStart to NewStart + NewLength - 1 then
                        // points to it, and AddLineAdornment and ComputeOverlayType check that
                        // pointer.
                        var blockEdit = new ChangesetEdit.BlockEdit(blockChange, GetOrCreateLine(range.NewStart), GetOrCreateLine(range.GetNewEnd() - 1), this);
                        edits.Add(blockEdit);
                        for (int i = 0; i < range.NewLength; i++)
                            GetOrCreateLine(range.NewStart + i).BlockEdit = blockEdit;
                    }
                }
                else if (change is ChangesetModel.ChangesetLine sourceLine)
                {
                    var lineState = GetOrCreateLine(sourceLine.NewLineIndex);
                    lineState.SourceLine = sourceLine;
                    foreach (ChangesetModel.ChangesetLine.Fragment fragment in sourceLine.Fragments)
                    {
                        if (fragment.TryGetMetrics(ref metrics))
                            lineState.ApplyMetrics(metrics);
                        else
                        {
                            var range = fragment.Range;
                            string text = null;
                            // Raw mode keeps the offsets in buffer characters, so the fragment's
                            // old offset and length index the old line directly. Text stays null
                            // for pure insertions, and AddIntraTextTags and RevertEdit rely on
                            // that.
                            if (range.OldLength != 0)
                                text = _model.Source.Lines[sourceLine.OldLineIndex].GetText(_model.Source.Settings, LineTextMode.Raw).Substring(range.OldStart, range.OldLength);
                            var edit = new ChangesetEdit.InlineEdit(fragment, text, lineState, this);
                            lineState.AddInlineEdit(edit);
                            edits.Add(edit);
                        }
                    }
                }
            }
            _edits = edits.ToArray();
            IsReady = true;
            _owner.ReplaceAdornments();
        }

        /// <summary>
        /// Rectangles are placed with Canvas coordinates in view space, using the brush of the
        /// given marker kind from the colour table.
        /// </summary>
        private Rectangle CreateRectangle(MarkerKind color, double left, double top, double width, double height)
        {
            var rc = new Rectangle { Fill = _owner._services.ColorTable.GetBrush(color), Width = width, Height = height };
            Canvas.SetLeft(rc, left);
            Canvas.SetTop(rc, top);
            return rc;
        }

        /// <summary>
        /// A pending block edit takes precedence: the whole line gets one rectangle as wide as the
        /// viewport, and no inline rectangles are drawn for it. Otherwise each pending inline edit
        /// with a positive length gets its own rectangle. Zero-length edits are pure deletions and
        /// are shown as intra-text tags instead.
        /// </summary>
        public void AddLineAdornment(ITextViewLine line, int lineIndex)
        {
            var lineState = _lines.TryGet(lineIndex);
            if (lineState != null && lineState.BlockEdit?.IsAccepted == false)
            {
                var rc = CreateRectangle(MarkerKind.ChangedLineBackground, line.Left, line.Top, _owner._view.ViewportWidth, line.Height);
                _owner._adornmentLayer.AddAdornment(new SnapshotSpan(line.Start, line.End), _lines[lineIndex], rc);
                return;
            }
            if (lineState?.HasInlineEdits == true)
            {
                foreach (var edit in lineState.InlineEdits2)
                {
                    if (edit.IsAccepted || edit.Length <= 0)
                        continue;
                    try
                    {
                        // Each edit is guarded separately, because stale offsets past the line end
                        // make the span constructor throw. One bad edit is logged and the rest are
                        // still drawn.
                        var span = new SnapshotSpan(line.Start + edit.StartOffset, line.Start + edit.StartOffset + edit.Length);
                        // A wrapped line can yield several bounds, and only the first is used.
                        // Without any bounds the default TextBounds is used.
                        var bounds = line.GetNormalizedTextBounds(span).FirstOrDefault();
                        // Kind is the fragment's old length, so a nonzero value means text
                        // replaced something and zero means plain inserted text.
                        var rc = CreateTextRectangle(edit.Kind > 0 ? MarkerKind.ReplacedTextBackground : MarkerKind.InsertedTextBackground, bounds);
                        _owner._adornmentLayer.AddAdornment(span, edit, rc);
                    }
                    catch (Exception ex)
                    {
                        Log.Errors.Report(ex, "failed to rebuild changeset adornments");
                    }
                }
            }
        }

        private Rectangle CreateTextRectangle(MarkerKind kind, TextBounds b)
        {
            return CreateRectangle(kind, b.Left, b.TextTop, b.Width, b.TextHeight);
        }

        /// <summary>
        /// Both tags are anchored at the start of the line. The leading edit is drawn above the
        /// line and the trailing edit below it. Accepted edits produce nothing, and tabs are
        /// expanded with the editor tab size.
        /// </summary>
        internal void AddInterLineTags(int lineIndex, List<ITagSpan<InterLineAdornmentTag>> list)
        {
            var lineState = _lines.TryGet(lineIndex);
            if (lineState?.LeadingEdit == null && lineState?.TrailingEdit == null)
                return;

            var start = _owner._view.TextSnapshot.GetLineFromLineNumber(lineIndex).Start;
            var expander = new TabExpander(_indentSize, false);

            var leading = lineState.LeadingEdit;
            if (leading != null && !leading.IsAccepted)
                list.Add(new InterLineSpan(_owner, start, leading.Lines.ArraySelect(t => expander.Expand(t)), true));
            var trailing = lineState.TrailingEdit;
            if (trailing != null && !trailing.IsAccepted)
                list.Add(new InterLineSpan(_owner, start, trailing.Lines.ArraySelect(t => expander.Expand(t)), false));
        }

        /// <summary>
        /// Only pending, zero-length edits that have old text are pure deletions, and each becomes
        /// struck-through text at its offset. The line start is looked up only once, and only when
        /// such an edit exists.
        /// </summary>
        public void AddIntraTextTags(int lineIndex, List<ITagSpan<IntraTextAdornmentTag>> list)
        {
            var lineState = _lines.TryGet(lineIndex);
            SnapshotPoint? start = null;
            foreach (var edit in (lineState?.InlineEdits2).EnsureNotNull())
            {
                var text = edit.Text;
                if (text != null && edit.Length == 0 && !edit.IsAccepted)
                {
                    if (start == null)
                        start = _owner._view.TextSnapshot.GetLineFromLineNumber(lineIndex).Start;
                    list.Add(new IntraTextSpan(_owner, start.Value + edit.StartOffset, text));
                }
            }
        }

        public void ApplyTextChange(IErrorSink etr)
        {
            if (!IsReady)
                return;

            _lineNumbersValid = false;

            if (etr.IsSingleLine())
            {
                // Edits entirely before the start stay where they are, edits overlapping the
                // replaced part are dismissed, and later edits move by delta. For example,
                // replacing characters 10..12 with three characters gives a new end of 13 and a
                // delta of 1, so an edit at 20..25 becomes 21..26.
                _lines.TryGet(etr.Start.Line)?.AdjustInlineEdits(etr.Start.CharOffset, etr.OldEnd.CharOffset, etr.NewEnd.CharOffset - etr.OldEnd.CharOffset);
                return;
            }

            // An empty old range, meaning a pure insertion, skips the deletion. An empty new
            // range, meaning a pure deletion, skips the insertion.
            if (etr.Start != etr.OldEnd)
                LineMapLinesDelete(new SourceRange(etr.Start, etr.OldEnd));
            if (etr.Start != etr.NewEnd)
                LineMapLinesInsert(new SourceRange(etr.Start, etr.NewEnd));
            InvalidateOverview();
        }

        /// <summary>
        /// Writes each entry's list index into its LineNumber. It runs lazily, just before
        /// navigation or revert code turns LineStates back into buffer lines.
        /// </summary>
        private void UpdateLineNumbers()
        {
            if (_lineNumbersValid)
                return;
            _lineNumbersValid = true;
            for (int i = 0; i < _lines.Count; i++)
            {
                var line = _lines[i];
                if (line != null)
                    line.LineNumber = i;
            }
        }

        /// <summary>
        /// Collapses the deleted lines into one entry. A same-line deletion only shifts offsets by
        /// minus its length.
        /// </summary>
        void LineMapLinesDelete(SourceRange deletedLines)
        {
            if (deletedLines.IsSameLine)
            {
                int cnt = deletedLines.ExclusiveEnd.CharOffset - deletedLines.InclusiveStart.CharOffset;
                _lines.TryGet(deletedLines.InclusiveStart.Line)?.AdjustInlineEdits(deletedLines.InclusiveStart.CharOffset, deletedLines.ExclusiveEnd.CharOffset, -cnt);
                return;
            }

            var ls = _lines.TryGet(deletedLines.InclusiveStart.Line);
            var le = _lines.TryGet(deletedLines.ExclusiveEnd.Line);
            if (ls == null && le == null)
            {
                for (int i = deletedLines.InclusiveStart.Line + 1; i < deletedLines.ExclusiveEnd.Line; i++)
                {
                    var middle = _lines.TryGet(i);
                    if (middle == null)
                        continue;
                    middle.BlockEdit?.Dismiss();
                    middle.LeadingEdit?.Dismiss();
                    middle.TrailingEdit?.Dismiss();
                    middle.InvalidateInlineEdits();
                }
                _lines.RemoveRange(deletedLines.InclusiveStart.Line, deletedLines.ExclusiveEnd.Line - deletedLines.InclusiveStart.Line);
                return;
            }

            // The merged line keeps what sits outside the deleted text: the start line's leading
            // insert, which sits above it, and the end line's trailing insert, which sits below
            // it.
            var mergedLine = new LineState();

            var leading = ls?.LeadingEdit;
            if (leading != null)
                mergedLine.AttachEdit(leading, true);
            var trailing = le?.TrailingEdit;
            if (trailing != null)
                mergedLine.AttachEdit(trailing, false);

            // When both boundary lines belong to the same block, the block survives, and any end
            // that pointed at a boundary line moves to the merged line.
            var sharedBlock = ls?.BlockEdit;
            if (sharedBlock != null && sharedBlock == le?.BlockEdit)
            {
                mergedLine.BlockEdit = sharedBlock;
                if (sharedBlock.StartLine == ls)
                    sharedBlock.StartLine = mergedLine;
                if (sharedBlock.EndLine == le)
                    sharedBlock.EndLine = mergedLine;
            }
            else
            {
                // When the boundary lines belong to different blocks, the first block now ends at
                // the merged line. If only the end line has a block, that block now starts at the
                // merged line.
                var firstBlock = ls?.BlockEdit;
                var lastBlock = le?.BlockEdit;
                if (firstBlock != null)
                {
                    mergedLine.BlockEdit = firstBlock;
                    if (firstBlock.StartLine == ls)
                        firstBlock.StartLine = mergedLine;
                    firstBlock.EndLine = mergedLine;
                }
                if (lastBlock != null)
                {
                    if (firstBlock == null)
                    {
                        mergedLine.BlockEdit = lastBlock;
                        lastBlock.StartLine = mergedLine;
                        if (lastBlock.EndLine == le)
                            lastBlock.EndLine = mergedLine;
                    }
                    else
                    {
                        // When both boundary lines have different blocks, the last block survives
                        // only if it goes on below the end line; it then starts at the next line.
                        // Otherwise it is dismissed, because the merged line already belongs to
                        // the first block.
                        bool continuesBelow = false;
                        if (lastBlock.EndLine != le)
                        {
                            var next = _lines.TryGet(deletedLines.ExclusiveEnd.Line + 1);
                            if (next != null && next.BlockEdit == lastBlock)
                            {
                                lastBlock.StartLine = next;
                                continuesBelow = true;
                            }
                        }
                        if (!continuesBelow)
                            lastBlock.Dismiss();
                    }
                }

                // Any other block found on a line in the deleted range, the end line included,
                // lies wholly inside the deleted text and is dismissed.
                for (int i = deletedLines.InclusiveStart.Line; i <= deletedLines.ExclusiveEnd.Line; i++)
                {
                    var block = _lines.TryGet(i)?.BlockEdit;
                    if (block != null && block != firstBlock && block != lastBlock)
                        block.Dismiss();
                }
            }

            ls?.AdjustInlineEdits(deletedLines.InclusiveStart.CharOffset, int.MaxValue, 0);
            le?.AdjustInlineEdits(0, deletedLines.ExclusiveEnd.CharOffset, -deletedLines.ExclusiveEnd.CharOffset);
            ls?.MoveInlineEdits(mergedLine, 0, 0);
            le?.MoveInlineEdits(mergedLine, deletedLines.InclusiveStart.CharOffset, 0);
            for (int i = deletedLines.InclusiveStart.Line + 1; i < deletedLines.ExclusiveEnd.Line; i++)
            {
                var middle = _lines.TryGet(i);
                middle?.InvalidateInlineEdits();
                middle?.LeadingEdit?.Dismiss();
                middle?.TrailingEdit?.Dismiss();
            }
            // Inserts anchored between the boundary lines go with the removed text.
            ls?.TrailingEdit?.Dismiss();
            le?.LeadingEdit?.Dismiss();

            // Removes the entries from the start line up to the end line, then stores the merged
            // line where the end line's entry now sits.
            _lines.RemoveRange(deletedLines.InclusiveStart.Line, deletedLines.ExclusiveEnd.Line - deletedLines.InclusiveStart.Line);
            _lines[deletedLines.InclusiveStart.Line] = mergedLine;
        }

        /// <summary>
        /// Splits one entry into several. A same-line insertion passes an end of 0, so nothing is
        /// dismissed. Edits starting at or after the insertion point move right, while a non-empty
        /// edit ending exactly there keeps its end. For example, inserting 4 characters at offset
        /// 10 moves an edit at 12..15 to 16..19 and leaves 5..10 as it is.
        /// </summary>
        void LineMapLinesInsert(SourceRange isv)
        {
            if (isv.IsSameLine)
            {
                var inserted = isv.ExclusiveEnd.CharOffset - isv.InclusiveStart.CharOffset;
                _lines.TryGet(isv.InclusiveStart.Line)?.AdjustInlineEdits(isv.InclusiveStart.CharOffset, 0, inserted);
                return;
            }

            var ls = _lines.TryGet(isv.InclusiveStart.Line);
            var extraLines = new LineState[isv.ExclusiveEnd.Line - isv.InclusiveStart.Line];
            // A start line without state needs only empty entries for the new lines.
            if (ls == null)
            {
                _lines.InsertRange(isv.InclusiveStart.Line + 1, extraLines);
                return;
            }

            // The last new line receives the text that followed the split point, so it takes over
            // the trailing insert, which has to stay below that text.
            var appendedLine = extraLines[extraLines.Length - 1] = new LineState();

            var trailing = ls.TrailingEdit;
            if (trailing != null)
                appendedLine.AttachEdit(trailing, false);

            // When the split line is inside a block, every new line joins the block. If the block
            // ended at the split line, its end moves to the last new line.
            var block = ls.BlockEdit;
            if (block != null)
            {
                for (int i = 0; i < extraLines.Length; i++)
                {
                    if (extraLines[i] == null)
                        extraLines[i] = new LineState();
                }
                foreach (var l in extraLines)
                    l.BlockEdit = block;

                if (block.EndLine == ls)
                    block.EndLine = appendedLine;
            }

            // Edits after the split point move to the last new line, with the shift mapping the
            // old offset to the new one. For example, splitting at (3,10) with a new end of (4,2)
            // moves an edit at 15 to 15 + 2 - 10 = 7.
            ls.MoveInlineEdits(appendedLine, isv.ExclusiveEnd.CharOffset - isv.InclusiveStart.CharOffset, isv.InclusiveStart.CharOffset);
            ls.AdjustInlineEdits(isv.InclusiveStart.CharOffset, int.MaxValue, 0);
            // New entries go after the split line, so the split line keeps its index.
            _lines.InsertRange(isv.InclusiveStart.Line + 1, extraLines);
        }

        /// <summary>
        /// Puts the buffer back to the old text of one edit, using LineNumber values that must be
        /// current. For a block, its lines are deleted together with their line breaks. For a
        /// removed-lines insert, the old lines are joined with no separator and inserted at the
        /// start of the anchor line (leading) or after its line break (trailing). For an inline
        /// edit, its current span is replaced by the old text, or by nothing for a pure insertion.
        /// </summary>
        private static void RevertEdit(IWpfTextView view, ChangesetEdit target)
        {
            var snapshot = view.TextBuffer.CurrentSnapshot;
            if (target is ChangesetEdit.BlockEdit block)
            {
                var fromLine = snapshot.GetLineFromLineNumber(block.StartLine.LineNumber);
                var toLine = snapshot.GetLineFromLineNumber(block.EndLine.LineNumber);
                view.TextBuffer.Replace(new Span(fromLine.Start.Position, toLine.EndIncludingLineBreak.Position - fromLine.Start.Position), "");
                return;
            }
            if (target is ChangesetEdit.LineInsertEdit insert)
            {
                var text = string.Join("", insert.Lines);
                int pos = -1;
                if (insert.Anchor?.LeadingEdit == insert)
                    pos = snapshot.GetLineFromLineNumber(insert.Anchor.LineNumber).Start.Position;
                else if (insert.Anchor?.TrailingEdit == insert)
                    pos = snapshot.GetLineFromLineNumber(insert.Anchor.LineNumber).EndIncludingLineBreak.Position;
                // When the edit is no longer in either slot of its anchor, no position is found
                // and nothing is inserted.
                if (pos >= 0)
                    view.TextBuffer.Replace(new Span(pos, 0), text);
            }
            else if (target is ChangesetEdit.InlineEdit inline)
            {
                int pos = snapshot.GetLineFromLineNumber(inline.Line.LineNumber).Start.Position + inline.StartOffset;
                view.TextBuffer.Replace(new Span(pos, inline.Length), inline.Text ?? "");
            }
        }

        /// <summary>
        /// Searching forward from (0,0) selects the first pending edit that starts after the
        /// document start, and wraps to the first pending edit when there is none.
        /// </summary>
        public void FocusNextEdit()
        {
            _navigation.SelectEdit(false, new SourceCoordinates(0, 0));
        }

        public void AcceptEdits(bool revert)
        {
            _navigation.AcceptAtCaret(revert);
        }

        /// <summary>
        /// Builds the popup content through the invoker. The result is null when the line has no
        /// source line to show.
        /// </summary>
        public CppSource.IContextProvider CreateDiffPopup(int line)
        {
            return ExtensibilityHelper.GetInstance().Invoker.Invoke<DiffPopupProvider>(() => CreateDiffContent(line));
        }

        private DiffPopupProvider CreateDiffContent(int line)
        {
            int linesBefore = CountSourceLines(line, -1, 5);
            int linesAfter = CountSourceLines(line, 1, 5);
            if (linesBefore == 0 || linesAfter == 0)
                return null;

            var sourceLines = new List<ChangesetModel.ChangesetLine>();
            var diffLines = new List<SimpleDiffPopup.DiffLine>();
            for (int i = line - linesBefore - 1; i < line + linesAfter; i++)
            {
                var sourceLine = _lines.TryGet(i)?.SourceLine;
                if (sourceLine != null)
                    sourceLines.Add(sourceLine);
            }
            if (sourceLines.Count == 0)
                return null;

            // The indentation common to all old texts and the one common to all new texts are
            // trimmed separately, so both sides of the popup start at column zero.
            string oldIndent = TextTrimmer.GetLeadingWhitespace(PairSplitter.FindCommonPrefix(sourceLines.Select(l => l.GetText(_model, true)), false));
            string newIndent = TextTrimmer.GetLeadingWhitespace(PairSplitter.FindCommonPrefix(sourceLines.Select(l => l.GetText(_model, false)), false));
            foreach (var sourceLine in sourceLines)
            {
                string oldText = sourceLine.GetText(_model, true);
                string newText = sourceLine.GetText(_model, false);
                diffLines.Add(new SimpleDiffPopup.DiffLine(sourceLine.TrimIndentation(oldText, true, oldIndent.Length), sourceLine.TrimIndentation(newText, false, newIndent.Length)));
            }
            return new DiffPopupProvider(diffLines, _diffBrushes ?? (_diffBrushes = BuildAdornmentTextBrushes()));
        }

        /// <summary>
        /// Slots 1 and 2 get foreground brushes for removed and added text, and slot 0 is left
        /// unset. Created once per session and cached in _diffBrushes.
        /// </summary>
        private ColoredTextBlockBrushes BuildAdornmentTextBrushes()
        {
            var brushes = new ColoredTextBlockBrushes(typeof(DiffTextKind), 3);
            brushes.BrushesByType[1] = new ColoredTextBlockBrushes.BrushPair(null, new SolidColorBrush(DiffColors.GetRemovedTextColor()));
            brushes.BrushesByType[2] = new ColoredTextBlockBrushes.BrushPair(null, new SolidColorBrush(DiffColors.GetAddedTextColor()));
            return brushes;
        }

        /// <summary>
        /// Returns how many consecutive lines, starting at the given line and moving by step, have
        /// a source line, up to the given maximum.
        /// </summary>
        private int CountSourceLines(int line, int step, int maximum)
        {
            int count = 0;
            while (count < maximum)
            {
                if (_lines.TryGet(line)?.SourceLine == null)
                    break;
                line += step;
                count++;
            }
            return count;
        }

        private string GetDisplayText(ModelLine line)
        {
            return line.GetText(_model.Source.Settings, LineTextMode.Expanded);
        }

        /// <summary>
        /// State of one buffer line. It holds at most one leading and one trailing removed-lines
        /// insert, the block it belongs to, its inline edits, its model source line and its
        /// collapsed-region count.
        /// </summary>
        private class LineState
        {
            /// <summary>
            /// Null until the first edit is added. MoveInlineEdits scans from the front and stops
            /// at the first edit that ends past the cut, so the list has to stay in offset order.
            /// </summary>
            private List<ChangesetEdit.InlineEdit> _inlineEdits;
            private int _collapsedLineCount;
            /// <summary>
            /// Starts at -1 so that no generation matches before the first recount, which produces
            /// generation 1.
            /// </summary>
            private int _collapsedGeneration = -1;

            public IEnumerable<ChangesetEdit.InlineEdit> InlineEdits2 => _inlineEdits.EnsureNotNull();

            public bool HasInlineEdits => _inlineEdits?.Count > 0;

            public ChangesetEdit.LineInsertEdit LeadingEdit { get; private set; }
            public ChangesetEdit.LineInsertEdit TrailingEdit { get; private set; }

            /// <summary>
            /// Detaches the edit from its previous anchor, but only if it held the same slot there,
            /// then stores it on this line. For example, a trailing insert moved from line A to a
            /// merged line clears A.TrailingEdit, so it is not drawn twice.
            /// </summary>
            public void AttachEdit(ChangesetEdit.LineInsertEdit edit, bool leading)
            {
                var previous = edit.Anchor;
                if (previous != null)
                {
                    if (leading)
                    {
                        if (previous.LeadingEdit == edit)
                            previous.LeadingEdit = null;
                    }
                    else if (previous.TrailingEdit == edit)
                        previous.TrailingEdit = null;
                }
                edit.Anchor = this;
                if (leading)
                {
                    LeadingEdit = edit;
                    return;
                }
                TrailingEdit = edit;
            }

            public ChangesetEdit.BlockEdit BlockEdit { get; set; }

            /// <summary>
            /// Stays -1 until UpdateLineNumbers runs.
            /// </summary>
            public int LineNumber { get; set; } = -1;

            public void ApplyMetrics(ChangesetModel.LineMetrics metrics)
            {
            }

            public void AddInlineEdit(ChangesetEdit.InlineEdit edit)
            {
                if (_inlineEdits == null)
                    _inlineEdits = new List<ChangesetEdit.InlineEdit>();
                _inlineEdits.Add(edit);
            }

            /// <summary>
            /// Returns the offset unchanged if it lies before start (or at start when keepAtStart
            /// is set), -1 if it lies inside [start, end), and offset + delta otherwise. For
            /// example, with start 10, end 12 and delta 1: 9 gives 9, 10 and 11 give -1, and 12
            /// gives 13.
            /// </summary>
            private int MapOffset(int offset, int start, int end, int delta, bool keepAtStart)
            {
                if (offset < start || keepAtStart && offset == start)
                    return offset;
                if (offset < end)
                    return -1;
                return offset + delta;
            }

            /// <summary>
            /// The end offset of a non-empty edit keeps its place when the change begins exactly at
            /// it, so typing right after an edit does not stretch it. A zero-length deletion marker
            /// at that point moves right instead. Edits with either end inside the changed range
            /// are dismissed and removed, and the index steps back after each removal.
            /// </summary>
            public void AdjustInlineEdits(int start, int end, int delta)
            {
                if (_inlineEdits == null)
                    return;
                for (int i = 0; i < _inlineEdits.Count; i++)
                {
                    var edit = _inlineEdits[i];
                    int newStart = MapOffset(edit.StartOffset, start, end, delta, false);
                    int newEnd = MapOffset(edit.EndOffset, start, end, delta, edit.Length > 0);
                    if (newStart < 0 || newEnd < 0)
                    {
                        edit.Dismiss();
                        _inlineEdits.RemoveAt(i);
                        i--;
                    }
                    else if (newStart != edit.StartOffset || newEnd != edit.EndOffset)
                        edit.SetRange(newStart, newEnd);
                }
            }

            /// <summary>
            /// Moves every edit that ends after fromOffset to the target and adds shift to its
            /// start; its length is kept. Edits ending at or before fromOffset stay on this line.
            /// </summary>
            public void MoveInlineEdits(LineState target, int shift = 0, int fromOffset = 0)
            {
                if (_inlineEdits.IsNullOrEmpty() || target == null)
                    return;
                if (target._inlineEdits == null)
                    target._inlineEdits = new List<ChangesetEdit.InlineEdit>();

                int first = 0;
                while (first < _inlineEdits.Count && _inlineEdits[first].EndOffset <= fromOffset)
                    first++;

                foreach (var edit in _inlineEdits.Skip(first))
                {
                    edit.Line = target;
                    edit.StartOffset += shift;
                    target._inlineEdits.Add(edit);
                }
                _inlineEdits.RemoveRange(first, _inlineEdits.Count - first);
            }

            /// <summary>
            /// Dismisses the edits but leaves them in the list. Being marked accepted, they are
            /// skipped by drawing, tagging and counting.
            /// </summary>
            public void InvalidateInlineEdits()
            {
                foreach (var edit in _inlineEdits.EnsureNotNull())
                    edit.Dismiss();
            }

            public ChangesetModel.ChangesetLine SourceLine { get; set; }

            public void SetCollapsedRegion(int generation, int lineCount)
            {
                _collapsedGeneration = generation;
                _collapsedLineCount = lineCount;
            }

            /// <summary>
            /// Returns zero unless the count was stored during the current recount, which is how
            /// stale region data is ignored.
            /// </summary>
            public int GetCollapsedLineCount(int generation)
            {
                if (generation != _collapsedGeneration)
                    return 0;
                return _collapsedLineCount;
            }

            /// <summary>
            /// A pending block wins over everything else. Otherwise pending inline edits are sorted
            /// by kind: no old text means inserted, no new length means deleted, and both present
            /// means replaced. More than one kind gives Mixed, and only accepted edits or none give
            /// None.
            /// </summary>
            public HighlightKind ComputeOverlayType()
            {
                if (BlockEdit?.IsAccepted == false)
                    return HighlightKind.ChangedBlock;
                if (_inlineEdits == null)
                    return HighlightKind.None;

                bool hasInserted = false, hasDeleted = false, hasReplaced = false;
                foreach (var edit in _inlineEdits)
                {
                    if (edit.IsAccepted)
                        continue;
                    if (edit.Kind == 0)
                        hasInserted = true;
                    else if (edit.Length == 0)
                        hasDeleted = true;
                    else
                        hasReplaced = true;
                }

                if (hasInserted)
                    return (hasDeleted || hasReplaced) ? HighlightKind.Mixed : HighlightKind.InsertedText;
                if (hasDeleted)
                    return (hasInserted || hasReplaced) ? HighlightKind.Mixed : HighlightKind.DeletedText;
                if (hasReplaced)
                    return (hasInserted || hasDeleted) ? HighlightKind.Mixed : HighlightKind.ReplacedText;
                return HighlightKind.None;
            }
        }

        /// <summary>
        /// Position of an edit, held through LineStates so it follows line moves. The position is
        /// only meaningful after UpdateLineNumbers. The default value has no lines and counts as
        /// invalid.
        /// </summary>
        private struct EditRange
        {
            public readonly LineState First;
            public readonly LineState Last;
            public readonly int StartOffset;
            public readonly int EndOffset;
            public readonly bool WholeLines;

            public EditRange(LineState first, LineState last, int startOffset, int endOffset, bool wholeLines)
            {
                First = first;
                Last = last;
                StartOffset = startOffset;
                EndOffset = endOffset;
                WholeLines = wholeLines;
            }

            public bool IsValid => First != null && Last != null;

            public int Compare(SourceCoordinates position)
            {
                if (First == null || Last == null)
                    return 0;
                if (WholeLines)
                {
                    if (position.Line < First.LineNumber)
                        return 1;
                    if (position.Line > Last.LineNumber)
                        return -1;
                    return 0;
                }

                var start = new SourceCoordinates(First.LineNumber, StartOffset);
                var end = new SourceCoordinates(Last.LineNumber, EndOffset);
                if (position < start)
                    return 1;
                if (position > end)
                    return -1;
                return 0;
            }
        }

        /// <summary>
        /// Navigation and acceptance backend for the bar buttons and the session's public commands.
        /// </summary>
        private class NavigationModel : IChangesetNavigation
        {
            private ChangesetSession _session;
            private int? _editCount;
            private int _editCountGeneration;

            public NavigationModel(ChangesetSession session)
            {
                _session = session;
            }

            /// <summary>
            /// Falls back to "???" when there is no document or the file name cannot be read.
            /// </summary>
            public string DocumentName
            {
                get
                {
                    try
                    {
                        var doc = _session._doc;
                        if (doc != null)
                            return PathHelper.GetFileName2(doc.FilePath);
                    }
                    catch
                    {
                    }
                    return "???";
                }
            }

            public bool IsPending { get; set; }

            public bool IsBusy { get; set; }

            public int EditCount
            {
                get
                {
                    if (_session._edits.IsNullOrEmpty())
                        return 0;
                    // The pending count is cached, and null or a changed generation means it is
                    // recomputed on the next read.
                    if (!_editCount.HasValue || _editCountGeneration != _session._generation)
                    {
                        _editCount = GetPendingEdits()?.Length ?? 0;
                        _editCountGeneration = _session._generation;
                    }
                    return _editCount.Value;
                }
                private set
                {
                    _editCount = value;
                }
            }

            public bool IsHighlighted => false;

            public event EventHandler CountChanged;
            public event EventHandler StateChanged;

            public void AcceptAtCaret(bool revert)
            {
                var edits = _session._edits;
                if (edits == null)
                    return;

                _session.UpdateLineNumbers();
                var selection = _session._owner.GetSelectionRange();
                var indices = new List<int>();
                for (int i = 0; i < edits.Length; i++)
                {
                    var edit = edits[i];
                    if (edit.IsAccepted)
                        continue;
                    var range = edit.GetHighlightRange();
                    if (range.IsValid && range.Compare(selection.InclusiveStart) >= 0)
                    {
                        if (range.Compare(selection.ExclusiveEnd) > 0)
                            break;
                        indices.Add(i);
                    }
                }

                // Nothing is accepted when no edit matches, and the user is warned instead.
                if (indices.Count == 0)
                {
                    ErrorLog.ShowWarning("No edits found at the current caret position. Please select one or more edits first.");
                    return;
                }

                // Bottom-to-top order matters when reverting: each buffer change then lies below
                // the remaining edits, so their line numbers, computed before the loop, stay
                // correct.
                indices.Reverse();
                foreach (int index in indices)
                {
                    var edit = edits[index];
                    edit.Accept();
                    if (revert)
                        RevertEdit(_session._owner._view, edit);
                    _editCount = _editCount - 1;
                }

                // After reverse(), indices[0] is the lowest-placed accepted edit. The caret moves
                // to the next pending edit after it, and Complete is requested once nothing is
                // pending.
                _session._owner.ReplaceAdornments();
                _session.UpdateLineNumbers();
                SelectNextAfter(indices[0]);
                if (EditCount == 0)
                    RaiseMessage(ReviewActions.Complete);
            }

            private void SelectNextAfter(int index)
            {
                var edits = _session._edits;
                if (edits.IsNullOrEmpty())
                    return;
                for (int i = 0; i < edits.Length; i++)
                {
                    // Example: with 5 edits and index 3, the candidates are checked in the order
                    // 4, 0, 1, 2, 3.
                    int candidate = (index + 1 + i) % edits.Length;
                    if (!edits[candidate].IsAccepted)
                    {
                        MoveCaretTo(edits[candidate].GetHighlightRange(), true);
                        return;
                    }
                }
            }

            public void RaiseMessage(ReviewAction action)
            {
                _session?.OnActionRequested(action);
            }

            public void SelectEdit(bool backward, SourceCoordinates? position = null)
            {
                var edits = GetPendingEdits();
                if (edits.IsNullOrEmpty())
                    return;

                if (!position.HasValue)
                    position = _session._owner.GetCaretPosition();

                _session.UpdateLineNumbers();
                // If no pending edit starts after the position, the forward search wraps to the
                // first edit and the backward search takes the last one.
                int selected = backward ? edits.Length - 1 : 0;
                for (int i = 0; i < edits.Length; i++)
                {
                    var range = edits[i].GetHighlightRange();
                    if (!range.IsValid)
                        continue;
                    int cmp = range.Compare(position.Value);
                    if (backward && cmp >= 0)
                    {
                        selected = i > 0 ? i - 1 : edits.Length - 1;
                        break;
                    }
                    if (!backward && cmp > 0)
                    {
                        selected = i;
                        break;
                    }
                }

                MoveCaretTo(edits[selected].GetHighlightRange(), true);
            }

            /// <summary>
            /// A whole-line range starting at offset 0 places the caret after the line's leading
            /// whitespace. The view is scrolled to the caret and focused.
            /// </summary>
            private void MoveCaretTo(EditRange range, bool ensureVisible)
            {
                if (range.First == null)
                    return;
                var view = _session._owner._view;
                var line = view.TextBuffer.CurrentSnapshot.GetLineFromLineNumber(range.First.LineNumber);
                int offset = range.StartOffset;
                if (range.WholeLines && offset == 0)
                    offset = TextTrimmer.GetLeadingWhitespace(line.GetText())?.Length ?? 0;
                view.Caret.MoveTo(line.Start + offset, PositionAffinity.Successor);
                if (ensureVisible)
                {
                    view.Caret.EnsureVisible();
                    view.VisualElement.Focus();
                }
            }

            /// <summary>
            /// Builds a new filtered array on every call, and returns null before RebuildEdits has
            /// run.
            /// </summary>
            private ChangesetEdit[] GetPendingEdits()
            {
                var edits = _session._edits;
                if (edits == null)
                    return null;
                return edits.ArrayWhere(e => !e.IsAccepted);
            }

            public void Notify(ReviewAction action)
            {
                _session.OnActionRaised(action);
            }
        }

        /// <summary>
        /// Turns the line map into overview blocks, measured in displayed rows rather than buffer
        /// lines. extraLines adds the struck-through rows drawn between lines and subtracts the
        /// lines hidden by collapsed regions.
        /// </summary>
        private class HighlightProvider : IHighlightBlockSource<HighlightKind>, IGenerationSource<HighlightKind>
        {
            private ChangesetSession _session;

            public HighlightProvider(ChangesetSession session)
            {
                _session = session;
            }

            public int Generation => _session._generation;

            public IEnumerable<HighlightBlock<HighlightKind>> GetHighlightBlocks()
            {
                var lines = _session._lines;
                int extraLines = 0;

                for (int currentLine = 0; currentLine < lines.Count; currentLine++)
                {
                    var line = lines.TryGet(currentLine);
                    if (line == null)
                        continue;

                    var leading = line.LeadingEdit;
                    if (leading != null && !leading.IsAccepted)
                    {
                        int count = leading.Lines.Length;
                        yield return new HighlightBlock<HighlightKind>(HighlightKind.DeletedLines, currentLine + extraLines, count);
                        extraLines += count;
                    }

                    var kind = line.ComputeOverlayType();
                    while (true)
                    {
                        int collapsed = line?.GetCollapsedLineCount(_session._outlinerGeneration) ?? 0;
                        if (collapsed == 0 || collapsed >= lines.Count - currentLine)
                            break;

                        for (int i = 0; i < collapsed; i++)
                        {
                            line = lines.TryGet(currentLine + i + 1);
                            var hiddenKind = line?.ComputeOverlayType() ?? HighlightKind.None;
                            var hiddenLeading = line?.LeadingEdit;
                            if (hiddenLeading != null && !hiddenLeading.IsAccepted)
                                hiddenKind = AdvancedScrollBar.CombineDiffOverlayTypes(hiddenKind, HighlightKind.DeletedLines);
                            kind = AdvancedScrollBar.CombineDiffOverlayTypes(kind, hiddenKind);
                        }

                        currentLine += collapsed;
                        extraLines -= collapsed;
                        line = lines.TryGet(currentLine);
                    }

                    if (kind != HighlightKind.None)
                        yield return new HighlightBlock<HighlightKind>(kind, currentLine + extraLines, 1);

                    // After a collapsed region, line is its last hidden line, so that line's
                    // trailing insert is placed on the row after the merged row.
                    var trailing = line?.TrailingEdit;
                    if (trailing != null && !trailing.IsAccepted)
                    {
                        int count = trailing.Lines.Length;
                        yield return new HighlightBlock<HighlightKind>(HighlightKind.DeletedLines, currentLine + extraLines + 1, count);
                        extraLines += count;
                    }
                }
            }
        }

        /// <summary>
        /// Base for all reviewable edits. Its constructor registers the edit with its source.
        /// Acceptance is one-way: once set, IsAccepted ignores every later set, so Accepted fires
        /// at most once, and the same set bumps the session generation.
        /// </summary>
        private abstract class ChangesetEdit : IReviewableEdit
        {
            protected readonly ChangesetSession OwnerSession;
            private readonly IEditSource _source;
            private bool _isAccepted;

            public abstract EditRange GetHighlightRange();

            public ChangesetEdit(IEditSource source, ChangesetSession session)
            {
                _source = source;
                OwnerSession = session;
                source.AttachEdit(this);
            }

            public IEditSource Source2 => _source;

            public bool IsAccepted
            {
                get
                {
                    return _isAccepted;
                }
                protected set
                {
                    if (_isAccepted)
                        return;
                    _isAccepted = value;
                    Accepted?.Invoke(this, new EditStateEventArgs());
                    OwnerSession?.InvalidateOverview();
                }
            }

            public event SmartTerminalEventHandler<IReviewableEdit, EditStateEventArgs> Accepted;

            public IReviewableEditCopy CreateCopy()
            {
                throw new NotSupportedException();
            }

            public void Accept()
            {
                IsAccepted = true;
            }

            /// <summary>
            /// Puts the edit in the same state as Accept, which hides it from drawing and counts.
            /// The line-map code uses it when the text an edit refers to has been deleted.
            /// </summary>
            public void Dismiss()
            {
                IsAccepted = true;
            }

            /// <summary>
            /// Added lines shown as one highlighted block. Its ends are LineStates that the
            /// line-map code moves when lines merge or split.
            /// </summary>
            public class BlockEdit : ChangesetEdit
            {
                public LineState StartLine { get; set; }
                public LineState EndLine { get; set; }

                public BlockEdit(IEditSource source, LineState startLine, LineState endLine, ChangesetSession session) : base(source, session)
                {
                    StartLine = startLine;
                    EndLine = endLine;
                }

                public override EditRange GetHighlightRange()
                {
                    if (StartLine != null && EndLine != null)
                        return new EditRange(StartLine, EndLine, 0, 0, true);
                    return default(EditRange);
                }
            }

            /// <summary>
            /// Lines removed from the old text, shown between buffer lines. Anchor is set by
            /// LineState.AttachEdit, and the highlight range is that anchor line.
            /// </summary>
            public class LineInsertEdit : ChangesetEdit
            {
                public readonly string[] Lines;

                public LineState Anchor { get; set; }

                public LineInsertEdit(IEditSource source, string[] lines, ChangesetSession session) : base(source, session)
                {
                    Lines = lines;
                }

                public override EditRange GetHighlightRange()
                {
                    if (Anchor != null)
                        return new EditRange(Anchor, Anchor, 0, 0, true);
                    return default(EditRange);
                }
            }

            /// <summary>
            /// Kind holds the fragment's old length and Length its new length, so Kind &gt; 0 means
            /// text was replaced and Length 0 means a pure deletion. Text is the old text, or null
            /// when nothing was removed.
            /// </summary>
            public class InlineEdit : ChangesetEdit
            {
                public readonly int Kind;
                public readonly string Text;

                public int StartOffset { get; set; }
                public int Length { get; private set; }
                public LineState Line { get; set; }

                public InlineEdit(ChangesetModel.ChangesetLine.Fragment fragment, string text, LineState line, ChangesetSession session) : base(fragment, session)
                {
                    var range = fragment.Range;
                    StartOffset = range.NewStart;
                    Kind = range.OldLength;
                    Length = range.NewLength;
                    Line = line;
                    Text = text;
                }

                public int EndOffset => StartOffset + Length;

                public void SetRange(int start, int end)
                {
                    StartOffset = start;
                    Length = end - start;
                }

                public override EditRange GetHighlightRange()
                {
                    if (Line != null)
                        return new EditRange(Line, Line, StartOffset, EndOffset, false);
                    return default(EditRange);
                }
            }
        }

        /// <summary>
        /// Every GetContext call builds a new popup from a copy of the lines and the shared
        /// brushes.
        /// </summary>
        private class DiffPopupProvider : CppSource.IContextProvider
        {
            private List<SimpleDiffPopup.DiffLine> _lines;
            private readonly ColoredTextBlockBrushes _brushes;

            public DiffPopupProvider(List<SimpleDiffPopup.DiffLine> lines, ColoredTextBlockBrushes brushes)
            {
                _lines = lines;
                _brushes = brushes;
            }

            public object GetContext()
            {
                var popup = new SimpleDiffPopup(_lines.ToArray(), _brushes);
                ExtensibilityHelper.GetInstance().Install(popup);
                return popup;
            }
        }
    }

    /// <summary>
    /// Removed lines drawn between buffer lines, tagged on a zero-length span. The reserved height
    /// is the font line height times the number of lines. For example, size 13 with a line spacing
    /// of 1.17 gives ceil(15.21) = 16, so 3 lines reserve 48. Without a typeface the line spacing
    /// counts as 1.
    /// </summary>
    private class InterLineSpan : ITagSpan<InterLineAdornmentTag>
    {
        private ChangesetTagger _owner;
        private string[] lines;
        private readonly Typeface itemFont;
        private readonly double itemFontSize;
        private readonly InterLineAdornmentTag tag;
        private readonly SnapshotSpan span;
        private double itemLineHeight;

        public InterLineSpan(ChangesetTagger owner, SnapshotPoint position, string[] lines, bool above)
        {
            _owner = owner;
            this.lines = lines.ArraySelect(lt => lt.TrimEnd());
            itemFont = owner.FontInfo.Editor.Typeface;
            itemFontSize = owner.FontInfo.Editor.Size;
            span = new SnapshotSpan(position, 0);
            itemLineHeight = Math.Ceiling(itemFontSize * (itemFont?.FontFamily.LineSpacing ?? 1));
            tag = new InterLineAdornmentTag(BuildTextBlock, above, itemLineHeight * lines.Length, HorizontalPositioningMode.Absolute, 0, null);
        }

        /// <summary>
        /// Built by the editor when the tag is shown. It uses the half-transparent editor
        /// foreground, strikethrough and the old-text background across the full viewport width.
        /// </summary>
        private UIElement BuildTextBlock(InterLineAdornmentTag arg1, IWpfTextView arg2, SnapshotPoint arg3)
        {
            return new TextBlock()
            {
                Width = arg2.ViewportWidth,
                Height = itemLineHeight * lines.Length,
                Background = _owner._services.ColorTable.GetBrush(MarkerKind.OldTextBackground),
                TextDecorations = TextDecorations.Strikethrough,
                Foreground = GUITools.ToBrush(_owner.FontInfo.Editor.Foreground, 128),
                Text = String.Join("\n", lines),
                FontFamily = itemFont?.FontFamily,
                FontSize = itemFontSize,
                FontWeight = itemFont?.Weight ?? default(FontWeight),
                FontStretch = itemFont?.Stretch ?? default(FontStretch)
            };
        }

        public InterLineAdornmentTag Tag => tag;
        public SnapshotSpan Span => span;
    }

    /// <summary>
    /// Deleted text shown inline at a zero-length span, built from the same struck-through style.
    /// With a typeface, the height is ceil(size × line spacing) and the baseline is rounded to half
    /// a pixel: size 13 with a baseline of 0.9 gives 11.7, which becomes 11.5. Without a typeface
    /// the tag takes its sizes from the element.
    /// </summary>
    private class IntraTextSpan : ITagSpan<IntraTextAdornmentTag>
    {
        private readonly ChangesetTagger _owner;
        private readonly IntraTextAdornmentTag _tag;
        private readonly SnapshotSpan _span;

        public IntraTextAdornmentTag Tag => _tag;
        public SnapshotSpan Span => _span;

        public IntraTextSpan(ChangesetTagger owner, SnapshotPoint position, string text)
        {
            _owner = owner;
            var font = owner.FontInfo.Editor.Typeface;
            var block = new TextBlock()
            {
                Background = _owner._services.ColorTable.GetBrush(MarkerKind.OldTextBackground),
                TextDecorations = TextDecorations.Strikethrough,
                Foreground = GUITools.ToBrush(_owner.FontInfo.Editor.Foreground, 128),
                Text = text,
                FontFamily = font?.FontFamily,
                FontSize = owner.FontInfo.Editor.Size,
                FontWeight = font?.Weight ?? default(FontWeight),
                FontStretch = font?.Stretch ?? default(FontStretch)
            };
            _span = new SnapshotSpan(position, 0);
            if (font != null)
            {
                double textHeight = Math.Ceiling(block.FontSize * font.FontFamily.LineSpacing);
                double baseline = Math.Round(block.FontSize * font.FontFamily.Baseline * 2) / 2;
                _tag = new IntraTextAdornmentTag(block, null, 0.0, baseline, textHeight, 0.0, null);
                return;
            }
            _tag = new IntraTextAdornmentTag(block, null);
        }
    }
}
