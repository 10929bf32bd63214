/*
 * Drives the CodeJumps labels and popups for C++ symbols: each registered label shows a summary of
 * a symbol's relations (references, calls and similar planes), and the controller tracks one
 * active background session that fetches data for the labels that need it. Retrigger is the hub:
 * it repaints every visible label from cached results, then, unless a session is already running
 * and no popup search was passed in, gathers pending requests into a new CodeJumpSession and runs
 * it on a new thread. When that thread ends, completion is posted back to the dispatcher captured
 * at construction, which completes the session and calls Retrigger again to pick up work that
 * arrived meanwhile. Popup searches go from CodeJumpSearchStarter into a CodeJumpSearch that turns
 * hits into reference quotes or relation lists, sharing the controller's last chosen plane,
 * revision counter and filter.
 */
using System;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;
using CppLanguageService;
using GalleRio.CppEngine;
using GalleRio.CppEngine.CodeJumps;
using GalleRio.IntelliSense;
using VisualGDB;
using Dravidor.GUI.WPF.Basics;
using CppProjectEngine.Settings;

public class CodeJumpsController
{
    /// <summary>
    /// Set when a popup anchored to a project starts a search, cleared when the user picks the None
    /// plane; decides whether the next anchored popup opens on None or on the last plane.
    /// </summary>
    bool bDefaultToBackground;
    /// <summary>
    /// Builds the popup for ShowPopup; when unset, ShowPopup returns null and nothing is shown.
    /// </summary>
    public Func<ICodeJumpsSearchStarter, object, ICodeJumpsPopup> PopupFactory;

    /// <summary>
    /// Last plane chosen in a popup; labels, new searches and starters all resolve it against their
    /// own symbol's options.
    /// </summary>
    private CodeJumpPlane _PriorCodeJumpPlane;

    /// <summary>
    /// Revision counter compared with each label's Revision to mark results as outdated; bumped by
    /// IncrementRevision.
    /// </summary>
    int _CurrentState;
    /// <summary>
    /// Text handed to IsVisible; only labels passing it are repainted or searched.
    /// </summary>
    string _Filter;

    private readonly ClangIntelliSenseService _Package;
    private readonly IAdvancedControlHost _Host;
    CodeJumpSession _m_ActiveSearch;

    /// <summary>
    /// Null values give null rather than throwing.
    /// </summary>
    internal object ConvertToText(n71.b value) => value?.ToString();

    /// <summary>
    /// A non-null anchor both turns on the project restriction in the starter and attaches a
    /// PopupPositioner that keeps the popup in place once a search begins.
    /// </summary>
    internal object ShowPopup(CodeSenseBackend backend, SearchTarget target, object anchor = null)
    {
        ICodeJumpsPopup popup = PopupFactory?.Invoke(new CodeJumpSearchStarter(this, backend, target, anchor != null), anchor);
        if (anchor != null && popup != null)
            new PopupPositioner(popup);
        return popup;
    }

    /// <summary>
    /// Captured at construction, so the controller must be built on the UI thread for RunSearch's
    /// completion to run there.
    /// </summary>
    private readonly Dispatcher _UIThread = Dispatcher.CurrentDispatcher;
    private readonly int _UIThreadId = Thread.CurrentThread.ManagedThreadId;

    /// <summary>
    /// Every registered label; all reads and writes go through a lock on this set.
    /// </summary>
    System.Collections.Generic.HashSet<CodeJumpLabel> _WatchedTextBlocks = new System.Collections.Generic.HashSet<CodeJumpLabel>();

    public CodeJumpsController(ClangIntelliSenseService package, IAdvancedControlHost host)
    {
        _Package = package;
        _Host = host;
    }

    private void CheckThread()
    {
    }

    /// <summary>
    /// The label starts at the current revision, so a result it later receives is compared against
    /// the revision at which its search was queued.
    /// </summary>
    internal void RegisterLabel(CodeSenseBackend backend, SearchTarget target, ILabelSink sink)
    {
        var label = new CodeJumpLabel { context = backend, Target = target, Sink = sink, Revision = _CurrentState };
        // The handler is attached before the label is added, so a sink that changes later always
        // drops its label from the watched set.
        sink.Changed += (sender, e) =>
        {
            lock (_WatchedTextBlocks)
                _WatchedTextBlocks.Remove(label);
        };
        lock (_WatchedTextBlocks)
            _WatchedTextBlocks.Add(label);
        // Repaints the labels and may start a session that includes the new one.
        Retrigger();
    }

    /// <summary>
    /// Snapshot taken under the lock so Retrigger can iterate without holding it while labels call
    /// into their sinks.
    /// </summary>
    CodeJumpLabel[] _ActiveWatchedTextBlocks
    {
        get { lock (_WatchedTextBlocks) return _WatchedTextBlocks.Where(s => IsVisible(s)).ToArray(); }
    }

    /// <summary>
    /// Makes every existing result older than the counter, so labels show "(outdated)" or
    /// "(updating...)" until a new search refreshes them.
    /// </summary>
    public void IncrementRevision()
    {
        _CurrentState++;
        Retrigger();
    }

