/*
 * Keeps inline reference-count labels and lookup popups for C++ symbols up to date by running
 * reference searches on background threads. Each tracked label becomes a CodeJumpsTarget. A
 * revision change, a new filter or a popup search calls StartUpdate, which refreshes every
 * relevant label's text, gathers the searches still needed into one AggregateSearch and starts it
 * on a new thread. RunSearch hands completion back to the dispatcher, which clears the active
 * search and calls StartUpdate again so that waiting work is picked up. The active plane is shared
 * by labels and popups and decides which relation is counted, and the revision counter marks which
 * results are stale.
 */
using CppProjectEngine.CodeJumps;
using CppProjectEngine.Interfaces;
using CppProjectEngine.Settings;
using ZalmeZa.Editor.Coordinates;
using ZalmeZa.Tools;
using MeldeTia.Tools;
using MeldeTia.Text;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using VisualGDB.Backend.CodeSense.CodeJumps;
using VisualGDB.Backend.CodeSense;

public class CodeJumpsService
{
    /// <summary>
    /// Set when a lookup popup has chosen a search plane; later lookup popups then open on the
    /// active plane instead of quick info, until quick info is picked again.
    /// </summary>
    bool searchPlaneRequested;

    /// <summary>
    /// Builds the popup UI for a context; when null, CreatePopup returns null and no positioner is
    /// attached.
    /// </summary>
    public Func<CodeJumpContext, ICodeJumpsPopup> PopupFactory;
    /// <summary>
    /// Every offered plane in search order: quick info first, then the default references plane,
    /// then one plane per reference kind.
    /// </summary>
    internal readonly ICodeJumpSearchPlane[] Planes;
    /// <summary>
    /// Plane used for label text and new searches; replaced by SearchStarter.StartSearch and by
    /// CodeJumpsSearch.QueueRequests.
    /// </summary>
    ICodeJumpSearchPlane ActivePlane;
    internal readonly ReferencesPlane DefaultPlane;
    /// <summary>
    /// Incremented on each solution revision change; targets and requests record it, so a label
    /// whose result carries an older value shows as outdated.
    /// </summary>
    int UpdateCounter;
    /// <summary>
    /// Path that targets must match to be refreshed or searched; changed through SetSearchText.
    /// </summary>
    string filter;
    readonly PathUtilities2 host;
    public readonly ILogger Logger;
    /// <summary>
    /// Search currently running on a worker thread, or null; while it is set, StartUpdate starts no
    /// new label-only search.
    /// </summary>
    AggregateSearch activeSearch;

    /// <summary>
    /// Returns null for a null result, otherwise the result's string form.
    /// </summary>
    public object ToDisplayText(TooltipBuilder.TooltipResult result)
    {
        if (result == null)
            return null;
        return result.ToString();
    }

    /// <summary>
    /// Looks up documentation for the symbol, then asks PopupFactory for a popup. If the
    /// documentation lookup throws, the error is swallowed and the summary keeps its default, so
    /// the popup still opens. A non-null host window marks the popup as part of a lookup and
    /// attaches a PopupPositioner, which stays reachable through the popup events it subscribes to.
    /// </summary>
    public object CreatePopup(ProjectCodeSense document, SymbolId position, object hostWindow = null)
    {
        DocumentationSummary summary = default(DocumentationSummary);

        try
        {
            summary = document.Host.Documentation.LookupDocumentationURL(document, Localizer.t(position.Entity.ToDescriptor().path), position.Kind);
        }
        catch
        {
        }

        var result = PopupFactory?.Invoke(new CodeJumpContext(new SearchStarter(this, document, position, hostWindow != null), hostWindow, summary));
        if (hostWindow != null && result != null)
            new PopupPositioner(this, result);
        return result;
    }

    /// <summary>
    /// Managed id of the thread that constructed the service.
    /// </summary>
    readonly int TargetThreadID = Thread.CurrentThread.ManagedThreadId;
    /// <summary>
    /// All tracked labels. Access locks the set itself, because removal runs from each sink's
    /// Disposed handler.
    /// </summary>
    HashSet<CodeJumpsTarget> targets = new HashSet<CodeJumpsTarget>();

    /// <summary>
    /// Subscribes to solution revision changes, so that each change bumps UpdateCounter and
    /// refreshes the labels.
    /// </summary>
    public CodeJumpsService(PathUtilities2 host)
    {
        this.host = host;
        Logger = host.Log.CreateScope(EntryLogger.Component.CodeJumps);
        host.SolutionModel.RevisionChanged += OnRevisionChanged;
        DefaultPlane = new ReferencesPlane();
        ActivePlane = DefaultPlane;
        // One ReferenceKindPlane per entry of ReferenceKind.All, appended after the quick info and
        // default planes.
        ICodeJumpSearchPlane[] other = ReferenceKind.All.Select(i => new ReferenceKindPlane(i)).ToArray();
        Planes = new ICodeJumpSearchPlane[] { new QuickInfoPlane(), DefaultPlane }.Concat(other).ToArray();
    }

