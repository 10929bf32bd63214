/*
 * Backs a global symbol browser made of two parts: a top list served by an IGlobalSymbolLookup,
 * and a details tree filled by semantic searches on whatever is selected in that list. Reload and
 * OnStateChanged create the lookup through the owner. The ActiveLookup setter connects the lookup
 * to the text filter, the favorites filter and the change notifications. A change of selection
 * calls LoadDetails. LoadDetails runs PerformSemanticSearch or FindCommonRoots in the background
 * and hands the result to ShowDetailResults or ShowCommonRoots on the captured dispatcher, which
 * build the detail node trees. DetailFilterController then decides which detail nodes are visible,
 * and every settings setter saves the owner's settings at once.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;

using Dravidor;
using MeldeTia.Tools;
using Dravidor.GUI.WPF.SmartTextEditors;

using VisualGDB;
using Dravidor.GUI.WPF.Basics;
using VisualGDB.Add_In.Tool_Windows.WPF.CodeExplorer;
using CppProjectEngine.CodeExplorer;
using Dravidor.GUI.WPF.FilesAndLists;
using Dravidor.GUI.Portable.Converters;

namespace CppLanguageService.CodeExplorer
{
    partial class CodeExplorerGlobalsView : NotifyPropertyChangedImpl, ICodeExplorerGlobalView, ICodeExplorerHost, IDisposable, ICodeExplorerGlobalDetailsView, ICodeExplorerDetailsView, IProjectReportController
    {
        /// <summary>
        /// Runs only when the view follows the cursor, and selects the first parse target in the
        /// list. It does nothing unless the explorer state is Ready and database updates are not
        /// paused.
        /// </summary>
        internal void OnCursorMoved(ParseEventArgs args)
        {
            if (ViewSettings.FollowCursor)
            {
                // Only a ParseResult carries targets; any other kind of event argument makes the
                // cast yield null and the call end here.
                var result = args as ParseEventArgs.ParseResult;
                if (result != null
                    && !result.Targets.IsNullOrEmpty() && _state == CodeExplorerState.Ready && _updateState != GlobalSymbolState.DatabaseState.Paused)
                {
                    try
                    {
                        // Only the first target is used. An exception thrown during selection is
                        // swallowed, so that cursor move is simply ignored.
                        ActiveLookup?.SelectItemByFQN(result.Targets[0].FullyQualifiedName);
                    }
                    catch
                    {
                    }
                }
            }
        }

        private readonly CppLanguageServiceObject _owner;
        private readonly GlobalSymbolPersistence _symbolDatabase;
        private readonly IGlobalSymbolViewSettings _viewSettings;
        private readonly ILogger _log;
        /// <summary>
        /// Ticks every 1000 ms at ApplicationIdle priority on the constructing thread's dispatcher.
        /// OnStateChanged turns it on only while the state is Ready.
        /// </summary>
        private readonly DispatcherTimer _refreshTimer;

        public IGlobalSymbolViewSettings ViewSettings => _viewSettings;
        /// <summary>
        /// Captured when the view is constructed; background detail searches marshal their
        /// completion handlers back to this dispatcher.
        /// </summary>
        private readonly Dispatcher _dispatcher = Dispatcher.CurrentDispatcher;
        bool _isEnabled = true;
        bool _hierarchicalMode = true;
        GridLength _detailPaneHeight = new GridLength(1.0, GridUnitType.Star);

        /// <summary>
        /// The order of setup matters. _detailNodes must be assigned before DetailFilterController
        /// is built, because the DetailNodes property just reads that field. UpdateDetailNameFlags
        /// runs last because it reads the settings-backed properties and refreshes the names of the
        /// nodes already present.
        /// </summary>
        public CodeExplorerGlobalsView(CppLanguageServiceObject owner, GlobalSymbolPersistence symbolDatabase)
        {
            this._owner = owner;
            _log = owner.LogManager.CreateScope(EntryLogger.Component.CodeExplorer);
            _viewSettings = new ViewSettingsAdapter(owner, symbolDatabase);
            _symbolDatabase = symbolDatabase;
            this._detailNodes = new LinearTreePresenterWithEvents(this);

            this._filter = new GlobalFilterController(this, symbolDatabase);
            this._detailFilter = new DetailFilterController(this.DetailNodes, this, symbolDatabase);
            symbolDatabase.SymbolFlagsChanged += OnSymbolFlagsChanged;
            this._refreshTimer = new DispatcherTimer(TimeSpan.FromMilliseconds(1000.0),
                DispatcherPriority.ApplicationIdle, OnTimerTick, Dispatcher.CurrentDispatcher);

            UpdateDetailNameFlags();
        }

        /// <summary>
        /// Ignores flag changes from any other database and makes every refreshable detail node
        /// re-raise IsFavorite. The list's favorite filter is re-applied only when the change came
        /// from a detail tree node, which passes itself as requestor in
        /// SymbolTreeNodeBase.IsFavorite, and favorites-only mode is on.
        /// </summary>
        private void OnSymbolFlagsChanged(object sender, SymbolFlagsChangedArgs e)
        {
            if (sender != _symbolDatabase)
                return;

            foreach (var item in this.DetailNodes.GetAllNodesRecursively().OfType<IRefreshableNode>())
                item.RaiseFavoriteChangedEvent();

            if (e.Requestor is SymbolTreeNodeBase && this.ShowFavoritesOnly && _activeLookup != null)
                _activeLookup.SetGlobalFilters(this._symbolDatabase?.GetFavoriteSymbols());
        }

        public CodeExplorerDetailTypeFilters TypeBasedFilters => this._detailFilter.typeFilters;

        private IGlobalSymbolLookup _activeLookup;

        /// <summary>
        /// The setter does nothing when given the same lookup. Otherwise the old lookup is
        /// unsubscribed, detached from the filter controller and passed to DisposeAndClear before
        /// the new one is stored. Setting null therefore tears the current lookup down; Reload and
        /// Dispose both depend on this.
        /// </summary>
        public IGlobalSymbolLookup ActiveLookup
        {
            get { return _activeLookup; }
            private set
            {
                if (_activeLookup == value)
                    return;

                if (_activeLookup != null)
                    _activeLookup.PropertyChanged -= OnLookupPropertyChanged;

                _filter.SetLookup(null);

                ActionDisposable.DisposeAndClear(ref _activeLookup);
                _activeLookup = value;

                if (_activeLookup != null)
                {
                    // A new lookup gets the favorite set only in favorites-only mode; otherwise it
                    // gets null.
                    _activeLookup.SetGlobalFilters(this.ShowFavoritesOnly ? _symbolDatabase?.GetFavoriteSymbols() : null);
                    _activeLookup.ViewSettings = this.ViewSettings;
                    _activeLookup.PropertyChanged += OnLookupPropertyChanged;
                }

                // The filter controller is attached only after the lookup is configured, so
                // SetLookup pushes the saved text filter onto a lookup that is fully set up.
                _filter.SetLookup(value);

                OnPropertyChanged(nameof(ActiveLookup));
                OnPropertyChanged(nameof(Status));
            }
        }

        /// <summary>
        /// Status changes are forwarded as this view's Status. A change in SelectedItem starts a
        /// fresh details load for the new selection.
        /// </summary>
        private void OnLookupPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(IGlobalSymbolLookup.Status))
                OnPropertyChanged(nameof(Status));
            else if (e.PropertyName == nameof(IGlobalSymbolLookup.SelectedItem))
                OnSelectedItemChanged(_activeLookup?.SelectedItem);
        }

        IGlobalSymbolItem primarySelectedItem;
        /// <summary>
        /// A single selection replaces any multi-selection. The last non-null FQN is kept so that
        /// RestoreSelection can find the item again after a reload; a null item leaves that FQN
        /// unchanged.
        /// </summary>
        private void OnSelectedItemChanged(IGlobalSymbolItem item)
        {
            this.primarySelectedItem = item;
            this._multipleSelectedItems = null;
            if (item != null)
                this._lastSelectedFQN = item.FQN;
            LoadDetails(null);
        }

        /// <summary>
        /// Holds the text filter of the mode that is not active (favorites only or all symbols), so
        /// each mode keeps its own filter text.
        /// </summary>
        string _savedTextFilter;
        bool show_favorites_only = false;

        public bool IsEnabled
        {
            get => _isEnabled;
            private set
            {
                _isEnabled = value;
                OnPropertyChanged(nameof(IsEnabled));
            }
        }

        public CodeExplorerStatusMessage Status => ActiveLookup?.Status;

        public bool HierarchicalMode
        {
            get => _hierarchicalMode;
            set
            {
                _hierarchicalMode = value;
                OnPropertyChanged(nameof(HierarchicalMode));
                if (ActiveLookup != null)
                    ActiveLookup.HierarchicalView = value;
            }
        }

        /// <summary>
        /// Swaps the text filters of the two modes. Example: in all-symbols mode with text "foo"
        /// and nothing saved, switching on stores "foo" and restores null; switching off again
        /// stores null and restores "foo". After the swap, the lookup receives the favorite set, or
        /// null.
        /// </summary>
        public bool ShowFavoritesOnly
        {
            get => this.show_favorites_only;
            set
            {
                if (this.show_favorites_only == value)
                    return;
                var oldFilter = this._savedTextFilter;

                this._savedTextFilter = _filter.TextFilter;

                this.show_favorites_only = value;
                OnPropertyChanged(nameof(ShowFavoritesOnly));

                this._filter.TextFilter = oldFilter;

                if (_activeLookup != null)
                    _activeLookup.SetGlobalFilters((value ? this._symbolDatabase?.GetFavoriteSymbols() : null));
            }
        }

        /// <summary>
        /// Returns null while details are hidden, so the details pane has nothing to bind to.
        /// </summary>
        public ICodeExplorerDetailsView Details => ShowDetails ? this : null;

        /// <summary>
        /// Saved to the owner's settings as soon as it is set. LoadDetails then reloads from the
        /// current selection, and it returns at once when details are hidden.
        /// </summary>
        public bool ShowDetails
        {
            get => _owner.Settings.CodeExplorer.ShowGlobalDetails;
            set
            {
                _owner.Settings.CodeExplorer.ShowGlobalDetails = value;
                _owner.Settings.Save();

                OnPropertyChanged(nameof(ShowDetails));
                OnPropertyChanged(nameof(Details));

                LoadDetails(null);
            }
        }

        public bool CanShowDetails => true;

        public GridLength DetailPaneHeight
        {
            get => this._detailPaneHeight;
            set
            {
                this._detailPaneHeight = value;
                OnPropertyChanged(nameof(DetailPaneHeight));
            }
        }

        public ICodeExplorerFilterCollection DetailTokenTypeFilters
        {
            get => this._detailFilter.tokenFilterSource;
        }

        public LinearTreePresenterWithEvents DetailNodes => this._detailNodes;
        readonly LinearTreePresenterWithEvents _detailNodes;

        /// <summary>
        /// False while a background detail search is running; MarkDetailsLoaded sets it back to
        /// true.
        /// </summary>
        public bool DetailsLoaded
        {
            get => this._detailsLoaded;
            set
            {
                this._detailsLoaded = value;
                this.OnPropertyChanged(nameof(DetailsLoaded));
            }
        }

        bool _detailsLoaded;
        /// <summary>
        /// DateTime.MinValue means that no detail load is in progress; OnTimerTick measures elapsed
        /// load time from this value.
        /// </summary>
        DateTime _loadStartTime;
        public string LoadingText
        {
            get => this._loadingText;
            set
            {
                this._loadingText = value;
                OnPropertyChanged(nameof(LoadingText));
            }
        }

        /// <summary>
        /// Null once a load finishes. OnTimerTick sets it to an empty string when a load has run
        /// for more than 500 ms.
        /// </summary>
        string _loadingText;

        bool _showFavoritesOnlyInDetail;

        /// <summary>
        /// Visibility is rebuilt at once, so toggling this property needs no new search.
        /// </summary>
        public bool ShowFavoritesOnlyInDetail
        {
            get => this._showFavoritesOnlyInDetail;
            set
            {
                this._showFavoritesOnlyInDetail = value;
                OnPropertyChanged(nameof(ShowFavoritesOnlyInDetail));
                this._detailFilter.RebuildFilters();
            }
        }

        /// <summary>
        /// Taken from the lookup's selected item; it is null when there is no lookup or when the
        /// selected item is not a GridItem.
        /// </summary>
        public GridItem SelectedNode
        {
            get => ActiveLookup?.SelectedItem as GridItem;
            set { }
        }

        /// <summary>
        /// Reading gives null unless the selected node is an ILanguageEntityItem. Writing selects
        /// the item through the lookup and does nothing without one.
        /// </summary>
        public string SelectionFQN
        {
            get => (SelectedNode as ILanguageEntityItem)?.FQN;
            set => this._activeLookup?.SelectItemByFQN(value);
        }

        string _lastSelectedFQN;
        /// <summary>
        /// Reload calls this after it creates a new lookup. The remembered FQN is resolved to an
        /// entry, an id of 0xffffffff is treated as not found, and any exception is swallowed.
        /// </summary>
        private void RestoreSelection()
        {
            try
            {
                if (this._lastSelectedFQN != null)
                {
                    var lookup = this._activeLookup;
                    if (lookup != null)
                    {
                        var item = lookup.LookupEntryByName(this._lastSelectedFQN);
                        if (item != 0xffffffff)
                            lookup.GoToItem(item);
                    }
                }
            }
            catch
            {
            }
        }

        public ICodeExplorerFilterCollection DetailCategories => this._detailFilter.categories;

        /// <summary>
        /// Works in two modes. When details is null, the queries come from the selection: the
        /// multi-selection first, otherwise the primary item. Filter refresh is then forced on.
        /// When details is given, each node's PrimaryMatch.j(uint.MaxValue) becomes a query and the
        /// results are attached under those nodes. The method returns early when details are
        /// hidden, when there is no lookup, or when there are no queries. Exceptions raised while
        /// the search is being started are logged.
        /// </summary>
        private void LoadDetails(SymbolDetailNode[] details = null, bool refreshDetailFilters = false)
        {
            try
            {
                var lookup = ActiveLookup;
                // Because of this, the caller's refreshDetailFilters value has an effect only when
                // specific detail nodes are being expanded.
                if (details == null)
                    refreshDetailFilters = true;

                if (!ShowDetails || lookup == null)
                    return;

                var categories = this._detailFilter.categories;
                SymbolReference2[] queries = null;

                if (details != null)
                    queries = details.ArraySelect(i => i.PrimaryMatch.j(uint.MaxValue));
                else
                {
                    // The queries of all selected items are concatenated. The primary item is used
                    // only when there is no multi-selection.
                    queries = _multipleSelectedItems?.SelectMany(i => IconProvider.GetQueries(i)).ToArray();
                    if (queries == null && primarySelectedItem != null)
                        queries = IconProvider.GetQueries(primarySelectedItem);
                }

                // With nothing to query, the existing tree and DetailsLoaded stay as they are; an
                // empty array from ExpandOneLevel also ends the call here.
                if (queries.IsNullOrEmpty())
                    return;

                var flags = default(SemanticSearchParameters);
                // Each selected category ORs its relation bits and options into one parameter set,
                // so several categories combine.
                foreach (var item in categories.SelectedItems)
                    this.AddFilterFlags(ref flags, item);

                // Example: two items are selected, exactly one category is selected, and
                // FindCommonRoots is on, so the common-root search runs. With one item, two
                // categories, or a node expansion, the plain semantic search runs instead.
                bool findCommonRoots = refreshDetailFilters && categories.SelectedItems?.Length == 1 && ViewSettings.FindCommonRoots && queries.Length > 1;

                // The relation filter key changes only on fresh loads, so expanding a node keeps
                // the current key.
                if (details == null)
                    _detailFilter.SetFlags(flags);

                DetailsLoaded = false;

                this._loadStartTime = DateTime.Now;

                Action callback = MarkDetailsLoaded;

                if (findCommonRoots)
                {
                    var rootFlags = default(SemanticSearchParameters);
                    // The root search follows the inverse of the single selected category, while
                    // the final search in FindCommonRoots uses the normal flags.
                    this.AddFilterFlags(ref rootFlags, categories.SelectedItems[0].GetInverse());

                    // The lambda captures the local lookup, so if ActiveLookup is replaced during
                    // the search, this search still uses the lookup it started with.
                    BackgroundOp.RunBackgroundOpWithInvokedCompleter<SymbolGraphNode[]>(this._dispatcher, () => FindCommonRoots(lookup, flags, rootFlags, queries),
                        ShowCommonRoots, null, callback);
                }
                else
                {
                    // details is passed through to the handler, so the results land under the
                    // nodes that requested them, or at the root when details is null.
                    BackgroundOp.RunBackgroundOpWithInvokedCompleter<SemanticSearch.SemanticSearchMatch[]>(this._dispatcher, () => lookup.PerformSemanticSearch(flags, queries),
                        results => ShowDetailResults(details, results), null, callback);
                }
            }
            catch (Exception ex)
            {
                _log.LogException(ex, "failed to fetch node details");
            }
        }

        /// <summary>
        /// Setting the start time back to MinValue stops OnTimerTick from setting LoadingText.
        /// </summary>
        private void MarkDetailsLoaded()
        {
            DetailsLoaded = true;
            this.LoadingText = null;
            this._loadStartTime = DateTime.MinValue;
        }

        /// <summary>
        /// Runs on a background thread. The method collects graph roots, walks each root down
        /// through chains of single children, and drops any root that another root can reach. It
        /// then resolves every node in one batched search and attaches each match by name. An empty
        /// array means that no candidates were found.
        /// </summary>
        private SymbolGraphNode[] FindCommonRoots(IGlobalSymbolLookup lookup, SemanticSearchParameters flags, SemanticSearchParameters rootFlags, SymbolReference2[] queries)
        {
            var roots = this.CollectRootCandidates(lookup, rootFlags, queries);
            if (roots == null)
                return new SymbolGraphNode[0];

            for (int i = 0; i < roots.Count; i++)
            {
                // Stops at depth 0 (an original result) or at a branch. Example: a chain A(2) →
                // B(1) → C(0) collapses to C.
                while (roots[i].SingleChild != null && roots[i].depth > 0)
                    roots[i] = roots[i].SingleChild;
            }

            for (int i = 0; i < roots.Count; i++)
            {
                // Every name reachable from root i is collected, including its own name; a null
                // name is keyed as "".
                var reachable = new Dictionary<string, SymbolGraphNode>();
                roots[i].RegisterNode(reachable);
                for (int j = 0; j < roots.Count; j++)
                {
                    if (j != i && reachable.ContainsKey(roots[j].Name ?? ""))
                    {
                        // Removing an entry below i moves the current root one place left, so i is
                        // decremented to keep pointing at it. Example: in [A,B,C] with i=1 (B)
                        // reaching A, A is removed and i becomes 0, which is still B. The j--
                        // re-checks the slot that the next root shifted into.
                        if (j < i)
                            i--;
                        roots.RemoveAt(j--);
                    }
                }
            }

            var index = new Dictionary<string, SymbolGraphNode>();
            foreach (var root in roots)
                root.RegisterNode(index);

            // One search covers every node reachable from the remaining roots. Each match is
            // matched to its node by Name, and a name with no match leaves that node's Result
            // unchanged.
            foreach (var result in lookup.PerformSemanticSearch(flags, index.Values.ArraySelect(i => i.CreateQuery())))
                index.GetOrDefault(result.Name ?? "")?.SetResult(result);

            return roots.ToArray();
        }

        /// <summary>
        /// Builds the graph upward, one pass at a time. pass0 maps every known name to its node
        /// across all passes; the initial results sit at depth 0. Each entry in a result's e with a
        /// non-null f names a parent node. A parent that is not yet known is created at depth
        /// pass+1 and recorded in newRoots. The loop ends when a pass creates no nodes or exactly
        /// one node; that single node becomes a root. Otherwise the new nodes are queried: those
        /// with entries of their own continue into the next pass, and the rest are kept as roots.
        /// </summary>
        List<SymbolGraphNode> CollectRootCandidates(IGlobalSymbolLookup lookup, SemanticSearchParameters flags, SymbolReference2[] queries)
        {
            // Null when logging is inactive, so the name formatting for diagnostics is skipped
            // entirely.
            var diag = this._log.IsActive ? this._log : null;
            var results = lookup.PerformSemanticSearch(flags, queries);
            RemoveRedundantResults(ref results);

            // Null makes FindCommonRoots return an empty array.
            if (results.Length == 0)
                return null;

            if (diag != null)
            {
                diag.Log("Starting common root search for the following nodes:", Constants.ResetRelativeTime);
                foreach (var r in results)
                    diag.Log("\t" + SymbolNameFormatter.FormatName(r.Name, NameFormatFlags.None));
            }

            // Results with null names get no node. Each node takes its token kind from c().
            var pass0 = results.Where(i => i.Name != null).ToOverridingDictionary(i => i.Name, i => new SymbolGraphNode(i.Name, i.c(), 0));
            var currentResult = new List<SymbolGraphNode>();

            // Example: A has parent P and B has parent Q. Pass 0 creates P and Q. P's own result
            // has an entry R while Q's has none, so Q becomes a root. Pass 1 creates only R, which
            // is added, and the loop ends with [Q, R].
            for (int pass = 0; ; pass++)
            {
                diag?.Log($"=== pass {pass} ===");
                var newRoots = new Dictionary<string, SymbolGraphNode>();

                foreach (var result in results)
                {
                    if (!pass0.TryGetValue(result.Name, out var resultNode))
                    {
                        diag?.Log("*** could not find " + SymbolNameFormatter.FormatName(result.Name, NameFormatFlags.None) + " ***");
                        continue;
                    }

                    diag?.Log($"{SymbolNameFormatter.FormatName(result.Name, NameFormatFlags.None)}: {result.e?.Length} nodes");
                    if (result.e.IsNullOrEmpty())
                    {
                        // A result with no parent entries is a root by itself, but only on pass 0.
                        // In later passes such a node was already handled when its query results
                        // were checked.
                        if (pass == 0 && pass0.TryGetValue(result.Name, out var leafNode))
                            newRoots[result.Name] = leafNode;

                        continue;
                    }

                    foreach (var r in result.e)
                    {
                        if (result.Name == null || r.f == null)
                            continue;

                        if (!pass0.TryGetValue(r.f, out var parentNode))
                        {
                            diag?.Log("# Created node for " + SymbolNameFormatter.FormatName(r.f, NameFormatFlags.None));

                            // The new node is stored both in pass0, so later references to the
                            // same name reuse it, and in newRoots, so it takes part in the next
                            // pass.
                            parentNode = newRoots[r.f] = pass0[r.f] = new SymbolGraphNode(r.f, r.i(), pass + 1);
                        }

                        diag?.Log(SymbolNameFormatter.FormatName(parentNode.Name, NameFormatFlags.None) + " => " + SymbolNameFormatter.FormatName(resultNode.Name, NameFormatFlags.None));
                        parentNode.AddChild(resultNode);
                    }
                }
                diag?.Log($"Added {newRoots.Count} nodes in pass {pass}");

                if (newRoots.Count == 0)
                    break;

                // A single new node is the common ancestor of everything reached so far, so it is
                // the final root.
                if (newRoots.Count == 1)
                {
                    currentResult.AddRange(newRoots.Values);
                    break;
                }

                var newQueries = newRoots.Select(i => i.Value.CreateQuery()).ToArray();
                results = lookup.PerformSemanticSearch(flags, newQueries);
                RemoveRedundantResults(ref results);

                diag?.Log($"Got {results.Length} results for the next pass:");

                foreach (var r in results)
                {
                    if (diag != null)
                    {
                        diag.Log(SymbolNameFormatter.FormatName(r.Name, NameFormatFlags.None) ?? "");
                        foreach (var x in r.e.EnsureNotNull())
                            diag.Log("=> " + SymbolNameFormatter.FormatName(x.f, NameFormatFlags.None));
                    }

                    // A new root whose own result still has parent entries is removed, because it
                    // is not top level. Whatever remains in newRoots goes into currentResult.
                    if (r.Name != null && !r.e.IsNullOrEmpty() && newRoots.Remove(r.Name))
                        diag?.Log("# Removed " + SymbolNameFormatter.FormatName(r.Name, NameFormatFlags.None) + " from root node list");
                }

                if (diag != null)
                {
                    diag.Log($"# Adding {newRoots.Values.Count} nodes to top-level results:");
                    foreach (var nr in newRoots.Values)
                        diag.Log("\t" + SymbolNameFormatter.FormatName(nr.Name, NameFormatFlags.None));
                }

                currentResult.AddRange(newRoots.Values);
            }

            return currentResult;
        }

        private void AddFilterFlags(ref SemanticSearchParameters flags, ProjectItem item)
        {
            // Include items set the included bits and exclude items set the excluded bits. Both
            // kinds add their option flags.
            uint mask = item.Type.GetRelationBits();
            if (item.IsIncluded())
                flags.IncludedRelations |= mask;
            else
                flags.ExcludedRelations |= mask;
            flags.RelationOptions |= item.GetSearchOptions();
        }

        /// <summary>
        /// Cancels the lookup's running semantic search; exceptions and a missing lookup are both
        /// ignored.
        /// </summary>
        public void CancelDetailLoad()
        {
            try
            {
                ActiveLookup?.CancelSemanticSearch();
            }
            catch
            {
            }
        }

        public ICodeExplorerFilterController DetailFilter => this._detailFilter;
        public ICodeExplorerFilterController Filter => this._filter;

        /// <summary>
        /// The three name-display settings share one pattern: save the setting, then recompute
        /// _detailNameFlags, which re-raises the name change on every detail node.
        /// </summary>
        public bool ShowDetailScopes
        {
            get => this._owner.Settings.CodeExplorer.ShowDetailScopes;
            set
            {
                this._owner.Settings.CodeExplorer.ShowDetailScopes = value;
                this._owner.Settings.Save();
                this.UpdateDetailNameFlags();
            }
        }

        public bool ShowDetailFunctionArgs
        {
            get => this._owner.Settings.CodeExplorer.ShowDetailFunctionArgs;
            set
            {
                this._owner.Settings.CodeExplorer.ShowDetailFunctionArgs = value;
                this._owner.Settings.Save();
                this.UpdateDetailNameFlags();
            }
        }

        public bool ShowDetailTemplateArgs
        {
            get => this._owner.Settings.CodeExplorer.ShowDetailTempateArgs;
            set
            {
                this._owner.Settings.CodeExplorer.ShowDetailTempateArgs = value;
                this._owner.Settings.Save();
                this.UpdateDetailNameFlags();
            }
        }

        /// <summary>
        /// When the tree has exactly one root, that root's children count as the top level.
        /// Example: a single SemanticResultNode root has its children collapsed or expanded, not
        /// the root itself.
        /// </summary>
        public bool ExpandTopLevelDetailNodes
        {
            get => this._owner.Settings.CodeExplorer.ExpandTopLevelDetailNodes;
            set
            {
                this._owner.Settings.CodeExplorer.ExpandTopLevelDetailNodes = value;
                this._owner.Settings.Save();
                var refs = this.DetailNodes.RootItems.OfType<GridItem>().ToArray();
                if (refs.Length == 1)
                    refs = refs[0].Children.OfType<GridItem>().ToArray();
                foreach (var node in refs)
                    node.SetCollapsed(!value);
            }
        }

        SemanticTreeNode selectedDetailNode;

        public SemanticTreeNode SelectedDetailNode
        {
            get => selectedDetailNode;
            set
            {
                selectedDetailNode = value;
                OnPropertyChanged(nameof(SelectedDetailNode));
            }
        }

        /// <summary>
        /// Each option that is turned off adds its Hide flag. Example: scopes shown, function and
        /// template arguments hidden gives HideFunctionArgs | HideTemplateArgs.
        /// </summary>
        void UpdateDetailNameFlags()
        {
            var flags = NameFormatFlags.None;
            if (!this.ShowDetailScopes)
                flags |= NameFormatFlags.HideScopes;
            if (!this.ShowDetailFunctionArgs)
                flags |= NameFormatFlags.HideFunctionArgs;
            if (!this.ShowDetailTemplateArgs)
                flags |= NameFormatFlags.HideTemplateArgs;
            this._detailNameFlags = flags;
            this.RefreshDetailNames();
        }

        void RefreshDetailNames()
        {
            foreach (var item in this.DetailNodes.GetAllNodesRecursively().OfType<IRefreshableNode>())
                item.RaiseNameChangedEvent();
        }

        NameFormatFlags _detailNameFlags;

        /// <summary>
        /// With useDetailFlags set to false, the name is formatted with no flags, so scopes and
        /// arguments all stay.
        /// </summary>
        private string FormatName(string name, bool useDetailFlags)
        {
            return SymbolNameFormatter.FormatName(name, useDetailFlags ? _detailNameFlags : NameFormatFlags.None);
        }

        /// <summary>
        /// Set by UpdateLookupState and OnStateChanged; only Reload clears it.
        /// </summary>
        public string OutdatedMessage
        {
            get => outdatedMessage;
            private set
            {
                outdatedMessage = value;
                OnPropertyChanged(nameof(OutdatedMessage));
            }
        }

        public bool HasActiveLookup => _activeLookup != null;
        string outdatedMessage;

        public IRefactorScriptRunner RefactorScriptRunner => null;

        // The globals view has no view presets: the list is empty and there is nothing to configure.
        public ICodeExplorerViewPreset[] Presets => new ICodeExplorerViewPreset[0];
        public ICodeExplorerViewPreset SelectedPreset { get; set; }
        public void ConfigurePresets() { }

        /// <summary>
        /// Runs on the dispatcher, inside one batch update. It replaces the whole root list and
        /// gives each root its own PassCounter, so the MaximumNodesPerPass budget applies to each
        /// root separately.
        /// </summary>
        private void ShowCommonRoots(SymbolGraphNode[] roots)
        {
            using (this.DetailNodes.EnterBatchScope(0))
            {
                this.DetailNodes.RootItems.Clear();

                foreach (var match in roots)
                {
                    var root = match.CreateNode(this, new PassCounter());
                    if (root == null)
                        continue;
                    DetailNodes.RootItems.Add(root);
                }

                _detailFilter.RebuildFilters();
            }
        }

        /// <summary>
        /// Runs on the dispatcher, in one of three cases. With no details, the results replace the
        /// root list. With one node, the results become its children. With several nodes, the nodes
        /// are grouped by their parent name (PrimaryMatch.j(uint.MaxValue).Name). Each result joins
        /// a group by Name, falling back to h(); results that match no group are dropped.
        /// </summary>
        private void ShowDetailResults(SymbolDetailNode[] details, SemanticSearch.SemanticSearchMatch[] results)
        {
            using (this.DetailNodes.EnterBatchScope(0))
            {
                this.RemoveRedundantResults(ref results);

                // An empty details array is treated like null, so the results replace the root
                // list.
                if (details != null && details.Length == 0)
                    details = null;

                if (details == null)
                    LoadDetailSubNodes(null, results);
                else if (details.Length == 1)
                    LoadDetailSubNodes(details[0], results);
                else
                {
                    var cache = new Dictionary<string, ResultGroup>();
                    foreach (var d in details)
                    {
                        var parent = d.PrimaryMatch.j(uint.MaxValue).Name;
                        if (!string.IsNullOrEmpty(parent))
                            cache.GetOrInsertNew(parent).details.Add(d);
                    }

                    foreach (var result in results)
                    {
                        // Name is tried first and h() second, so a result can be grouped by either
                        // key.
                        var info = cache.GetOrDefault(result.Name ?? "") ?? cache.GetOrDefault(result.h());
                        if (info == null)
                            continue;

                        info.AddResult(result);
                    }

                    foreach (var info in cache.Values)
                    {
                        // A group that received no results is skipped, and its nodes stay lazily
                        // loadable.
                        if (info.results.Count == 0)
                            continue;

                        foreach (var node in info.details)
                        {
                            LoadDetailSubNodes(node, info.results.ToArray());
                            // A node that received its results gets no load command and is no
                            // longer loaded on demand; its collapsed parent is then expanded so
                            // the new children are visible.
                            node.LoadCommand = null;
                            node.SetLoadOnDemand(false);
                            if (node.Parent?.IsCollapsed() ?? false)
                                node.Parent.SetCollapsed(false);
                        }
                    }
                }

                _detailFilter.RebuildFilters();
            }
        }

        /// <summary>
        /// Targets the node's children, or the root list when match is null, and always clears that
        /// list first. When a node is expanded with exactly one result, that result's child nodes
        /// are added directly, which avoids an extra level. In every other case, one
        /// SemanticResultNode is added for each result.
        /// </summary>
        private void LoadDetailSubNodes(SymbolDetailNode match, SemanticSearch.SemanticSearchMatch[] results)
        {
            Collection<GridItem> collection = ((GridItem)match)?.Children ?? this.DetailNodes.RootItems;
            collection.Clear();

            if (match != null && results.Length == 1)
            {
                foreach (var newNode in SemanticResultNode.CreateChildNodes(this, results[0]))
                {
                    collection.Add(newNode);
                }
            }
            else
            {
                foreach (var result in results)
                {
                    collection.Add(new SemanticResultNode(this, result, results.Length == 1));
                }
            }
        }

        /// <summary>
        /// Collects every non-empty i. A result is removed only when its own i is empty, its e is
        /// empty, and its Name is one of the collected values. Example: X(i="Y") and Y(i empty, e
        /// empty) leave only X. When no result has an i, the array is left as it is.
        /// </summary>
        private void RemoveRedundantResults(ref SemanticSearch.SemanticSearchMatch[] results)
        {
            var names = results.Select(i => i.i).Where(i => !string.IsNullOrEmpty(i)).ToHashSet();
            if (names.Count > 0)
                results = results.ArrayWhere(i =>
                    !string.IsNullOrEmpty(i.i) || !i.e.IsNullOrEmpty() || !names.Contains(i.Name ?? "")
                );
        }

        /// <summary>
        /// OnStateChanged turns the view back on when the state returns to Ready.
        /// </summary>
        public void DisableOnBusy(string text, CodeDatabaseBusyState state)
        {
            IsEnabled = false;
        }

        GlobalSymbolState.DatabaseState _updateState;
        CodeExplorerState _state;

        /// <summary>
        /// A missing lookup counts as Paused. The paused message appears only when the view follows
        /// the cursor. An UpToDate state leaves the existing message as it is.
        /// </summary>
        private void UpdateLookupState()
        {
            _updateState = ActiveLookup?.UpdateState().State ?? GlobalSymbolState.DatabaseState.Paused;
            if (_updateState == GlobalSymbolState.DatabaseState.Pending)
                this.OutdatedMessage = "The symbol cache is out of date.";
            else if (_updateState == GlobalSymbolState.DatabaseState.Paused && this.ViewSettings.FollowCursor)
                this.OutdatedMessage = "Code Explorer is paused.";
        }

        /// <summary>
        /// The timer runs only while the state is Ready. In the Ready state, the view is re-enabled
        /// and the update state refreshed. The method stops if the view is disposed or the database
        /// is up to date. A pending database with automatic updates off only shows the message.
        /// Otherwise the view reloads unless the lookup was canceled. With no lookup yet, the state
        /// reads as Paused and Canceled is null, so the first Ready state creates the lookup.
        /// </summary>
        public void OnStateChanged(CodeExplorerState state)
        {
            _refreshTimer.IsEnabled = state == CodeExplorerState.Ready;
            this._state = state;

            if (state == CodeExplorerState.Ready)
            {
                IsEnabled = true;

                if (_disposed)
                    return;

                this.UpdateLookupState();

                if (_updateState == GlobalSymbolState.DatabaseState.UpToDate)
                    return;

                if (_updateState == GlobalSymbolState.DatabaseState.Pending && !ViewSettings.UpdateAutomatically)
                {
                    this.OutdatedMessage = "The symbol cache is out of date.";
                    return;
                }

                if (ActiveLookup?.Canceled != true)
                    Reload();
            }
        }

        bool _disposed;

        /// <summary>
        /// Example: a load that started 600 ms ago and is still running gets an empty-string
        /// LoadingText. The MinValue check keeps idle periods from counting as long loads.
        /// </summary>
        private void OnTimerTick(object sender, EventArgs e)
        {
            this.UpdateLookupState();
            if ((DateTime.Now - _loadStartTime).TotalMilliseconds > 500 && _loadStartTime != DateTime.MinValue)
                LoadingText = "";
        }

        /// <summary>
        /// Clearing ActiveLookup first disposes the old lookup before its replacement is created;
        /// the selection is then restored by FQN.
        /// </summary>
        public void Reload()
        {
            this.OutdatedMessage = null;
            ActiveLookup = null;
            ActiveLookup = _owner.CreateGlobalSymbolLookup(_symbolDatabase, HierarchicalMode);
            RestoreSelection();
        }

        public override string ToString()
        {
            return "All Symbols";
        }

        /// <summary>
        /// _disposed stops OnStateChanged from reloading. Clearing ActiveLookup disposes the
        /// current lookup.
        /// </summary>
        public void Dispose()
        {
            this._disposed = true;
            ActiveLookup = null;
        }

        IGlobalSymbolItem[] _multipleSelectedItems;
        /// <summary>
        /// A multi-selection made of only the primary item is treated as a plain selection, which
        /// OnSelectedItemChanged has already loaded. A null array makes LoadDetails fall back to
        /// the primary item.
        /// </summary>
        public void OnMultipleItemsSelected(IGlobalSymbolItem[] items)
        {
            if (items != null && items.Length == 1 && items[0] == primarySelectedItem)
            {
                this._multipleSelectedItems = null;
                return;
            }

            this._multipleSelectedItems = items;
            LoadDetails(null);
        }

        public void ExpandFilterMatches()
        {
            _activeLookup?.ExpandPathToFilterMatches();
        }

        /// <summary>
        /// A click on a disabled or outdated view re-runs the Ready handling, which may reload the
        /// lookup.
        /// </summary>
        public void PreviewMouseDown()
        {
            if (!_isEnabled || this._updateState != GlobalSymbolState.DatabaseState.UpToDate)
                OnStateChanged(CodeExplorerState.Ready);
        }

        /// <summary>
        /// Every detail node that still has a load command is expanded in one batched search. When
        /// no node qualifies, the empty array makes LoadDetails return without searching.
        /// </summary>
        public void ExpandOneLevel()
        {
            this.LoadDetails(this.DetailNodes.GetAllNodesRecursively().OfType<SymbolDetailNode>().Where(i => i.LoadCommand != null).ToArray());
        }

        public event EventHandler<VisibilityChangedEventArgs> IsVisibleChanged;

        void ICodeExplorerDetailsView.OnIsVisibleChanged(bool isVisible)
        {
            this.IsVisibleChanged?.Invoke(this, new VisibilityChangedEventArgs(isVisible));
        }

        ResetFilterCommand _detailFilterResetCommand;

        /// <summary>
        /// RebuildFilters sets this; it is null whenever some detail node is visible or no filter
        /// is to blame.
        /// </summary>
        public ResetFilterCommand DetailFilterResetCommand
        {
            get => _detailFilterResetCommand;
            private set
            {
                _detailFilterResetCommand = value;
                OnPropertyChanged(nameof(DetailFilterResetCommand));
            }
        }

        private readonly GlobalFilterController _filter;
        private readonly DetailFilterController _detailFilter;

        /// <summary>
        /// Every property maps to a field of the owner's settings and saves at once.
        /// IndexLocalVariables reads from the indexing cache settings, not from the code explorer
        /// settings.
        /// </summary>
        private sealed class ViewSettingsAdapter : NotifyPropertyChangedImpl, IGlobalSymbolViewSettings
        {
            private CppLanguageServiceObject owner;
            private GlobalSymbolPersistence symbolDatabase;
            public ViewSettingsAdapter(CppLanguageServiceObject owner, GlobalSymbolPersistence symbolDatabase)
            {
                this.owner = owner;
                this.symbolDatabase = symbolDatabase;
            }

            public bool ShowSymbolsWithoutDefinition
            {
                get => this.owner.Settings.CodeExplorer.ShowImportedSymbols;
                set
                {
                    this.owner.Settings.CodeExplorer.ShowImportedSymbols = value;
                    this.owner.Settings.Save();
                    OnPropertyChanged(nameof(ShowSymbolsWithoutDefinition));
                }
            }

            public bool FilterIgnoresArgs
            {
                get => this.owner.Settings.CodeExplorer.GlobalFilterIgnoresArgs;
                set
                {
                    this.owner.Settings.CodeExplorer.GlobalFilterIgnoresArgs = value;
                    this.owner.Settings.Save();
                    OnPropertyChanged(nameof(FilterIgnoresArgs));
                }
            }

            public bool ShowFunctionArgs
            {
                get => this.owner.Settings.CodeExplorer.ShowListFunctionArgs;
                set
                {
                    this.owner.Settings.CodeExplorer.ShowListFunctionArgs = value;
                    this.owner.Settings.Save();
                    OnPropertyChanged(nameof(ShowFunctionArgs));
                }
            }

            public bool ShowTemplateArgs
            {
                get => this.owner.Settings.CodeExplorer.ShowListTempateArgs;
                set
                {
                    this.owner.Settings.CodeExplorer.ShowListTempateArgs = value;
                    this.owner.Settings.Save();
                    OnPropertyChanged(nameof(ShowTemplateArgs));
                }
            }

            public bool UpdateAutomatically
            {
                get => this.owner.Settings.CodeExplorer.UpdateGlobalsAutomatically;
                set
                {
                    this.owner.Settings.CodeExplorer.UpdateGlobalsAutomatically = value;
                    this.owner.Settings.Save();
                    OnPropertyChanged(nameof(UpdateAutomatically));
                }
            }

            public bool ShowObjectTypes
            {
                get => this.owner.Settings.CodeExplorer.ShowGlobalEntityTypes;
                set
                {
                    this.owner.Settings.CodeExplorer.ShowGlobalEntityTypes = value;
                    this.owner.Settings.Save();
                    OnPropertyChanged(nameof(ShowObjectTypes));
                }
            }

            public bool FollowCursor
            {
                get => this.owner.Settings.CodeExplorer.GlobalsViewFollowsCursor;
                set
                {
                    this.owner.Settings.CodeExplorer.GlobalsViewFollowsCursor = value;
                    this.owner.Settings.Save();
                    OnPropertyChanged(nameof(FollowCursor));
                }
            }

            public bool IndexLocalVariables
            {
                get => this.owner.Settings.Indexing.GlobalCache.IndexLocalVariables;
                set
                {
                    this.owner.Settings.Indexing.GlobalCache.IndexLocalVariables = value;
                    this.owner.Settings.Save();
                    OnPropertyChanged(nameof(IndexLocalVariables));
                }
            }

            public bool FindCommonRoots
            {
                get => this.owner.Settings.CodeExplorer.FindCommonRootsInDetailView;
                set
                {
                    this.owner.Settings.CodeExplorer.FindCommonRootsInDetailView = value;
                    this.owner.Settings.Save();
                    OnPropertyChanged(nameof(FindCommonRoots));
                }
            }
        }

        private partial class DetailFilterController : AdvancedFilterControllerBase, ICodeExplorerFilterController
        {
            /// <summary>
            /// The selected items in categories set the search flags in LoadDetails. The enabled
            /// kinds of tokenFilterSource are copied into allowedTokenKinds on each rebuild.
            /// </summary>
            public readonly SymbolFilterCollection categories;
            public readonly KindFilterCollection tokenFilterSource;
            public readonly CodeExplorerDetailTypeFilters typeFilters;
            private NodeTypeFilter<SymbolDetailNode, CodeExplorerRelationType> relationFilter;
            private readonly LinearTreePresenterWithEvents nodes;
            private readonly CodeExplorerGlobalsView owner;
            private HashSet<TokenKind> allowedTokenKinds;

            /// <summary>
            /// After the base logic, visibility is recomputed and every name is re-raised, so the
            /// highlights follow the new text filter.
            /// </summary>
            protected override void ApplyFilter()
            {
                base.ApplyFilter();
                RebuildFilters();
                this.owner.UpdateDetailNameFlags();
            }

            public ICodeExplorerFilterCollection DropDownCategories => categories;

            /// <summary>
            /// Applies the text, detail and favorite predicates to the tree. When nothing is
            /// visible, it offers one reset command, checked in priority order: the favorite
            /// filter, then the text filter, then the relation filter. Each command clears its own
            /// filter and rebuilds.
            /// </summary>
            public void RebuildFilters()
            {
                this.allowedTokenKinds = tokenFilterSource.EnabledKinds.ToHashSet();
                this.nodes.ApplyVisibility(MatchTextFilter, MatchDetailFilters, MatchFavoriteFilter);
                ResetFilterCommand cmd = null;
                if (this.nodes.HasNoVisibleNodes())
                {
                    if (this.owner.ShowFavoritesOnlyInDetail)
                        cmd = new ResetFilterCommand(
                            "No results with 'favorite' flag found.", "Disable the 'favorite' filter.",
                            () =>
                            {
                                this.owner.ShowFavoritesOnlyInDetail = false;
                                RebuildFilters();
                            });
                    else if (!string.IsNullOrEmpty(base.TextFilter))
                        cmd = new ResetFilterCommand(
                            "No results match the '" + base.TextFilter + "' filter.", "Clear the filter.",
                            () =>
                            {
                                base.TextFilter = null;
                                RebuildFilters();
                            });
                    else if (this.relationFilter.IsFilteredOut)
                        cmd = new ResetFilterCommand(
                            "All results are filtered out via auxiliary filters.", "Reset auxiliary filters.",
                            () =>
                            {
                                this.relationFilter.EnableAll();
                                RebuildFilters();
                            });
                }

                this.owner.DetailFilterResetCommand = cmd;
            }

            /// <summary>
            /// Only non-favorite symbol nodes are hidden; every other node is reported as Neutral.
            /// </summary>
            private OutlineItem.VisibilityState MatchFavoriteFilter(GridItem item)
            {
                if (this.owner.ShowFavoritesOnlyInDetail && item is SymbolTreeNodeBase node && !node.IsFavorite)
                    return OutlineItem.VisibilityState.NoMatch;
                return OutlineItem.VisibilityState.Neutral;
            }

            /// <summary>
            /// Group nodes always report NoMatch. Any other node matches when there is no parsed
            /// filter or when its name matches that filter.
            /// </summary>
            private OutlineItem.VisibilityState MatchTextFilter(GridItem item)
            {
                if (item is TokenTypeGroupNode)
                    return OutlineItem.VisibilityState.NoMatch;

                var name = item.Name;
                return (ParsedFilter?.MatchesString(name) ?? true) ? OutlineItem.VisibilityState.Match : OutlineItem.VisibilityState.NoMatch;
            }

            /// <summary>
            /// Nodes that are not SymbolDetailNode report NoMatch. A detail node is hidden when it
            /// has relations that the relation filter rejects, or a token kind that is not enabled.
            /// A null kind set lets every kind pass.
            /// </summary>
            private OutlineItem.VisibilityState MatchDetailFilters(GridItem item)
            {
                if (item is SymbolDetailNode node)
                {
                    if (node.RelationMask != CodeExplorerRelationType.None && !this.relationFilter.Passes(node))
                        return OutlineItem.VisibilityState.NoMatch;
                    if (allowedTokenKinds?.Contains(node.TokenType) == false)
                        return OutlineItem.VisibilityState.NoMatch;
                    return OutlineItem.VisibilityState.Neutral;
                }
                return OutlineItem.VisibilityState.NoMatch;
            }

            public void SetFlags(SemanticSearchParameters flags)
            {
                this.relationFilter.SetCurrentKey(flags);
            }

            public void UpdateNodes(SymbolDetailNode[] details)
            {
                this.relationFilter.UpdateFromNodes(details);
            }
        }

        /// <summary>
        /// Keeps the text filter apart from the lookup, so the filter survives when the lookup is
        /// replaced; SetLookup pushes it onto each new lookup.
        /// </summary>
        private class GlobalFilterController : NotifyPropertyChangedImpl, ICodeExplorerFilterController
        {
            public ICodeExplorerFilterCollection DropDownCategories => this.lookup?.Filters;
            private readonly CodeExplorerGlobalsView owner;
            private readonly IFilterSuggestionManager suggestions;

            public IFilterSuggestionManager Suggestions => suggestions;
            public void OnEnterPressed()
            {
                this.lookup?.ExpandPathToFilterMatches();
            }

            public GlobalFilterController(CodeExplorerGlobalsView owner, GlobalSymbolPersistence symbolDatabase)
            {
                this.owner = owner;
                this.suggestions = symbolDatabase.SuggestionManager;
            }

            string textFilter;
            /// <summary>
            /// The value is stored even when there is no lookup, and it reaches the next lookup
            /// through SetLookup.
            /// </summary>
            public string TextFilter
            {
                get { return this.textFilter; }
                set
                {
                    this.textFilter = value;
                    var lk = this.lookup;
                    if (lk != null)
                        lk.Filter = value;

                    OnPropertyChanged(nameof(TextFilter));
                }
            }

            private IGlobalSymbolLookup lookup;

            public ICodeExplorerFilterCollection FilterCategories => this.lookup?.Filters;

            public void SetLookup(IGlobalSymbolLookup item)
            {
                this.lookup = item;
                if (item != null)
                    item.Filter = this.textFilter;
                OnPropertyChanged("TypeFilters");
            }
        }

        /// <summary>
        /// A node in the graph built by CollectRootCandidates. It wraps a new fg3.a entry whose f
        /// is the name and whose r is the token kind as a byte. depth is the pass that created it,
        /// with 0 for the initial results.
        /// </summary>
        class SymbolGraphNode
        {
            public string Name => this.entry.f;
            private global::fg3.a entry;

            public SymbolGraphNode(string name, TokenKind tokenKind, int depth)
            {
                this.depth = depth;
                this.entry = new global::fg3.a { f = name, r = (byte)tokenKind };
            }

            public readonly int depth;

            List<SymbolGraphNode> children = new List<SymbolGraphNode>();
            public void AddChild(SymbolGraphNode child)
            {
                children.Add(child);
            }

            /// <summary>
            /// Registers depth-first and stops at names already present, so shared children and
            /// cycles are visited once, and the first node seen for a name is the one kept.
            /// </summary>
            internal void RegisterNode(Dictionary<string, SymbolGraphNode> index)
            {
                if (index.ContainsKey(Name))
                    return;
                index[Name] = this;
                foreach (var ch in children)
                    ch.RegisterNode(index);
            }

            /// <summary>
            /// Queries by name only, with uint.MaxValue as the id and default reference kinds.
            /// </summary>
            public SymbolReference2 CreateQuery()
            {
                return new SymbolReference2(uint.MaxValue, default(ReferenceKinds), Name);
            }

            private SemanticSearch.SemanticSearchMatch result;

            public SemanticSearch.SemanticSearchMatch Result
            {
                get => result;
                private set => result = value;
            }

            public SymbolGraphNode SingleChild => children.Count == 1 ? children[0] : null;

            public void SetResult(SemanticSearch.SemanticSearchMatch result)
            {
                this.Result = result;
            }

            public override string ToString()
            {
                return Name;
            }

            /// <summary>
            /// Greater than zero while ExpandChildren is running for this node. A nested CreateNode
            /// call on the same node therefore gives a lazy load command instead of recursing, so a
            /// cycle such as A → B → A stops.
            /// </summary>
            private int expansionDepth;

            /// <summary>
            /// counter is incremented before the check, so at most MaximumNodesPerPass − 1 nodes
            /// are expanded eagerly per counter. Example: with a maximum of 3, the first two nodes
            /// expand and the third gets a lazy command with a fresh counter. A node whose
            /// Result.Name is null keeps the default ExpandDetails command from the
            /// SymbolDetailNode constructor.
            /// </summary>
            public SymbolDetailNode CreateNode(CodeExplorerGlobalsView owner, PassCounter counter, global::fg3.a[] matches = null)
            {
                var node = new SymbolDetailNode(owner, matches ?? new global::fg3.a[] { this.entry }, this);
                counter.Increment();

                if (this.Result.Name != null)
                {
                    if (this.expansionDepth == 0 && counter.Depth < owner._owner.Settings.CodeExplorer.MaximumNodesPerPass)
                    {
                        node.LoadCommand = null;
                        node.SetLoadOnDemand(false);
                        ExpandChildren(node, counter);
                    }
                    else
                        node.LoadCommand = new DelegateCommand((GridItem item) => ExpandChildren(node, new PassCounter()));
                }

                return node;
            }

            /// <summary>
            /// Groups Result.e by f. A group whose f names a child graph node recurses through that
            /// child, with the grouped entries as its matches; other groups become plain detail
            /// nodes. The finally block keeps expansionDepth balanced if an exception is thrown.
            /// </summary>
            private void ExpandChildren(SymbolDetailNode node, PassCounter counter)
            {
                if (Result.Name == null)
                    return;

                try
                {
                    expansionDepth++;

                    var title_children = this.children.ToOverridingDictionary(i => i.Name);
                    foreach (var grp in this.Result.e.EnsureNotNull().GroupBy(i => i.f))
                    {
                        if (title_children.TryGetValue(grp.First().f ?? "", out var child))
                        {
                            if (child.CreateNode(node.owner2, counter, grp.ToArray()) is SymbolDetailNode childNode)
                            {
                                node.Children.Add(childNode);
                                continue;
                            }
                        }

                        node.Children.Add(new SymbolDetailNode(node.owner2, grp.ToArray()));
                    }
                }
                finally
                {
                    expansionDepth--;
                }
            }
        }

        /// <summary>
        /// The displayed name is formatted with the detail flags when the node is built, and FQN
        /// keeps the raw title. IsFavorite reads and writes the database flags by FQN, passing the
        /// node as requestor.
        /// </summary>
        class SymbolTreeNodeBase : SemanticTreeNode, IRefreshableNode
        {
            private readonly string fqn;
            public string FQN => fqn;
            public TokenKind TokenType { get => tokenKind; }

            private readonly TokenKind tokenKind;

            protected readonly CodeExplorerGlobalsView owner;

            public SymbolTreeNodeBase(CodeExplorerGlobalsView owner, string title, TokenKind token) : base(owner.FormatName(title, true), IconProvider.GetIcon(token), true)
            {
                this.fqn = title;
                this.tokenKind = token;
                this.owner = owner;
            }

            public override bool IsFavorite
            {
                get { return (this.owner._symbolDatabase.GetFlags(this.FQN) & GlobalSymbolFlags.IsFavorite) != 0; }
                set
                {
                    this.owner._symbolDatabase.UpdateFlags(this.FQN, GlobalSymbolFlags.IsFavorite, value, this);
                }
            }

            /// <summary>
            /// Reformats with the current flags and recomputes the highlights from the detail text
            /// filter.
            /// </summary>
            public void RaiseNameChangedEvent()
            {
                var nt = owner.FormatName(FQN, true);
                base.UpdateName(nt, owner._detailFilter.ComputeHighlights(nt, GalleRio.IntelliSense.HighlightBrushType.Normal));
            }

            public void RaiseFavoriteChangedEvent()
            {
                base.OnPropertyChanged(nameof(IsFavorite));
            }

            /// <summary>
            /// The base returns uint.MaxValue; derived nodes resolve their entry through the active
            /// lookup.
            /// </summary>
            public virtual uint GetInternalID()
            {
                return uint.MaxValue;
            }
        }

        /// <summary>
        /// matches must hold at least one entry, since the first one gives the title and the token
        /// kind. Nodes that come from the common-root graph are shown bold. By default a node loads
        /// on demand through ExpandDetails, and CreateNode may remove that.
        /// </summary>
        class SymbolDetailNode : SymbolTreeNodeBase, IRefreshableNode
        {
            public readonly global::fg3.a[] matches;

            public global::fg3.a PrimaryMatch => this.matches[0];
            public readonly CodeExplorerGlobalsView owner2;

            public SymbolDetailNode(CodeExplorerGlobalsView owner, global::fg3.a[] matches, SymbolGraphNode graphNode = null) : base(owner, matches[0].f, matches[0].i())
            {
                this.owner2 = owner;
                this.matches = matches;
                IsBold = graphNode != null;

                this.LoadCommand = new DelegateCommand(this.ExpandDetails);
                base.SetLoadOnDemand(true);
                // Collects the distinct relation kinds from the non-zero n() values; an empty set
                // is stored as null.
                base.Relations = matches.Where(i => (uint)i.n() != 0).Select(i => IconProvider.ToRelationKind(i.n())).Distinct().ToArray();
                if (base.Relations.Length == 0)
                    base.Relations = null;

                // Each new node is reported to the relation filter, so the filter's choices cover
                // every node that gets created.
                owner._detailFilter.UpdateNodes(new SymbolDetailNode[] { this });
            }

            public override uint GetInternalID()
            {
                // Resolves PrimaryMatch.s() through the active lookup and gives uint.MaxValue when
                // there is none.
                return owner._activeLookup?.LookupEntryByName(PrimaryMatch.s()) ?? uint.MaxValue;
            }

            /// <summary>
            /// Expanding a single node goes through the one-node path of ShowDetailResults.
            /// </summary>
            void ExpandDetails(GridItem item)
            {
                this.owner.LoadDetails(new SymbolDetailNode[] { this });
            }
        }

        /// <summary>
        /// File separator node
        /// </summary>
        class TokenTypeGroupNode : SemanticTreeNode
        {
            private readonly CodeExplorerGlobalsView owner;
            public readonly ProjectItem TokenType2;

            /// <summary>
            /// Creates one detail node for each distinct f among the matches. Its children exist
            /// from the start, so it is not loaded on demand.
            /// </summary>
            public TokenTypeGroupNode(CodeExplorerGlobalsView owner, ProjectItem item, global::fg3.a[] matches) : base(item.ToString(), IconProvider.GetItemIcon(item), false)
            {
                this.owner = owner;
                this.TokenType2 = item;

                foreach (var i in matches.GroupBy(i => i.f))
                {
                    this.Children.Add(new SymbolDetailNode(this.owner, i.ToArray()));
                }

                base.SetLoadOnDemand(false);
            }
        }

        /// <summary>
        /// Token location node
        /// </summary>
        class SemanticResultNode : SymbolTreeNodeBase
        {
            public SemanticSearch.SemanticSearchMatch result;

            /// <summary>
            /// Children are built at once. The node stays collapsed for on-demand display unless it
            /// is the only result or top-level nodes are set to expand.
            /// </summary>
            public SemanticResultNode(CodeExplorerGlobalsView owner, SemanticSearch.SemanticSearchMatch result, bool single) : base(owner, result.Name, result.c())
            {
                this.result = result;

                foreach (var newNode in SemanticResultNode.CreateChildNodes(owner, result))
                {
                    this.Children.Add(newNode);
                }

                base.SetLoadOnDemand(!single && !owner.ExpandTopLevelDetailNodes);
            }

            /// <summary>
            /// Groups entries by c(). When there is exactly one group and its key is a selected
            /// category, the group level is skipped and one detail node is yielded for each f.
            /// Otherwise each group becomes a TokenTypeGroupNode. Nodes are created as the sequence
            /// is enumerated.
            /// </summary>
            public static IEnumerable<SemanticTreeNode> CreateChildNodes(CodeExplorerGlobalsView owner, SemanticSearch.SemanticSearchMatch result)
            {
                var groups = result.e.EnsureNotNull().GroupBy(i => i.c()).ToArray();
                if (groups.Length == 1 && owner._detailFilter.categories.IsSelected(groups[0].Key))
                {
                    foreach (var kk in groups[0].GroupBy(i => i.f))
                    {
                        yield return new SymbolDetailNode(owner, kk.ToArray());
                    }
                }
                else //Separate by file first
                {
                    foreach (var g in groups)
                    {
                        var matches = g.ToArray();
                        yield return new TokenTypeGroupNode(owner, matches[0].c(), matches);
                    }
                }
            }

            public override uint GetInternalID()
            {
                // Resolves result.h() through the active lookup and gives uint.MaxValue when there
                // is none.
                return owner._activeLookup?.LookupEntryByName(this.result.h()) ?? uint.MaxValue;
            }
        }

        /// <summary>
        /// Detail nodes that share a parent name, together with the results matched to that name in
        /// ShowDetailResults.
        /// </summary>
        class ResultGroup
        {
            public readonly List<SymbolDetailNode> details = new List<SymbolDetailNode>();
            public List<SemanticSearch.SemanticSearchMatch> results = new List<SemanticSearch.SemanticSearchMatch>();

            public void AddResult(SemanticSearch.SemanticSearchMatch result)
            {
                this.results.Add(result);
            }
        }

        /// <summary>
        /// Depth counts calls to Increment, that is, the nodes created with this counter;
        /// CreateNode compares it with MaximumNodesPerPass.
        /// </summary>
        class PassCounter
        {
            public int Depth { get; private set; }

            public void Increment()
            {
                this.Depth++;
            }
        }

        /// <summary>
        /// OnSymbolFlagsChanged and RefreshDetailNames use this interface to refresh every detail
        /// node of any type.
        /// </summary>
        private interface IRefreshableNode : ILanguageEntityItem
        {
            void RaiseNameChangedEvent();
            void RaiseFavoriteChangedEvent();
        }
    }
}