    /// <summary>
    /// Repeating the same filter does nothing; a change repaints and searches the newly visible
    /// labels.
    /// </summary>
    public void SetFilter(string filter)
    {
        if (_Filter == filter)
            return;
        _Filter = filter;
        Retrigger();
    }

    CodeJumpSession _ActiveSearch
    {
        get => _m_ActiveSearch;
        set
        {
            CheckThread();
            _m_ActiveSearch = value;
        }
    }

    /// <summary>
    /// Maps the persisted code-jump scope to a flag: true is EntireSolution, false writes
    /// CurrentProject.
    /// </summary>
    public bool SearchEntireSolution2
    {
        get => _Package.Settings.Indexing.Search.CodeJumpScope == CppLanguageServiceSettings.ProjectSearchMode.EntireSolution;
        set
        {
            // The setting is saved right away, so a popup toggle persists without any further
            // call.
            _Package.Settings.Indexing.Search.CodeJumpScope = value ? CppLanguageServiceSettings.ProjectSearchMode.EntireSolution : CppLanguageServiceSettings.ProjectSearchMode.CurrentProject;
            _Package.Settings.Save();
        }
    }

    /// <summary>
    /// Passing the search to Retrigger forces a new session even when one is running; the old
    /// session is cancelled and replaced.
    /// </summary>
    internal ICodeJumpsSearchOperation StartSearch2(CodeSenseBackend backend, SearchTarget target)
    {
        var task = new CodeJumpSearch(backend, target, this);
        Retrigger(task);
        return task;
    }

    /// <summary>
    /// Runs on the worker thread started by Retrigger; the lookup runs here and everything after it
    /// is marshalled back to the UI thread.
    /// </summary>
    private void RunSearch(CodeJumpSession session)
    {
        using (var log = _Package.Logger.CreateContext(ContextLogger.Component.CodeJumps, null, false))
        {
            try
            {
                // A thrown exception is logged and recorded on the session through Fail; the
                // finally block still schedules completion either way.
                session.RunLookup(this, log);
            }
            catch (Exception ex)
            {
                log.ReportException(ex, "when querying CodeJumps data");
                session.Fail(ex);
            }
            finally
            {
                // BeginInvoke queues the work without blocking the worker thread, which then
                // disposes its log context; errors while applying results are only logged.
                _UIThread.BeginInvoke((Action)delegate ()
                {
                    try
                    {
                        // Only clears the active slot if no newer session replaced this one in the
                        // meantime.
                        if (_m_ActiveSearch == session) _m_ActiveSearch = null;
                        session.Complete();
                        // Runs again so labels that were skipped because this session was busy now
                        // get queued.
                        Retrigger();
                    }
                    catch (Exception ex)
                    {
                        log.ReportException(ex, "when applying CodeJumps data");
                    }
                });
            }
        }
    }

    /// <summary>
    /// Two passes over the same visible-label snapshot: first repaint text, then collect searches;
    /// a null search means a background refresh for labels only.
    /// </summary>
    void Retrigger(CodeJumpSearch search = null)
    {
        CheckThread();
        // Example: with three labels registered and the filter hiding one, TBs holds two and the
        // log reports two objects.
        var TBs = _ActiveWatchedTextBlocks;
        _Package.Logger.Log(ContextLogger.EntryType.Info, ContextLogger.Component.CodeJumps, string.Format("Updating CodeJumps labels for {0} objects...", TBs.Length), null, null);
        // Labels show "Loading..." when a popup search was passed in or the running session has a
        // host.
        foreach (var tb in TBs)
            tb.RefreshLabel(_PriorCodeJumpPlane, _CurrentState, search != null || (_m_ActiveSearch?.HasHost ?? false));

        // A background refresh never interrupts a running session; the completion of that session
        // calls Retrigger again.
        if (_m_ActiveSearch != null && search == null)
        {
            _Package.Logger.Log(ContextLogger.EntryType.Info, ContextLogger.Component.CodeJumps, "Another CodeJumps search is already in progress.", null, null);
            return;
        }

        // Each label decides in QueueSearch whether to register its own PlaneResult requests in
        // this session.
        var session = new CodeJumpSession(search);
        foreach (var tb in TBs)
            tb.QueueSearch(session, _PriorCodeJumpPlane, _CurrentState);

        // If no label registered anything, the session is dropped, and the active session, if any,
        // keeps running.
        if (session.IsIdle)
        {
            _Package.Logger.Log(ContextLogger.EntryType.Info, ContextLogger.Component.CodeJumps, "No CodeJumps labels need updating. Cancelling aggregate search.", null, null);
            return;
        }

        _Package.Logger.Log(ContextLogger.EntryType.Info, ContextLogger.Component.CodeJumps, "Starting a new CodeJumps search...", null, null);

        // Only reached with a popup search or when no session is active, so any running session is
        // cancelled before being replaced.
        _m_ActiveSearch?.Cancel2();
        _m_ActiveSearch = session;
        // A new thread per session; RunSearch posts the completion back to _UIThread.
        new Thread(() => RunSearch(session)).Start();
    }

    /// <summary>
    /// Visibility depends only on the target's Label and the current filter text.
    /// </summary>
    private bool IsVisible(CodeJumpLabel s)
    {
        return SourceFileUtils.k2(s.Target.Label, _Filter);
    }