    /// <summary>
    /// Keeps the requested plane if it can navigate this symbol kind. Otherwise it takes the first
    /// plane in Planes that can navigate the kind and that IsSameKind matches to the requested
    /// plane. If none matches it returns DefaultPlane, without checking whether DefaultPlane can
    /// navigate the kind.
    /// </summary>
    internal ICodeJumpSearchPlane ResolvePlane(SymbolKind kind, ICodeJumpSearchPlane activePlane)
    {
        if (activePlane?.CanNavigate(kind) ?? false)
            return activePlane;

        return Planes.FirstOrDefault(p => p.CanNavigate(kind) && p.IsSameKind(activePlane)) ?? DefaultPlane;
    }

    void AssertMainThread()
    {
    }

    /// <summary>
    /// Registers a label for a symbol, stamped with the current revision, and unregisters it when
    /// the sink is disposed. While code jumps are suspended on the host, the label shows a
    /// click-to-refresh message and no search starts. Otherwise StartUpdate refreshes the label and
    /// queues its search.
    /// </summary>
    internal void TrackTarget(ProjectCodeSense document, SymbolId position, LabelHost sink)
    {
        CodeJumpsTarget target = new CodeJumpsTarget(this)
        {
            Document = document,
            Position = position,
            StatusSink = sink,
            Revision = UpdateCounter,
        };

        // Removing the target on dispose keeps the set bounded and stops StartUpdate from writing
        // to labels that are gone.
        sink.Disposed += (sender, e) =>
        {
            lock (targets)
                targets.Remove(target);
        };

        lock (targets)
            targets.Add(target);

        if (host.CodeJumpsSuspended)
        {
            target.StatusSink.UpdateContent(new LabelContent() { Text = "CodeJumps suspended while using Code Explorer. Click to refresh." });
            return;
        }

        StartUpdate();
    }

    /// <summary>
    /// Snapshot of the targets whose file matches the filter, copied under the lock so that callers
    /// iterate a fixed array while the set changes.
    /// </summary>
    CodeJumpsTarget[] RelevantTargets
    {
        get
        {
            lock (targets)
                return targets.Where(IsRelevant).ToArray();
        }
    }

    /// <summary>
    /// Bumping the counter makes every stored result older than the current revision, so
    /// RefreshLabel marks those labels outdated or updating and QueueSearch requests them again.
    /// </summary>
    public void OnRevisionChanged(object sender, RevisionChangedEventArgs e)
    {
        UpdateCounter++;
        StartUpdate();
    }

    /// <summary>
    /// An unchanged filter is ignored; a new one refreshes and searches the targets that now match
    /// it.
    /// </summary>
    public void SetSearchText(string filter)
    {
        if (this.filter == filter)
            return;
        this.filter = filter;
        StartUpdate();
    }

    /// <summary>
    /// Wraps activeSearch with the thread check; StartUpdate and RunSearch read and write the field
    /// directly.
    /// </summary>
    AggregateSearch ActiveSearch
    {
        get { return activeSearch; }
        set
        {
            AssertMainThread();
            activeSearch = value;
        }
    }

    /// <summary>
    /// True when the code jump scope setting is EntireSolution. Setting it writes EntireSolution or
    /// CurrentProject and saves all settings at once.
    /// </summary>
    public bool EntireSolutionScope
    {
        get { return host.Settings.Indexing.Search.CodeJumpScope == CppLanguageServiceSettings.ProjectSearchMode.EntireSolution; }
        set
        {
            host.Settings.Indexing.Search.CodeJumpScope = value ? CppLanguageServiceSettings.ProjectSearchMode.EntireSolution : CppLanguageServiceSettings.ProjectSearchMode.CurrentProject;
            host.Settings.Save();
        }
    }

    /// <summary>
    /// Creates a popup search operation and passes it to StartUpdate, which runs it even while code
    /// jumps are suspended or another search is running.
    /// </summary>
    internal ICodeJumpsSearchOperation BeginSearch(ProjectCodeSense document, SymbolId position)
    {
        CodeJumpsSearch op = new CodeJumpsSearch(document, position, this);
        StartUpdate(op);
        return op;
    }

    /// <summary>
    /// Runs on the worker thread. An exception is logged and stored on the search instead of
    /// escaping the thread. Completion always goes back to the dispatcher at background priority.
    /// There, the active slot is cleared only if it still holds this search, because StartUpdate
    /// may have replaced it. Then Complete runs, and StartUpdate picks up any targets that changed
    /// in the meantime.
    /// </summary>
    void RunSearch(AggregateSearch search)
    {
        try
        {
            search.Run(this);
        }
        catch (Exception ex)
        {
            Logger.LogException(ex, "when querying CodeJumps data", ProbeOptions.None);
            search.SetError(ex);
        }
        finally
        {
            host.Services.Dispatcher.InvokeAsync(new Action(() =>
            {
                if (activeSearch == search) activeSearch = null;
                search.Complete();
                StartUpdate();
            }), DispatchPriority.Background);
        }
    }