    /// <summary>
    /// One row of a relations list; clicking it starts a definition search for its symbol and opens
    /// the definition once found.
    /// </summary>
    public class CodeJumpEntry : FoundRelations.Entity, IClickableEntity
    {
        public readonly SymbolSource Declaration;
        private CodeSenseBackend _Backend;
        private readonly ProjectContext _Project;

        internal CodeJumpEntry(CodeSenseBackend backend, SymbolSource declaration, FoundRelations.IconType icon, ProjectContext project)
        {
            Declaration = declaration;
            this.Icon = icon;
            _Backend = backend;
            _Project = project;
            // The last argument is 1 only for down-arrow rows, so arrow rows and other rows can
            // format their name differently.
            Name = RdbInfoBlock.RdbTypeInfo.d(declaration.d(), null, (icon == FoundRelations.IconType.DownArrow) ? 1 : 0);
            FullName = declaration.d();
        }

        /// <summary>
        /// The search is built here, but it starts in a posted UI-thread action;
        /// NavigateToResolvedObject runs as its callback.
        /// </summary>
        public void HandleClick()
        {
            var target = new GlobalSymbolSearch.SearchTarget { Source = Declaration, Kind = SymbolKind.Definition };
            var spec = new GlobalSymbolSearch.SearchSpec(target, null) { Callback = NavigateToResolvedObject };
            // The search scope comes from the FindDefinitionScope setting, not from the CodeJumps
            // scope.
            var search = new GlobalSymbolSearch(_Backend, _Backend.Plugin.Settings.Indexing.Search.FindDefinitionScope, new[] { spec });
            _Backend.Plugin.PostToUiThread(() =>
            {
                var kind = new SearchTargetKind { l = Declaration.b, c = Declaration.e ? bz.ExactDefinition : bz.Exact, e = Name };
                _Backend.Plugin.Telemetry.StartMultiProjectSearch(_Backend, search, kind, spec, false, true);
            });
        }

        /// <summary>
        /// Any failure, including no matching location, ends in ReportError instead of propagating
        /// out of the callback.
        /// </summary>
        private void NavigateToResolvedObject()
        {
            try
            {
                // A null l in the lookup result means the symbol could not be resolved, and
                // navigation is skipped.
                SearchTargetKind resolved = _Backend.GetSymbolInfo(_Project, Declaration.a(), 0);
                bool bNavigated = false;
                if (resolved.l != null)
                {
                    var match = _Backend.GetSymbolAt(_Project, resolved, SearchFlags.Definition);
                    // Picks the first location passing the bit test; when none does, the default
                    // value has a null d and nothing opens.
                    ReferenceLocation chosen = match?.f?.FirstOrDefault(a => ((int)a.c & 4) == 4) ?? default(ReferenceLocation);
                    if (chosen.d != null)
                    {
                        TextRange range = _Backend.GetSourceLocation(chosen.d, chosen.b);
                        _Backend.OpenTextView(chosen.d, range);
                        bNavigated = true;
                    }
                }
                // Turns every path that did not open an editor into a reported error naming the
                // declaration.
                if (!bNavigated)
                    throw new Exception("Could not locate the definition of " + Declaration.d());
            }
            catch (Exception ex)
            {
                _Backend.Plugin.ReportError(ex);
            }
        }
    }

    /// <summary>
    /// Keeps a popup's bottom edge fixed on screen while it resizes during a search, so it grows
    /// upward instead of jumping.
    /// </summary>
    class PopupPositioner
    {
        private ICodeJumpsPopup _LastPopup;
        private Popup _Popup;
        FrameworkElement _SourceFrame;
        Point _PreChangePosition;

        /// <summary>
        /// Only subscribes; the popup and its frame are found later when the popup's content is
        /// attached to a visual parent.
        /// </summary>
        public PopupPositioner(ICodeJumpsPopup popup)
        {
            _LastPopup = popup;
            _LastPopup.VisualParentChanged += _LastPopup_VisualParentChanged;
            _LastPopup.SearchStarting += Popup_SearchStarting;
            _LastPopup.RequestClosePopup += Popup_RequestClosePopup;
        }

        private void Popup_RequestClosePopup()
        {
            if (_Popup != null)
                _Popup.IsOpen = false;
        }

        /// <summary>
        /// Records the bottom-left corner of the frame in screen coordinates before results change
        /// the popup's size, then switches to custom placement; failures are only logged.
        /// </summary>
        private void Popup_SearchStarting()
        {
            try
            {
                if (_Popup != null && _SourceFrame != null)
                {
                    _PreChangePosition = _SourceFrame.PointToScreen(new Point(0, _SourceFrame.ActualHeight));
                    _Popup.Placement = PlacementMode.Custom;
                    _Popup.CustomPopupPlacementCallback = CustomPlacementCallback;
                }
            }
            catch (Exception ex)
            {
                dy.m.b(ex, "failed to remember popup position when starting search");
            }
        }