    /// <summary>
    /// Works in two phases. First, every relevant label's text is refreshed. With an operation the
    /// labels show loading or updating; without one they do so only if the running search updates
    /// labels. Second, unless a label-only search is already running, each target queues what it
    /// still needs into a new AggregateSearch. An empty search is dropped. Otherwise any running
    /// search is cancelled and the new one runs on its own thread.
    /// </summary>
    void StartUpdate(CodeJumpsSearch operation = null)
    {
        AssertMainThread();
        // Suspension blocks only label-driven updates; an operation from a popup still runs.
        if (operation == null && host.CodeJumpsSuspended)
            return;

        CodeJumpsTarget[] relevant = RelevantTargets;
        host.Log.WriteEntry(EntryLogger.EntryType.Info, EntryLogger.Component.CodeJumps, string.Format("Checking if CodeJumps labels for {0} objects need updating...", relevant.Length), null, null);

        foreach (var target in relevant)
        {
            bool searchRunning;
            if (operation == null)
                searchRunning = activeSearch?.UpdatesLabels ?? false;
            else
                searchRunning = true;
            target.RefreshLabel(ActivePlane, UpdateCounter, searchRunning);
        }

        // A running search is not interrupted for label work; its completion calls StartUpdate
        // again, which queues what is still missing.
        if (activeSearch != null && operation == null)
        {
            host.Log.WriteEntry(EntryLogger.EntryType.Info, EntryLogger.Component.CodeJumps, "Another CodeJumps search is already in progress.", null, null);
            return;
        }

        // The operation, if any, is carried by the aggregate so that it runs alongside the label
        // requests.
        AggregateSearch search = new AggregateSearch(operation);
        foreach (var target in relevant)
            target.QueueSearch(search, ActivePlane, UpdateCounter);

        // When nothing was queued, the new search is dropped and any running search is left as it
        // is.
        if (search?.IsEmpty ?? true)
        {
            host.Log.WriteEntry(EntryLogger.EntryType.Info, EntryLogger.Component.CodeJumps, "No CodeJumps labels need updating. Cancelling aggregate search.", null, null);
            return;
        }

        host.Log.WriteEntry(EntryLogger.EntryType.Info, EntryLogger.Component.CodeJumps, "Starting a new CodeJumps search...", null, null);
        // The running search is cancelled, not awaited; when it later completes, the identity
        // check in RunSearch leaves the new active search in place.
        activeSearch?.Cancel();
        activeSearch = search;
        // Each search gets its own newly created thread.
        new Thread(() => RunSearch(search)).Start();
    }

    /// <summary>
    /// A target is relevant when CppSession.PathsMatch matches its file against the current filter.
    /// </summary>
    bool IsRelevant(CodeJumpsTarget target)
    {
        return CppSession.PathsMatch(target.Position.FilePath, filter);
    }

    /// <summary>
    /// Clickable entry in a relations view. The base receives the symbol path and its qualified
    /// display form, and a click navigates to the symbol's definition.
    /// </summary>
    public class DefinitionEntity : FoundRelations.Entity, IClickableEntity
    {
        public readonly CppSession.SourceDescriptor Symbol;
        public readonly ProjectCodeSense Context;
        readonly FileHandle file;

        internal DefinitionEntity(ProjectCodeSense context, CppSession.SourceDescriptor symbol, FoundRelations.IconType type, FileHandle file) : base(symbol.path, Localizer.Format(symbol.path, MemberFlags.Qualified))
        {
            Symbol = symbol;
            Icon = type;
            Context = context;
            this.file = file;
        }

        /// <summary>
        /// Builds a single definition query within the find-definition scope and hands it to the
        /// navigator on a background task. It registers NavigateToDefinition as the request's
        /// Completed callback.
        /// </summary>
        public void HandleClick()
        {
            ReferenceSearch.Query query = new ReferenceSearch.Query() { Descriptor = Symbol, Category = CursorCategory.Definition };
            ReferenceSearch.Request request = new ReferenceSearch.Request(query, null) { Completed = NavigateToDefinition };
            ReferenceSearch search = new ReferenceSearch(Context, Context.Host.Settings.Indexing.Search.FindDefinitionScope, SearchMode.Default, new ReferenceSearch.Request[] { request });
            Context.Host.RunInBackground(() =>
            {
                // Virtual symbols use the medium item size and all others the normal size.
                SymbolInfo info = new SymbolInfo() { Name = Symbol.path, Size = Symbol.isVirtual ? ItemSize.Medium : ItemSize.Normal };
                Context.Host.Navigator.ShowDefinition(Context, search, info, request, ReferenceSearchWindow.ActivationReason.GoToCodeJumpsEntity, false);
            });
        }