        /// <summary>
        /// WPF calls this on each layout of a custom-placed popup, passing the popup's current
        /// size.
        /// </summary>
        private CustomPopupPlacement[] CustomPlacementCallback(Size popupSize, Size targetSize, Point offset)
        {
            // Example: remembered point (100, 500) on screen and a popup 300 tall give (100, 200),
            // so the popup's bottom stays at 500.
            Point rp = _PreChangePosition + new Vector(0, -popupSize.Height);
            var mapped = _Popup?.PlacementTarget?.PointFromScreen(rp);
            Point primaryPosition = mapped ?? rp;
            // Custom placement offsets are measured from the placement rectangle, so its corner is
            // subtracted; without a placement target the screen point is used unconverted.
            primaryPosition.Offset(-_Popup.PlacementRectangle.Left, -_Popup.PlacementRectangle.Top);
            return new CustomPopupPlacement[]
            {
                new CustomPopupPlacement(primaryPosition, PopupPrimaryAxis.Vertical),
            };
        }

        /// <summary>
        /// Walks from the new parent up to the tree root; when more than one PopupRoot lies above,
        /// the outermost one found last is kept.
        /// </summary>
        private void _LastPopup_VisualParentChanged(DependencyObject obj)
        {
            for (DependencyObject walk = obj; walk != null; walk = VisualTreeHelper.GetParent(walk))
            {
                var fe = walk as FrameworkElement;
                if (fe != null)
                {
                    // Matches the WPF host element by type name, then takes the Popup that owns it
                    // logically.
                    if (walk?.GetType()?.Name == "PopupRoot")
                    {
                        if (LogicalTreeHelper.GetParent(walk) is Popup popup)
                        {
                            _Popup = popup;
                            _SourceFrame = fe;
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Links a popup to the controller: it picks the plane the popup opens on, lists the planes
    /// allowed for the symbol, and starts searches that remember the user's choices.
    /// </summary>
    class CodeJumpSearchStarter : ICodeJumpsSearchStarter
    {
        private CodeJumpsController _Manager;
        private CodeSenseBackend _Session;
        private readonly bool _AddRestrictToGivenProject;
        private SearchTarget _Options;
        private readonly CodeJumpPlane _InitialPlane;
        private readonly CodeJumpPlane[] _AvailablePlanes;

        public CodeJumpSearchStarter(CodeJumpsController manager, CodeSenseBackend session, SearchTarget options, bool addRestrictToGivenProject)
        {
            _Manager = manager;
            _Session = session;
            _AddRestrictToGivenProject = addRestrictToGivenProject;
            _Options = options;

            // Anchored popups open on None until a search from one sets bDefaultToBackground;
            // unanchored ones always open on the last plane.
            if (addRestrictToGivenProject && !_Manager.bDefaultToBackground)
                _InitialPlane = CodeJumpPlane.None;
            else
                _InitialPlane = _Manager._PriorCodeJumpPlane;

            // A plane is offered only if resolving it for this symbol's options leaves it
            // unchanged, so planes that would be remapped are left out.
            _AvailablePlanes = Enum.GetValues(typeof(CodeJumpPlane)).OfType<CodeJumpPlane>().Where(p
                => CodeJumpTexts.ResolvePlane(options.Options, p) == p)
                .ToArray();
        }

        public CodeJumpPlane InitialPlane => _InitialPlane;
        public CodeJumpPlane[] AvailablePlanes => _AvailablePlanes;

        /// <summary>
        /// Picking None starts nothing and makes later anchored popups open on None again; null
        /// keeps the prior plane and still searches.
        /// </summary>
        public ICodeJumpsSearchOperation StartSearch(CodeJumpPlane? plane)
        {
            if (plane == CodeJumpPlane.None)
            {
                _Manager.bDefaultToBackground = false;
                return null;
            }
            // Stored before StartSearch2, since the new CodeJumpSearch reads the prior plane in
            // its constructor.
            if (plane.HasValue)
                _Manager._PriorCodeJumpPlane = plane.Value;
            if (_AddRestrictToGivenProject)
                _Manager.bDefaultToBackground = true;
            return _Manager.StartSearch2(_Session, _Options);
        }

        public bool SearchEntireSolution
        {
            get => _Manager.SearchEntireSolution2;
            set => _Manager.SearchEntireSolution2 = value;
        }
    }

    /// <summary>
    /// Immutable description of the symbol a label or popup searches for, built from either of two
    /// symbol descriptions.
    /// </summary>
    public struct SearchTarget
    {
        public readonly ProjectContext Document;
        public readonly string Label;
        public readonly SymbolKind2 Options;
        public readonly bool IsExact;
        public readonly string DisplayName;
        public readonly SymbolSource Symbol;
        private readonly string _Text;

        public SearchTarget(RdbInfoBlock.RdbTypeInfo type, ProjectContext document, uint flags, string label, SymbolKind2 options)
        {
            _Text = type.ToString();
            DisplayName = type.f(null);
            Symbol = type.h();
            Document = document;
            // Exact only when both top bits are clear; example: flags 0x40000000 gives false,
            // 0x00000010 gives true.
            IsExact = (flags & 0xC0000000u) == 0u;
            Label = label;
            Options = options;
        }

        public SearchTarget(SearchTargetKind kind, ProjectContext document, string label)
        {
            _Text = kind.i().ToString();
            DisplayName = RdbInfoBlock.RdbTypeInfo.d(_Text, null, 0);
            Symbol = kind.k();
            Document = document;
            // Every bit of bz.Exact must be present in kind.c, not just one of them.
            IsExact = (kind.c & bz.Exact) == bz.Exact;
            Label = label;
            Options = kind.b;
        }

        /// <summary>
        /// A zero Options value or a null Label rules out a search whatever the document check
        /// returns.
        /// </summary>
        public bool CanSearch => Document.c() && Label != null && Options != 0;

        public override string ToString() => _Text;
    }

    /// <summary>
    /// Per-label state: the last text shown, the cached result text and the plane and revision it
    /// belongs to.
    /// </summary>
    class CodeJumpLabel
    {
        public ILabelSink Sink;
        public CodeSenseBackend context;
        public SearchTarget Target;
        /// <summary>
        /// Set from the controller revision at registration and later from the revision stored in
        /// the applied result.
        /// </summary>
        public int Revision;
        private string _LastText;
        private bool _Outdated;
        private bool _HasResult;
        private string _ResultText;
        private CodeJumpPlane _ResultPlane;

        /// <summary>
        /// Runs from the session's OnComplete callback; secondary is null for planes that have no
        /// reverse search.
        /// </summary>
        public void ApplyResult(PlaneResult primary, PlaneResult secondary)
        {
            _HasResult = true;
            // A partial result with no hits leaves no text, so the label keeps showing "Show ..."
            // or "Loading ...".
            if ((primary.Hits?.Length ?? 0) == 0 && primary.IsPartial)
                _ResultText = null;
            else
                _ResultText = CodeJumpTexts.DescribeResults(Target.Options, primary.Plane2, primary.Hits?.Length ?? 0, secondary?.Hits?.Length ?? 0, false);
            // Partial results stay marked outdated, so the next host-driven session queues this
            // label again.
            _Outdated = primary.IsPartial;
            Revision = primary.Version;
            _ResultPlane = primary.Plane2;
        }

        /// <summary>
        /// Builds the text from the cached result, the current revision and the loading flag, and
        /// sends it only when it differs from the last text sent.
        /// </summary>
        public void RefreshLabel(CodeJumpPlane plane, int revision, bool loading)
        {
            plane = CodeJumpTexts.ResolvePlane(Target.Options, plane);
            // A result for another plane is thrown away, so switching planes turns the label back
            // into "Show ...".
            if (plane != _ResultPlane)
                _ResultText = null;

            string text;
            if (_ResultText == null)
            {
                if (loading)
                    text = "Loading " + CodeJumpTexts.GetPlaneVerb(plane, Target.Options) + "...";
                else
                    text = "Show " + CodeJumpTexts.GetPlaneVerb(plane, Target.Options);
            }
            else
            {
                text = _ResultText;
                // Example: cached "3 callers" at revision 5 with the counter at 6 reads "3 callers
                // (updating...)" while loading and "3 callers (outdated)" otherwise.
                if (revision != Revision || _Outdated)
                {
                    if (loading)
                        text += " (updating...)";
                    else
                        text += " (outdated)";
                }
            }

            // Avoids calling the sink when nothing changed, since Retrigger repaints every visible
            // label on each call.
            if (text != _LastText)
            {
                _LastText = text;
                Sink.ShowLabel(new LabelContent { Text = text });
            }
        }

        /// <summary>
        /// Decides whether this label needs data and, if so, registers one or two PlaneResult
        /// requests in the session.
        /// </summary>
        public void QueueSearch(CodeJumpSession session, CodeJumpPlane plane, int revision)
        {
            // Sessions with a host refresh anything stale; others only fill labels that never got
            // a result.
            if (session.HasHost)
            {
                if (Revision == revision && _ResultText != null && !_Outdated)
                    return;
            }
            else if (_HasResult)
                return;

            plane = CodeJumpTexts.ResolvePlane(Target.Options, plane);
            // A non-exact target throws here, and the exception leaves Retrigger to whatever
            // triggered it.
            if (Target.IsExact)
            {
                var primary = new PlaneResult(context, Target, CodeJumpTexts.ToSearchKind(plane), revision, plane);
                session.Register(context, primary);
                PlaneResult secondary = null;
                // References and DirectlyResolvedFunctionCalls use one search; other planes add a
                // reverse search for the second count.
                switch (plane)
                {
                    case CodeJumpPlane.References:
                    case CodeJumpPlane.DirectlyResolvedFunctionCalls:
                        break;
                    default:
                        secondary = new PlaneResult(context, Target, CodeJumpTexts.ToSearchKind(plane) | SymbolKind.Reverse, revision, plane);
                        session.Register(context, secondary);
                        break;
                }
                // The result is applied only when the whole session completes, not as each request
                // finishes.
                session.OnComplete(() => ApplyResult(primary, secondary));
            }
            else
                throw new Exception("CodeJumps are not supported for objects with local IDs");
        }
    }

    /// <summary>
    /// A search shown in a popup: it queues its own requests into a session and, after completion,
    /// publishes progress, an error message, reference quotes or relations through change
    /// notifications.
    /// </summary>
    public class CodeJumpSearch : NotifyPropertyChangedImpl, ICodeJumpsSearchOperation
    {
        private struct HighlightColors
        {
            public Color Background;
            public Color Foreground;
        }

        internal readonly CodeSenseBackend context;
        private readonly SearchTarget _Options;
        private readonly CodeJumpsController _Manager;

        PlaneResult _Locations;
        PlaneResult _LocationsCache;
        HighlightColors[] _HighlightColors;
        bool _Cancelled, _Background;
        ProgressRecord _Progress;
        bool _Completed;
        MessageRecord _Message;
        FoundReferences _References;
        readonly Typeface _Typeface;
        readonly double _FontSize;
        readonly CodeJumpPlane _Plane;
        FoundRelations _Relations;

        internal CodeJumpSearch(CodeSenseBackend backend, SearchTarget options, CodeJumpsController manager)
        {
            manager.CheckThread();
            // The colour table is indexed by the brush type's numeric value and grown to the
            // largest index requested; gaps keep the default colour.
            _HighlightColors = new HighlightColors[0];
            foreach (HighlightBrushType b in new HighlightBrushType[] { HighlightBrushType.AdditionOperator, HighlightBrushType.Type, HighlightBrushType.ProjectInternalFunction, HighlightBrushType.ProjectInternalVariable })
            {
                int iIndex = (int)b;
                if (iIndex >= _HighlightColors.Length)
                    Array.Resize(ref _HighlightColors, iIndex + 1);
                manager._Host.GetSymbolResultHighlightColors(b, out var fg, out var bg);
                _HighlightColors[iIndex].Foreground = CodeJumpTexts.ToMediaColor(fg);
                _HighlightColors[iIndex].Background = CodeJumpTexts.ToMediaColor(bg);
            }

            var settings = backend.Plugin.IdeServices?.b?.GetMemoryVisualSettings();
            // With no settings available the default struct is used, so the font and size take
            // their default values.
            MemoryVisualSettings f = settings.GetValueOrDefault();
            _Typeface = f.Font;
            _FontSize = f.FontSize;

            context = backend;
            _Options = options;
            _Manager = manager;
            // The plane is fixed at creation; later plane changes in the controller do not affect
            // this search.
            _Plane = CodeJumpTexts.ResolvePlane(_Options.Options, manager._PriorCodeJumpPlane);
            this.Progress = new ProgressRecord("Loading...", "Loading " + CodeJumpTexts.GetPlaneVerb(manager._PriorCodeJumpPlane, options.Options) + " for " + options.DisplayName + "...", -1);
        }

        public bool IsCancelled
        {
            get => _Cancelled;
            private set => _Cancelled = value;
        }
        public bool IsBackground
        {
            get => _Background;
            private set => _Background = value;
        }

        /// <summary>
        /// Progress, Message and References form a priority: a message hides progress, and results
        /// show only when both are null; each setter notifies all three.
        /// </summary>
        public ProgressRecord Progress
        {
            get => _Message == null ? _Progress : null;
            set
            {
                _Progress = value;
                OnPropertyChanged(nameof(Progress));
                OnPropertyChanged(nameof(Message));
                OnPropertyChanged(nameof(References));
            }
        }

        public bool SearchCompleted
        {
            get => _Completed;
            set
            {
                _Completed = value;
                OnPropertyChanged(nameof(SearchCompleted));
            }
        }

        public MessageRecord Message
        {
            get => _Message;
            set
            {
                _Message = value;
                OnPropertyChanged(nameof(Progress));
                OnPropertyChanged(nameof(Message));
                OnPropertyChanged(nameof(References));
            }
        }

        public FoundReferences References
        {
            // Example: after FinishSearch sets Progress to null and no message, the stored
            // references become visible.
            get => (_Message == null && _Progress == null) ? _References : null;
            set
            {
                _References = value;
                OnPropertyChanged(nameof(References));
            }
        }

        public Typeface SourceCodeFont => _Typeface;
        public double SourceCodeFontSize => _FontSize;

        public CodeJumpPlane Plane => _Plane;
        public FoundRelations Relations
        {
            // Same rule as References: hidden while progress or a message is set.
            get => (_Message == null && _Progress == null) ? _Relations : null;
            set
            {
                _Relations = value;
                OnPropertyChanged(nameof(Relations));
            }
        }

        public void Cancel()
        {
            IsCancelled = true;
        }

        public void SetError(Exception ex)
        {
            Message = new MessageRecord(ex);
        }

        internal void ReportCacheProgress(GlobalSymbolSearch.SearchProgress si)
        {
            Progress = new ProgressRecord("Updating cache...", si.Message, si.Fraction);
        }

        /// <summary>
        /// Stores this search's plane as the controller's prior plane before registering requests,
        /// so labels repaint on the same plane.
        /// </summary>
        internal void QueueSearchResults(CodeJumpSession session)
        {
            // Same split as CodeJumpLabel.QueueSearch: references and directly resolved calls get
            // no reverse search.
            var plane = _Manager._PriorCodeJumpPlane = Plane;
            if (_Options.IsExact)
            {
                var kind = CodeJumpTexts.ToSearchKind(plane);
                _Locations = new PlaneResult(context, _Options, kind, _Manager._CurrentState, _Manager._PriorCodeJumpPlane);
                session.Register(context, _Locations);

                switch (plane)
                {
                    case CodeJumpPlane.References:
                    case CodeJumpPlane.DirectlyResolvedFunctionCalls:
                        break;
                    default:
                        _LocationsCache = new PlaneResult(context, _Options, kind | SymbolKind.Reverse, _Manager._CurrentState, _Manager._PriorCodeJumpPlane);
                        session.Register(context, _LocationsCache);
                        break;
                }
            }
            else
                throw new Exception("CodeJumps are not supported for objects with local IDs");
        }

        /// <summary>
        /// Types outside the colour table fall back to entry 0.
        /// </summary>
        protected ColoredTextBlock2 CreateTextBlock(string strText, HighlightBrushType eType = HighlightBrushType.Unknown, bool bMonoSpaced = false)
        {
            int iIndex = (int)eType;
            if (iIndex >= _HighlightColors.Length)
                iIndex = 0;

            return new ColoredTextBlock2(strText, _HighlightColors[iIndex].Foreground, _HighlightColors[iIndex].Background, bMonoSpaced);
        }

        /// <summary>
        /// Builds a one-line preview: a "file (line, column)" title, then the trimmed line split
        /// around the matched span, which gets the symbol's highlight colour.
        /// </summary>
        private ColoredTextBlock2[] BuildPreviewStrings(string shortName, HighlightFlags flags, CodeSenseBackend.TextSlice ss)
        {
            var title = CreateTextBlock(string.Format("{0} ({1}, {2})", shortName, ss.e + 1, ss.f + 1), HighlightBrushType.Unknown, false);

            // An out-of-range span is reset to empty at column 0 instead of being used.
            if (ss.f < 0 || ss.f >= ss.b.Length || ss.f + ss.a > ss.b.Length)
            {
                ss.f = 0;
                ss.a = 0;
            }
            try
            {
                string trimmed = ss.b.Trim();
                // Converts the column to an index in the trimmed text; example: "    foo(x);" with
                // f 4 and a 3 gives adj 0 and splits into "", "foo", "(x);".
                int adj = ss.f - (ss.b.Length - ss.b.TrimStart().Length);

                return new ColoredTextBlock2[]
                {
                    title,
                    CreateTextBlock(": "),
                    CreateTextBlock(trimmed.Substring(0, adj), HighlightBrushType.Unknown, true),
                    CreateTextBlock(trimmed.Substring(adj, ss.a), SymbolSearchView.ToBrushType(flags), true),
                    CreateTextBlock(trimmed.Substring(adj + ss.a), HighlightBrushType.Unknown, true),
                };
            }
            catch
            {
                // Reached when the span starts inside leading whitespace or runs into trimmed
                // trailing whitespace, so Substring throws; the whole untrimmed line is shown
                // without highlight.
                return new ColoredTextBlock2[]
                {
                    title,
                    CreateTextBlock(": "),
                    CreateTextBlock(ss.b, HighlightBrushType.Unknown, true),
                };
            }
        }

        /// <summary>
        /// The icon depends on the primary plane; a search with no primary result is treated as
        /// References and gets no icon.
        /// </summary>
        private FoundRelations.Entity CreateEntity(SymbolSource rw, bool Accept)
        {
            FoundRelations.IconType eIcon;
            switch (_Locations?.Plane2 ?? CodeJumpPlane.References)
            {
                case CodeJumpPlane.IncomingCalls:
                case CodeJumpPlane.DirectlyResolvedFunctionCalls:
                    // The root entity is created with Accept true and hits with false, so on call
                    // planes the root and its hits get opposite arrows.
                    if (Accept != hh1.f(_Options.Options))
                        eIcon = FoundRelations.IconType.UpArrow;
                    else
                        eIcon = FoundRelations.IconType.DownArrow;
                    break;
                case CodeJumpPlane.ForwardWhenFinishedExecutionToCaller:
                case CodeJumpPlane.BackwardWhenFinishedExecutionToCaller:
                    eIcon = FoundRelations.IconType.DownArrow;
                    break;
                case CodeJumpPlane.Siblings:
                    eIcon = FoundRelations.IconType.SameName;
                    break;
                default:
                    eIcon = FoundRelations.IconType.NoIcon;
                    break;
            }
            return new CodeJumpEntry(context, rw, eIcon, _Options.Document);
        }

        /// <summary>
        /// Runs after the session completes; clearing Progress first lets results or the message
        /// become visible once they are set.
        /// </summary>
        public void FinishSearch()
        {
            using (var Stats = _Manager._Package.Logger.CreateContext(ContextLogger.Component.CodeJumps, null, false))
            {
                // With no message set, clearing progress exposes References and Relations.
                Progress = null;

                var dpyLLocations = _Locations?.Hits ?? new GlobalSymbolSearch.SearchHit[0];
                var dpyOLocations = _LocationsCache?.Hits ?? new GlobalSymbolSearch.SearchHit[0];

                // No hits in either direction replaces the results with a message naming the plane
                // and the symbol.
                if (dpyLLocations.Length == 0 && dpyOLocations.Length == 0)
                {
                    Message = new MessageRecord("Could not find any " + CodeJumpTexts.GetPlaneVerb(_Locations?.Plane2 ?? CodeJumpPlane.References, _Options.Options) + " for " + _Options.DisplayName + ".");
                }
                else if (_Locations?.Plane2 == CodeJumpPlane.References)
                {
                    FoundReferences rs = new FoundReferences();
                    // Groups hits by file path compared case-insensitively, so one file record is
                    // made per file.
                    foreach (var g in dpyLLocations.GroupBy(x => x.Symbol.b.ToLower()))
                    {
                        try
                        {
                            var gd = g.OrderBy(a => a.Symbol.a).ToArray();
                            var q = g.First().Owner;
                            int[] queries = gd.Select(a => a.Symbol.a).ToArray();

                            // Previews are matched to the sorted hits by index, so one preview per
                            // query in the same order is required.
                            var previews = q.GetLineRanges(g.First().Symbol.b, queries);
                            string actual = g.First().Symbol.b;

                            string shortName = IncludePathHelper.h(actual);
                            var rec = rs.AddFileRecord(actual);
                            // A failure in one file is logged and that file is skipped; the
                            // summary still counts all hits.
                            for (int i = 0; i < previews.Length; i++)
                            {
                                var p = previews[i];
                                rec.AddQuote(p.b, p.e, BuildPreviewStrings(shortName, gd[i].Symbol.g, p));
                            }
                        }
                        catch (Exception ex)
                        {
                            Stats.ReportException(ex, "while trying to quote references from " + g.Key);
                        }
                    }
                    rs.Summary = string.Format("Found {0} reference(s) to {1}", dpyLLocations.Length, _Options.DisplayName);
                    rs.ApplyFilter();
                    References = rs;
                }
                else if (_Locations?.Plane2 == CodeJumpPlane.DirectlyResolvedFunctionCalls && _Locations.Hits != null)
                {
                    // Only primary hits are used; they go either to the incoming or to the
                    // outgoing side depending on the symbol's options.
                    var entities = _Locations.Hits.Select(CreateEntity).ToArray();
                    var incoming = new FoundRelations.Entity[0];
                    var outgoing = new FoundRelations.Entity[0];
                    if (hh1.f(_Options.Options))
                        incoming = entities;
                    else
                        outgoing = entities;
                    Relations = new FoundRelations(incoming, outgoing, CreateEntity(_Options.Symbol, true), CodeJumpTexts.DescribeResults(_Options.Options, _Locations.Plane2, incoming.Length, outgoing.Length, true), CodeJumpTexts.IsCallPlane(_Locations.Plane2));
                }
                else if (_Locations?.Hits != null)
                {
                    // Relations need both the primary and the reverse results; without reverse
                    // hits nothing is set besides completion.
                    if (_LocationsCache?.Hits != null)
                    {
                        GlobalSymbolSearch.SearchHit[] incomingLocations, outgoingLocations;
                        // For incoming calls, primary non-definitions join reverse definitions as
                        // incoming, and the rest forms the outgoing side.
                        if (Plane == CodeJumpPlane.IncomingCalls)
                        {
                            incomingLocations = _Locations.Hits.Where(a => !a.Symbol.h(HighlightFlags.Definition)).Concat(_LocationsCache.Hits.Where(a => a.Symbol.h(HighlightFlags.Definition))).ToArray();
                            outgoingLocations = _Locations.Hits.Where(a => a.Symbol.h(HighlightFlags.Definition)).Concat(_LocationsCache.Hits.Where(a => !a.Symbol.h(HighlightFlags.Definition))).ToArray();
                        }
                        else
                        {
                            // Other planes use primary hits as incoming and reverse hits as
                            // outgoing.
                            incomingLocations = _Locations.Hits.ToArray();
                            outgoingLocations = _LocationsCache.Hits.ToArray();
                        }
                        Relations = new FoundRelations(incomingLocations.Select(CreateEntity).ToArray(), outgoingLocations.Select(CreateEntity).ToArray(), CreateEntity(_Options.Symbol, true), CodeJumpTexts.DescribeResults(_Options.Options, _Locations.Plane2, incomingLocations.Length, outgoingLocations.Length, true), CodeJumpTexts.IsCallPlane(_Locations.Plane2));
                    }
                }
            }
            // Set on every path, including empty results and failed quotes.
            SearchCompleted = true;
        }

        public void ConvertToBackground()
        {
            IsBackground = true;
        }

        private FoundRelations.Entity CreateEntity(GlobalSymbolSearch.SearchHit arg)
        {
            return CreateEntity(arg.Symbol.c(), false);
        }
    }

    /// <summary>
    /// A symbol search request tagged with the plane and the revision it was queued at, so results
    /// can be checked against the label's state.
    /// </summary>
    class PlaneResult : GlobalSymbolSearch.SearchSpec
    {
        public readonly int Version;
        public readonly CodeJumpPlane Plane2;
        public readonly CodeSenseBackend Context;

        public PlaneResult(CodeSenseBackend context, SearchTarget target, SymbolKind kind, int version, CodeJumpPlane plane)
            : base(new GlobalSymbolSearch.SearchTarget { Source = target.Symbol, Kind = kind }, null)
        {
            Version = version;
            Plane2 = plane;
            Context = context;
        }
    }

    /// <summary>
    /// Receives label text; raising Changed removes the label from the controller, and it is never
    /// updated again.
    /// </summary>
    public interface ILabelSink
    {
        void ShowLabel(LabelContent content);
        event EventHandler Changed;
    }

    public struct LabelContent
    {
        public string Text;
    }
}