        /// <summary>
        /// Resolves the symbol path in the stored file to symbol info, takes the first resolved
        /// definition reference and opens its file at the range for that line. Any failure,
        /// including an empty name or no resolved definition, is reported through the host instead
        /// of being thrown to the caller.
        /// </summary>
        void NavigateToDefinition()
        {
            try
            {
                SymbolInfo info = Context.GetTranslationUnitId(file, Symbol.EffectivePath, 0u, false);
                bool navigated = false;

                if (info.Name != null)
                {
                    EntityReferences refs = Context.GetReferences(file, info, FindOptions.Definitions, false);
                    // default(IncludeEntry) has a null File, so a missing or fully unresolved
                    // reference list leads to the not-found exception below.
                    CppSession.IncludeEntry definition = refs?.References?.FirstOrDefault(i => i.IsResolved) ?? default(CppSession.IncludeEntry);
                    if (definition.File != null)
                    {
                        SourceRange range = Context.GetSourceRangeForOffset(definition.File, definition.Line);
                        Context.GoToSource(definition.File, range);
                        navigated = true;
                    }
                }

                if (!navigated)
                    throw new Exception("Could not locate the definition of " + Symbol.NormalizedPath);
            }
            catch (Exception ex)
            {
                Context.Host.ReportException(ex);
            }
        }
    }

    /// <summary>
    /// Keeps a popup hosted inside a WPF Popup in place once a search starts. It finds the host
    /// Popup when the content is attached, records a screen anchor when the search starts, and from
    /// then on places the popup's bottom edge at that anchor.
    /// </summary>
    private class PopupPositioner
    {
        readonly CodeJumpsService owner;
        public readonly ICodeJumpsPopup Popup;
        Popup hostPopup;
        FrameworkElement anchor;
        Point anchorPoint;

        public PopupPositioner(CodeJumpsService owner, ICodeJumpsPopup popup)
        {
            this.owner = owner;
            Popup = popup;
            Popup.VisualParentChanged += OnVisualParentChanged;
            Popup.SearchStarting += OnSearchStarting;
            Popup.RequestClosePopup += ClosePopup;
        }

        /// <summary>
        /// Does nothing until OnVisualParentChanged has found a host Popup.
        /// </summary>
        void ClosePopup()
        {
            if (hostPopup != null)
                hostPopup.IsOpen = false;
        }

        /// <summary>
        /// Records the anchor's bottom-left corner in screen coordinates and switches the host to
        /// custom placement. It acts only once a host and an anchor are known. Errors are reported
        /// rather than thrown, so the search still starts.
        /// </summary>
        void OnSearchStarting()
        {
            try
            {
                if (hostPopup != null && anchor != null)
                {
                    anchorPoint = anchor.PointToScreen(new Point(0, anchor.ActualHeight));
                    hostPopup.Placement = PlacementMode.Custom;
                    hostPopup.CustomPopupPlacementCallback = PlacePopup;
                }
            }
            catch (Exception ex)
            {
                owner.host.ReportException(ex, "while trying to remember popup position when starting search");
            }
        }

        /// <summary>
        /// Puts the popup's bottom edge at the recorded anchor. For example, anchor (100, 400) and
        /// a 150-high popup give screen point (100, 250). That point is converted into the
        /// placement target's coordinates when a target exists, then shifted by the placement
        /// rectangle's origin.
        /// </summary>
        CustomPopupPlacement[] PlacePopup(Size popupSize, Size targetSize, Point offset)
        {
            Point screenPoint = Point.Add(anchorPoint, new Vector(0, -popupSize.Height));
            Point point = hostPopup?.PlacementTarget?.PointFromScreen(screenPoint) ?? screenPoint;
            point.Offset(-hostPopup.PlacementRectangle.Left, -hostPopup.PlacementRectangle.Top);
            return new CustomPopupPlacement[] { new CustomPopupPlacement(point, PopupPrimaryAxis.Vertical) };
        }

        /// <summary>
        /// Walks up from the new parent to the visual root. At each element whose type is named
        /// PopupRoot, the Popup that is its logical parent becomes the host and that element
        /// becomes the anchor. The walk does not stop at the first match, so the outermost match
        /// wins.
        /// </summary>
        void OnVisualParentChanged(DependencyObject parent)
        {
            for (DependencyObject obj = parent; obj != null; obj = VisualTreeHelper.GetParent(obj))
            {
                FrameworkElement element = obj as FrameworkElement;
                if (element != null)
                {
                    if (obj?.GetType()?.Name == "PopupRoot")
                    {
                        Popup popup = LogicalTreeHelper.GetParent(obj) as Popup;
                        if (popup != null)
                        {
                            hostPopup = popup;
                            anchor = element;
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Popup-side entry point bound to one symbol. It picks the plane the popup opens on, lists the
    /// planes that can navigate the symbol, and turns the user's plane choice into a service
    /// search.
    /// </summary>
    private class SearchStarter : ICodeJumpsSearchStarter
    {
        public readonly CodeJumpsService Owner;
        public readonly ProjectCodeSense Document;
        readonly bool isPartOfLookup;
        public readonly SymbolId Position;

        readonly ICodeJumpPlane quickInfoPlane;
        readonly ICodeJumpPlane initialPlane;
        readonly ICodeJumpPlane[] availablePlanes;

        public ICodeJumpPlane QuickInfoPlane { get { return quickInfoPlane; } }

        public SearchStarter(CodeJumpsService owner, ProjectCodeSense document, SymbolId position, bool isPartOfLookup)
        {
            quickInfoPlane = new QuickInfoPlane();
            Owner = owner;
            Document = document;
            this.isPartOfLookup = isPartOfLookup;
            Position = position;
            // A lookup popup opens on quick info unless an earlier lookup chose a search plane;
            // any other popup opens on the service's active plane.
            if (isPartOfLookup && !Owner.searchPlaneRequested)
                initialPlane = QuickInfoPlane;
            else
                initialPlane = Owner.ActivePlane;
            // Keeps only the planes that can navigate this symbol kind, in the same order as
            // Planes.
            availablePlanes = Owner.Planes.Where(p => p.CanNavigate(position.Kind)).ToArray();
        }

        public ICodeJumpPlane InitialPlane
        {
            get { return initialPlane; }
        }

        public ICodeJumpPlane[] AvailablePlanes
        {
            get { return availablePlanes; }
        }

        /// <summary>
        /// Choosing quick info clears the lookup preference, starts nothing and returns null. For
        /// any other plane: it becomes the service's active plane if it is a search plane, a lookup
        /// popup sets the preference, and a popup search for the symbol starts.
        /// </summary>
        public ICodeJumpsSearchOperation StartSearch(ICodeJumpPlane plane)
        {
            if (plane is QuickInfoPlane)
            {
                Owner.searchPlaneRequested = false;
                return null;
            }

            ICodeJumpSearchPlane searchPlane = plane as ICodeJumpSearchPlane;
            if (searchPlane != null)
                Owner.ActivePlane = searchPlane;
            if (isPartOfLookup)
                Owner.searchPlaneRequested = true;
            return Owner.BeginSearch(Document, Position);
        }

        /// <summary>
        /// Opens the explorer view on the symbol's path through the host services.
        /// </summary>
        public void GoToCodeExplorer()
        {
            Owner.host.Services.OpenCodeExplorer(true, Position.Entity.ToDescriptor().path);
        }

        /// <summary>
        /// Reads and writes the service's scope setting, which saves the settings on every set.
        /// </summary>
        public bool SearchEntireSolution
        {
            get { return Owner.EntireSolutionScope; }
            set { Owner.EntireSolutionScope = value; }
        }
    }

    /// <summary>
    /// State of one tracked label: the last applied result, the plane its text was built with, and
    /// the text last pushed to the sink, so the sink is only updated when the text changes.
    /// </summary>
    private class CodeJumpsTarget
    {
        public LabelHost StatusSink;
        public ProjectCodeSense Document;
        public SymbolId Position;
        /// <summary>
        /// Revision of the last applied result; before any result it is the revision that was
        /// current when tracking began.
        /// </summary>
        public int Revision;

        string lastLabel;
        bool isOutdated;
        bool hasResult;
        string label;
        /// <summary>
        /// Plane the stored label was built with; if a different plane resolves later, the label is
        /// discarded.
        /// </summary>
        ICodeJumpPlane labelPlane;
        public readonly CodeJumpsService Owner;

        public CodeJumpsTarget(CodeJumpsService owner)
        {
            Owner = owner;
        }

        /// <summary>
        /// Stores a finished label search. An outdated primary request with no results clears the
        /// label, so the placeholder text is shown. Otherwise the plane builds the text from both
        /// counts; for example, 3 primary and 2 fallback results pass (kind, 3, 2, false). The
        /// stored revision and outdated flag drive later refreshes and requeues.
        /// </summary>
        public void ApplyResult(SearchRequest primary, SearchRequest fallback)
        {
            hasResult = true;
            if ((primary.Results?.Length ?? 0) == 0 && primary.IsOutdated)
            {
                label = null;
            }
            else
            {
                label = primary.Plane2.BuildText(Position.Kind, primary.Results?.Length ?? 0, (fallback?.Results?.Length).GetValueOrDefault(), false);
            }
            isOutdated = primary.IsOutdated;
            Revision = primary.Revision;
            labelPlane = primary.Plane2;
        }

        /// <summary>
        /// Without a stored label, the text is a Loading or Show prompt that names the plane's
        /// kind. With a label, a suffix is added when the revision differs or the result was
        /// outdated. Example: a label stored at revision 4, current revision 5, and no search
        /// running gives the label plus " (outdated)".
        /// </summary>
        public void RefreshLabel(ICodeJumpSearchPlane plane, int revision, bool searchRunning)
        {
            plane = Owner.ResolvePlane(Position.Kind, plane);
            if (plane != labelPlane)
                label = null;
            string msg;
            if (label == null)
            {
                if (searchRunning)
                    msg = "Loading " + plane.GetKind(Position.Kind) + "...";
                else
                    msg = "Show " + plane.GetKind(Position.Kind);
            }
            else
            {
                msg = label;
                if (revision != Revision || isOutdated)
                {
                    if (searchRunning)
                        msg += " (updating...)";
                    else
                        msg += " (outdated)";
                }
            }

            // The sink is skipped when the text is unchanged, so repeated StartUpdate calls do not
            // redraw labels.
            if (msg != lastLabel)
            {
                lastLabel = msg;
                StatusSink.UpdateContent(new LabelContent() { Text = msg });
            }
        }

        /// <summary>
        /// For a label-updating search, a target with a current, up-to-date label is skipped; for
        /// any other search, a target that already has a result is skipped. A global symbol adds a
        /// primary request for the plane's category. A compound category also adds a fallback
        /// request that includes type references. Both are applied together when the search
        /// completes. Local symbols throw.
        /// </summary>
        public void QueueSearch(AggregateSearch search, ICodeJumpSearchPlane plane, int revision)
        {
            if (search.UpdatesLabels)
            {
                if (Revision == revision && label != null && !isOutdated)
                    return;
            }
            else if (hasResult)
                return;

            plane = Owner.ResolvePlane(Position.Kind, plane);
            if (Position.IsGlobal)
            {
                CursorCategory category = plane.Category;
                SearchRequest primary = new SearchRequest(Document, Position, category, revision, plane);
                search.AddRequest(Document, primary);
                SearchRequest fallback = null;
                if (SymbolKindExtensions.IsCompoundKind(category))
                {
                    fallback = new SearchRequest(Document, Position, category | CursorCategory.TypeReference, revision, plane);
                    search.AddRequest(Document, fallback);
                }
                search.AddCompletionHandler(() => ApplyResult(primary, fallback));
            }
            else
                throw new Exception("CodeJumps are not supported for objects with local IDs");
        }
    }

    /// <summary>
    /// Popup search operation with bindable state. A message hides progress and results, and
    /// results show only when neither a message nor progress is set. The service queues its
    /// requests into an aggregate search. CompleteSearch then turns the results into either a
    /// relations tree or quoted reference lists.
    /// </summary>
    public class CodeJumpsSearch : ObservableBase, ICodeJumpsSearchOperation, INotifyPropertyChanged
    {
        internal readonly ProjectCodeSense Document;
        readonly SymbolId position;
        readonly CodeJumpsService owner;

        SearchRequest primaryRequest;
        SearchRequest fallbackRequest;
        readonly EditorTheme theme;
        bool isCancelRequested;
        bool isBackground;
        ProgressRecord progress;
        bool searchCompleted;
        MessageRecord message;
        FoundReferences references;
        readonly ICodeJumpSearchPlane plane;
        FoundRelations relations;

        internal CodeJumpsSearch(ProjectCodeSense document, SymbolId position, CodeJumpsService owner)
        {
            owner.AssertMainThread();
            theme = document.Host.Services.GetTheme();
            Document = document;
            this.position = position;
            this.owner = owner;
            // The plane is resolved once here; the progress text uses the kind name of the
            // unresolved active plane.
            plane = owner.ResolvePlane(position.Kind, owner.ActivePlane);
            Progress = new ProgressRecord("Loading...", "Loading " + owner.ActivePlane.GetKind(position.Kind) + " for " + position.Name + "...", -1);
        }

        public bool IsCancelRequested
        {
            get { return isCancelRequested; }
            private set { isCancelRequested = value; }
        }

        public bool IsBackground
        {
            get { return isBackground; }
            private set { isBackground = value; }
        }

        /// <summary>
        /// Null while a message is set. Setting it also notifies Message and References, whose
        /// visibility depends on it; Relations is not notified.
        /// </summary>
        public ProgressRecord Progress
        {
            get
            {
                if (message == null)
                    return progress;
                else
                    return null;
            }
            set
            {
                progress = value;
                OnPropertyChanged(nameof(Progress));
                OnPropertyChanged(nameof(Message));
                OnPropertyChanged(nameof(References));
            }
        }

        public bool SearchCompleted
        {
            get { return searchCompleted; }
            set { searchCompleted = value; OnPropertyChanged(nameof(SearchCompleted)); }
        }

        /// <summary>
        /// A non-null message hides Progress, References and Relations.
        /// </summary>
        public MessageRecord Message
        {
            get { return message; }
            set
            {
                message = value;
                OnPropertyChanged(nameof(Progress));
                OnPropertyChanged(nameof(Message));
                OnPropertyChanged(nameof(References));
            }
        }

        /// <summary>
        /// Returned only when there is neither a message nor progress, which is why CompleteSearch
        /// clears Progress first.
        /// </summary>
        public FoundReferences References
        {
            get
            {
                if (message == null && progress == null)
                    return references;
                else
                    return null;
            }
            set
            {
                references = value;
                OnPropertyChanged(nameof(References));
            }
        }

        public ICodeJumpPlane Plane => plane;

        public FoundRelations Relations
        {
            get
            {
                if (message == null && progress == null)
                    return relations;
                else
                    return null;
            }
            set
            {
                relations = value;
                OnPropertyChanged(nameof(Relations));
            }
        }

        public void Cancel()
        {
            IsCancelRequested = true;
        }

        /// <summary>
        /// Shows the exception as a message, which hides progress and results.
        /// </summary>
        public void SetError(Exception ex)
        {
            Message = new MessageRecord(ex);
        }

        /// <summary>
        /// Replaces the loading progress with the cache update text and its completed fraction.
        /// </summary>
        internal void SetCacheProgress(ReferenceSearch.ProgressInfo progressReport)
        {
            Progress = new ProgressRecord("Updating cache...", progressReport.Text, progressReport.Fraction);
        }

        /// <summary>
        /// Makes this search's plane the service's active plane, so labels refreshed afterwards use
        /// it too. It then adds the same primary and fallback requests as QueueSearch, stamped with
        /// the current revision. Local symbols throw.
        /// </summary>
        internal void QueueRequests(AggregateSearch search)
        {
            owner.ActivePlane = plane;

            if (position.IsGlobal)
            {
                CursorCategory category = plane.Category;
                primaryRequest = new SearchRequest(Document, position, category, owner.UpdateCounter, owner.ActivePlane);
                search.AddRequest(Document, primaryRequest);
                if (SymbolKindExtensions.IsCompoundKind(category))
                {
                    fallbackRequest = new SearchRequest(Document, position, category | CursorCategory.TypeReference, owner.UpdateCounter, owner.ActivePlane);
                    search.AddRequest(Document, fallbackRequest);
                }
            }
            else
                throw new Exception("CodeJumps are not supported for objects with local IDs");
        }

        /// <summary>
        /// Stores the highlight kind as an int and bold as style 1 or 0; ToBlocks reads these back
        /// to choose colours.
        /// </summary>
        protected ColoredTextBlock CreateTextBlock(string text, CodeReferenceHighlightKind color = CodeReferenceHighlightKind.None, bool bold = false)
        {
            return new ColoredTextBlock(text, (int)color, bold ? 1 : 0);
        }

        /// <summary>
        /// Builds a header "file (line, column)" with 1-based numbers, then splits the trimmed line
        /// into before, token and after parts. A span out of range is reset to an empty span at
        /// column 0. If the split still throws, the whole line is returned as one unhighlighted
        /// block.
        /// </summary>
        private ColoredTextBlockCollection Highlight(string fn, AccessFlagSet flags, SourceLine2 quote)
        {
            ColoredTextBlock lineHeader = CreateTextBlock(string.Format("{0} ({1}, {2})", fn, quote.Line + 1, quote.Column + 1));
            if (quote.Column < 0 || quote.Column >= quote.Text.Length || quote.Column + quote.Length > quote.Text.Length)
            {
                quote.Column = 0;
                quote.Length = 0;
            }

            try
            {
                string NoPadding = quote.Text.Trim();
                // Shifts the column by the leading whitespace that Trim removed. For text "
                // foo(x)" with column 4, this gives 4 - 4 = 0, so the token starts at index 0 of
                // "foo(x)".
                int TrimCorrection = quote.Column - (quote.Text.Length - quote.Text.TrimStart().Length);

                return new ColoredTextBlockCollection(typeof(CodeReferenceHighlightKind), lineHeader,
                    CreateTextBlock(": "),
                    CreateTextBlock(NoPadding.Substring(0, TrimCorrection), CodeReferenceHighlightKind.None, true),
                    CreateTextBlock(NoPadding.Substring(TrimCorrection, quote.Length), CodeReferenceExtensions.GetHighlightKind(flags), true),
                    CreateTextBlock(NoPadding.Substring(TrimCorrection + quote.Length), CodeReferenceHighlightKind.None, true));
            }
            catch
            {
                return new ColoredTextBlockCollection(typeof(CodeReferenceHighlightKind), lineHeader,
                    CreateTextBlock(": "),
                    CreateTextBlock(quote.Text, CodeReferenceHighlightKind.None, true));
            }
        }

        /// <summary>
        /// The popup shows a quote as WPF blocks: the referenced token in the editor's selection
        /// colours, the rest of the code in its text colours, the location header in the default
        /// ones.
        /// </summary>
        private GalleRio.IntelliSense.ColoredTextBlock2[] ToBlocks(ColoredTextBlockCollection text)
        {
            FontColorTheme colors = theme.Colors;
            // Type holds the highlight kind and Style holds the bold flag, both set through
            // CreateTextBlock.
            return text.Blocks.Select(b => b.Type != (int)CodeReferenceHighlightKind.None
                ? new GalleRio.IntelliSense.ColoredTextBlock2(b.Text, colors.SelectionBackground, colors.SelectionForeground, true)
                : b.Style != 0
                    ? new GalleRio.IntelliSense.ColoredTextBlock2(b.Text, colors.SourceCode.TextEditorBackground, colors.SourceCode.NormalText, true)
                    : new GalleRio.IntelliSense.ColoredTextBlock2(b.Text)).ToArray();
        }

        private FoundRelations.Entity CreateResultEntity(ReferenceSearch.Result result)
        {
            return CreateEntity(result.Location.ToSourceDescriptor(), result.Location.Kind);
        }

        /// <summary>
        /// Maps the symbol kind to an icon, testing callable first, then type-like, then data
        /// member. Every entity carries the searched symbol's file handle, which DefinitionEntity
        /// uses to resolve the definition.
        /// </summary>
        private FoundRelations.Entity CreateEntity(CppSession.SourceDescriptor descriptor, SymbolKind kind)
        {
            FoundRelations.IconType iconType = FoundRelations.IconType.None;
            if (SymbolKindExtensions.IsCallable(kind))
                iconType = FoundRelations.IconType.Method;
            else if (SymbolKindExtensions.IsTypeLike(kind))
                iconType = FoundRelations.IconType.Class;
            else if (SymbolKindExtensions.IsDataMember(kind))
                iconType = FoundRelations.IconType.Field;

            return new DefinitionEntity(Document, descriptor, iconType, position.Handle);
        }

        /// <summary>
        /// Clears progress so results can show. It then sets a not-found message when both result
        /// lists are empty, a relations view when the primary plane is a ReferenceKindPlane, or a
        /// quoted references list otherwise. SearchCompleted is set last.
        /// </summary>
        public void CompleteSearch()
        {
            Progress = null;
            ReferenceSearch.Result[] primaryResults = primaryRequest?.Results ?? new ReferenceSearch.Result[0];
            ReferenceSearch.Result[] fallbackResults = fallbackRequest?.Results ?? new ReferenceSearch.Result[0];

            if (primaryResults.Length == 0 && fallbackResults.Length == 0)
            {
                // Names the primary plane's kind, or the default plane's kind when no primary
                // request was made.
                Message = new MessageRecord("Could not find any " + (primaryRequest?.Plane2 ?? owner.DefaultPlane).GetKind(position.Kind) + " for " + position.Name + ".");
            }
            else
            {
                ReferenceKindPlane relationsPlane = primaryRequest?.Plane2 as ReferenceKindPlane;
                if (relationsPlane != null)
                {
                    ReferenceSearch.Result[] parents, children;
                    // The plane splits the primary and fallback results into parents and children;
                    // either may come back null, which EnsureNotNull and the length checks allow
                    // for.
                    relationsPlane.SplitResults(position.Kind, primaryResults, fallbackResults, out parents, out children);

                    Relations = new FoundRelations(parents.EnsureNotNull().ArraySelect(CreateResultEntity), children.EnsureNotNull().ArraySelect(CreateResultEntity),
                        CreateEntity(position.Entity.ToDescriptor(), position.Kind),
                        primaryRequest.Plane2.BuildText(position.Kind, parents != null ? parents.Length : 0, children != null ? children.Length : 0, true),
                        primaryRequest.Plane2.IsEnabled);
                }
                else
                {
                    FoundReferences FR = new FoundReferences();
                    // Groups results by file name without regard to case, and quotes each file
                    // with one GetTokenSpans call over its sorted lines. A failure in one file is
                    // logged and skips only that file.
                    foreach (var F in primaryResults.GroupBy(i => i.Location.Name.ToLower()))
                    {
                        try
                        {
                            var entities = F.OrderBy(i => i.Location.Line).ToArray();
                            SourceLine2[] quote = F.First().CodeSense.GetTokenSpans(F.First().Location.Name, entities.Select(i => i.Location.Line).ToArray());
                            string file = F.First().Location.Name;
                            string scriptName = PathUtil2.ToFullPath(file);

                            var rec = FR.AddFileRecord(file);
                            for (int i = 0; i < quote.Length; i++)
                            {
                                SourceLine2 line = quote[i];
                                // quote[i] is paired with entities[i], relying on GetTokenSpans
                                // returning one span per requested line in the same order.
                                rec.AddQuote(line.Text, line.Line, ToBlocks(Highlight(scriptName, entities[i].Location.Flags, line)));
                            }
                        }
                        catch (Exception ex)
                        {
                            owner.Logger.LogException(ex, "while trying to quote references from " + F.Key, ProbeOptions.None);
                        }
                    }

                    // The summary counts all primary results, including those in files whose
                    // quotes failed.
                    FR.Summary = string.Format("Found {0} reference(s) to {1}", primaryResults.Length, position.Name);
                    FR.ApplyFilter();
                    References = FR;
                }
            }

            SearchCompleted = true;
        }

        public void ConvertToBackground()
        {
            IsBackground = true;
        }
    }

    /// <summary>
    /// Reference request for one symbol and category, tagged with the revision it was made at and
    /// the plane that builds its label text.
    /// </summary>
    private class SearchRequest : ReferenceSearch.Request
    {
        public readonly int Revision;
        public readonly ICodeJumpSearchPlane Plane2;
        public readonly ProjectCodeSense Document;

        public SearchRequest(ProjectCodeSense document, SymbolId position, CursorCategory category, int revision, ICodeJumpSearchPlane plane)
            : base(new ReferenceSearch.Query() { Descriptor = position.Entity.ToDescriptor(), Category = category }, null)
        {
            Revision = revision;
            Plane2 = plane;
            Document = document;
        }
    }
}
