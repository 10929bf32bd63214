/*
 * Builds and pages a solution-wide symbol list. A background thread first brings each project's
 * cache up to date through a shared symbol handler, then posts OnReady to the UI dispatcher, which
 * marks the lookup initialized and runs the first filter. Filter text, kind filters, view settings
 * and hierarchy mode all lead into ApplyFilter. ApplyFilter asks the handler for matches and the
 * index of an anchor entry, and ApplyQueryResult then fetches one viewport-sized page into reused
 * SymbolItem rows. A ScrollState keeps the current offset so nearby jumps become relative queries.
 * A 100 ms dispatcher timer turns handler statistics and the worker's header text into Status.
 */
using Microsoft.VisualStudio.Shell;
using MeldeTia.Tools;
using GalleRio.IntelliSense;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Input;
using System.Windows.Threading;
using VisualGDB;
using VisualGDB.Add_In.Tool_Windows.WPF.CodeExplorer;
using VisualGDBExtensibility;
using CppProjectEngine.CodeExplorer;
using Dravidor.GUI.WPF.Basics;
using Dravidor.ObjectSystem.Keyboard;

namespace CppLanguageService
{
    /// <summary>
    /// The constructor starts both a polling timer and a worker thread. Dispose stops the timer and
    /// cancels pending handler requests.
    /// </summary>
    class GlobalSymbolLookup : IGlobalSymbolLookup, IDisposable, INotifyPropertyChanged
    {
        readonly CppLanguageServiceObject _LanguageService;
        /// <summary>
        /// Source of saved kind filters, favorite flags and the persisted selection. Most members
        /// null-check it before use.
        /// </summary>
        readonly IGlobalSymbolPersistenceManager _PersistenceManager;

        /// <summary>
        /// Symbol database opened for the solution. All matching, paging, expansion and statistics
        /// go through it.
        /// </summary>
        readonly GlobalSymbolHandler _FileList;
        /// <summary>
        /// Project paths captured once at construction. The worker loads their backends in this
        /// order, and FindProject scans them in the same order.
        /// </summary>
        readonly string[] _SourceFilters;

        /// <summary>
        /// Dispatcher of the constructing thread, used to run OnReady back on that thread once the
        /// worker finishes.
        /// </summary>
        readonly Dispatcher _UIThread;
        /// <summary>
        /// Progress text written by the worker thread and polled by the timer. Null means no worker
        /// phase is running.
        /// </summary>
        string _Header;
        /// <summary>
        /// Set only in OnReady. Until then ApplyFilter returns at once, LookupEntryByName returns
        /// uint.MaxValue and SelectItemByFQN queues its request.
        /// </summary>
        bool _Initialized;

        private DispatcherTimer _Timer;

        /// <summary>
        /// Title and hint shared by every in-progress status message the timer builds.
        /// </summary>
        const string CacheBuildingTitle = "Building global symbol and code navigation cache...";
        const string CacheBuildingHint = "Once the cache is up-to-date, browsing all solution symbols will only take a moment.";

        /// <summary>
        /// Last exception from the worker, OnReady or ApplyFilter. Setting it raises
        /// PropertyChanged but leaves Status alone.
        /// </summary>
        private Exception _Exception;
        public Exception Exception
        {
            get { return _Exception; }
            private set { _Exception = value; NotifyPropertyChanged(nameof(Exception)); }
        }
        /// <summary>
        /// Optional trace sink for query and scroll diagnostics; every write to it is
        /// null-conditional.
        /// </summary>
        StringWriter _LogFile;
        ILogger _Logger;

        CodeExplorerStatusMessage _Status;
        public CodeExplorerStatusMessage Status
        {
            get { return _Status; }
            private set
            {
                // Equal values are ignored. Otherwise IsReady is raised too, because it is derived
                // from Status being null.
                if (_Status == value)
                    return;
                _Status = value;
                NotifyPropertyChanged(nameof(Status));
                NotifyPropertyChanged(nameof(IsReady));
            }
        }

        string _Filter;
        public string Filter
        {
            get { return _Filter; }
            set
            {
                // Every assignment, even of identical text, re-runs ApplyFilter; before
                // initialization that call does nothing.
                _Filter = value;
                NotifyPropertyChanged(nameof(Filter));
                ApplyFilter(LookupFlags.None);
            }
        }

        /// <summary>
        /// Shown until the worker replaces it with the symbol count.
        /// </summary>
        string _FoundSymbolsLabel = "Loading...";

        public string FoundSymbolsLabel
        {
            get { return _FoundSymbolsLabel; }
            private set
            {
                _FoundSymbolsLabel = value;
                NotifyPropertyChanged(nameof(FoundSymbolsLabel));
            }
        }

        const int VisibleEntryCount = 50;

        /// <summary>
        /// Row wrapper for one handler entry. Index is its fixed slot in DisplayedItems, and paging
        /// swaps Data in place, so one object shows different symbols as the list scrolls.
        /// </summary>
        class SymbolItem : NotifyPropertyChangedImpl, IGlobalSymbolItem, IHighlightableItem, ILanguageEntityItem
        {
            GlobalSymbolLookup _Owner;
            public GlobalSymbolHandler.Entry Data { get; private set; }
            public readonly int Index;

            public SymbolItem(GlobalSymbolLookup owner, GlobalSymbolHandler.Entry entry, int index)
            {
                _Owner = owner;
                Data = entry;
                Index = index;
            }

            public void UpdateEntry(GlobalSymbolHandler.Entry entry)
            {
                // Every displayed property is computed from Data on demand, so all of them are
                // re-announced here.
                Data = entry;
                OnPropertyChanged(nameof(Name));
                OnPropertyChanged(nameof(FQN));
                OnPropertyChanged(nameof(ColoredBlocks));
                OnPropertyChanged(nameof(Icon));
                OnPropertyChanged(nameof(TokenType));
                OnPropertyChanged(nameof(Hierarchy));
                OnPropertyChanged(nameof(IsFavorite));
            }

            /// <summary>
            /// Uses the owner's current format options, so hierarchical view hides scopes. Shows
            /// "???" when the formatter returns null.
            /// </summary>
            public string Name => SymbolNameFormatter.FormatName(Data.FQN, _Owner.FormatOptions) ?? "???";
            public MeldeTia.Text.ColoredTextBlockCollection ColoredBlocks => _Owner.FormatItem(Data);
            public string FQN => Data.FQN;

            public uint GetInternalID() => Data.ID;

            public override string ToString() => Data.FQN;

            public bool CanFavorite => true;
            public bool IsFavorite
            {
                get
                {
                    // Tests the favorite bit in the persisted flags for this FQN. Without a
                    // persistence manager the flags count as 0, so the item is never a favorite.
                    return ((_Owner._PersistenceManager?.GetFlags(FQN) ?? 0) & GlobalSymbolFlags.IsFavorite) != 0;
                }
                set
                {
                    // Passes itself as the requestor so the owner's SymbolFlagsChanged handler
                    // skips the refresh. This row raises its own notification instead.
                    _Owner._PersistenceManager?.UpdateFlags(FQN, GlobalSymbolFlags.IsFavorite, value, this);
                    OnPropertyChanged(nameof(IsFavorite));
                }
            }
            public GlobalSymbolIcon Icon => IconProvider.GetIcon(Data.GetKind());
            public TokenKind TokenType => Data.GetKind();

            public HierarchicalNodeInfo Hierarchy
            {
                get
                {
                    // Null in flat view. In hierarchical view the handler's expand status maps one
                    // to one, and any unknown value shows as a leaf.
                    if (!_Owner.HierarchicalView)
                        return null;
                    var entry = Data;
                    int level = entry.GetLevel();

                    HierarchicalNodeStatus status;
                    switch (entry.GetExpandStatus())
                    {
                        case CppLanguageServiceExpandStatus.Leaf:
                            status = HierarchicalNodeStatus.Leaf;
                            break;
                        case CppLanguageServiceExpandStatus.Collapsed:
                            status = HierarchicalNodeStatus.Collapsed;
                            break;
                        case CppLanguageServiceExpandStatus.Expanded:
                            status = HierarchicalNodeStatus.Expanded;
                            break;
                        default:
                            status = HierarchicalNodeStatus.Leaf;
                            break;
                    }
                    return new HierarchicalNodeInfo(level, status);
                }
            }

            /// <summary>
            /// Leaves and unknown statuses return without any refresh. Otherwise the expansion is
            /// flipped in the handler and the filter reapplied with RestoreScroll, so the list
            /// keeps its previous offset rather than re-anchoring on the selection.
            /// </summary>
            public void ToggleExpanded()
            {
                var entry = Data;
                switch (entry.GetExpandStatus())
                {
                    case CppLanguageServiceExpandStatus.Collapsed:
                        _Owner._FileList.SetItemExpanded(entry.ID, true, false);
                        break;
                    case CppLanguageServiceExpandStatus.Expanded:
                        _Owner._FileList.SetItemExpanded(entry.ID, false, false);
                        break;
                    default:
                        return;
                }
                _Owner.ApplyFilter(LookupFlags.RestoreScroll);
            }

            /// <summary>
            /// Called for favorite changes made outside the rows; only IsFavorite is re-read.
            /// </summary>
            public void RefreshFavorite()
            {
                OnPropertyChanged(nameof(IsFavorite));
            }
        }

        /// <summary>
        /// uint.MaxValue, the not-found ID from LookupEntryByName, or an entry with no file, gives
        /// the default location. The line stays 0 unless a project for the file is found and
        /// GetLineDimensions yields a value for the stored line.
        /// </summary>
        public SourceLocations.SourceLocation GetItemDefinitionLocation(uint internalID)
        {
            int line = 0;
            if (internalID == uint.MaxValue)
                return default(SourceLocations.SourceLocation);
            var info = _FileList.GetEntryLocation(internalID);
            if (info.File == null)
                return default(SourceLocations.SourceLocation);

            CppLanguageServiceProject project = FindProject(info.File);
            if (project != null)
            {
                var dims = project.GetLineDimensions(info.File, new[] { info.Line })?.FirstOrDefault();
                if (dims.HasValue)
                    line = dims.Value.Line;
            }

            return new SourceLocations.SourceLocation(info.File, line);
        }

        public uint LookupEntryByName(string fullyQualifiedName)
        {
            // Before OnReady this returns uint.MaxValue, the same value callers treat as not
            // found.
            return _Initialized ? _FileList.FullyQualifiedNameToEntryID(fullyQualifiedName) : uint.MaxValue;
        }
        /// <summary>
        /// Arguments are hidden only when the settings explicitly say false. Null ViewSettings
        /// compares as not false, so arguments then stay visible.
        /// </summary>
        NameFormatFlags FormatOptions =>
            (_HierarchicalView ? NameFormatFlags.HideScopes : 0) |
            ((ViewSettings?.ShowFunctionArgs == false) ? NameFormatFlags.HideFunctionArgs : 0) |
            ((ViewSettings?.ShowTemplateArgs == false) ? NameFormatFlags.HideTemplateArgs : 0);

        /// <summary>
        /// Returns the first project that contains the file outright. Failing that, it returns the
        /// last project that has a definition of the path, then the first project with a matching
        /// backend, and null when none qualify. Example: paths A, B, C where B and C have
        /// definitions and none contain the file gives C, because match is overwritten each time.
        /// </summary>
        CppLanguageServiceProject FindProject(string normalizedPath)
        {
            CppLanguageServiceProject preferred = null, match = null;
            foreach (var fn in _SourceFilters)
            {
                var project = _LanguageService.ProjectManager.GetProjectWrapper(fn, false);
                if (!(project?.Backend is CppLanguageServiceProject c))
                    continue;

                if (preferred == null)
                    preferred = c;

                if (project.ContainsFile2(normalizedPath))
                    return c;
                else if (c.HasDefinitionOfPath(normalizedPath))
                    match = c;
            }

            return match ?? preferred;
        }

        CppLanguageServiceProject LoadProject(string projectFile)
        {
            // Returns null for backends of other types; UpdateThreadProc drops those with
            // WhereNotNull.
            return _LanguageService.ProjectManager.GetBackend(projectFile, true) as CppLanguageServiceProject;
        }

        void NotifyPropertyChanged(string propertyName) { PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName)); }

        /// <summary>
        /// Runs on the UI thread. Handler requests in flight produce a progress message. Otherwise
        /// the worker's header produces an indeterminate one with progress -1. Otherwise Status
        /// becomes null, which makes IsReady true. Each in-progress message offers CancelUpdate as
        /// its cancel action.
        /// </summary>
        private void _Timer_Tick(object sender, EventArgs e)
        {
            try
            {
                var stats = _FileList.GetCurrentStats();
                // Copied to a local because the worker thread may clear _Header between the check
                // and its use.
                var header = _Header;

                if (stats.ActiveRequests > 0)
                {
                    var prr = new PendingRequestReport(stats, null);
                    Status = new CodeExplorerStatusMessage(prr.Status, prr.Progress, CacheBuildingTitle, CacheBuildingHint) { CancelAction = CancelUpdate };
                }
                else if (header != null)
                    Status = new CodeExplorerStatusMessage(header, -1, CacheBuildingTitle, CacheBuildingHint) { CancelAction = CancelUpdate };
                else
                    Status = null;
            }
            catch (Exception ex)
            {
                // A failure while reading statistics becomes an error status instead of escaping
                // the timer callback.
                Status = new CodeExplorerStatusMessage(ex);
            }
        }

        public void SetGlobalFilters(string[] filters)
        {
            // Marks the filters dirty. ApplyFilter sends them to the handler on its next run, so
            // filters set before initialization reach it in OnReady's first pass.
            _PendingFilters.Filters2 = filters;
            _PendingFilters.Version = 1;
            ApplyFilter(LookupFlags.None);
        }

        bool _Canceled;
        public bool Canceled
        {
            get { return _Canceled; }
            private set { _Canceled = value; NotifyPropertyChanged(nameof(Canceled)); }
        }

        void CancelUpdate()
        {
            _FileList.CancelRequests();
            Canceled = true;
        }

        /// <summary>
        /// Runs on its own thread. Each project's cache is updated against the shared handler, with
        /// _Header naming the project for the timer, and then the merged list is built. OnReady is
        /// posted only after the header is cleared. A failure stores Exception and clears the
        /// header, so OnReady never runs and the lookup stays uninitialized.
        /// </summary>
        private void UpdateThreadProc()
        {
            try
            {
                foreach (var item in _SourceFilters.Select(LoadProject).WhereNotNull())
                {
                    _Header = "Caching " + PathTools.GetShortName(item.ProjectFile) + "...";
                    item.EnsureCacheIsValidAndUpToDate(_FileList);
                }
                _Header = "Building symbol list...";
                var stats = _FileList.UpdateUnderlyingList();
                // An EntryCount of 0 is logged as a freshly built list with timings; any other
                // value is logged as a list loaded from cache.
                if (stats.EntryCount == 0)
                    _LanguageService.LogManager.WriteEntry(EntryLogger.EntryType.Info, EntryLogger.Component.CodeExplorer, $"Created a list of {stats.TotalSolutionEntriesCount} solution symbols. Detailed timing:export={stats.ExportDuration}/sort={stats.SortDuration}/build={stats.IndexBuildDuration}/save={stats.SerializeDuration}", null, null);
                else
                    _LanguageService.LogManager.WriteEntry(EntryLogger.EntryType.Info, EntryLogger.Component.CodeExplorer, $"Loaded a cached list of {stats.TotalSolutionEntriesCount} solution symbols.", null, null);

                // Zero symbols give a label without a count.
                if (stats.TotalSolutionEntriesCount > 0)
                    FoundSymbolsLabel = "Found " + DravidorCodeConvert.CommaSeparatedInt64(stats.TotalSolutionEntriesCount, false) + " symbols:";
                else
                    FoundSymbolsLabel = "Found the following symbols:";

                _Header = null;
                _UIThread.BeginInvoke(new Action(OnReady));
            }
            catch (Exception ex)
            {
                Exception = ex;
                _Header = null;
            }

        }

        public void Dispose()
        {
            // Stopping the timer first keeps later ticks from reading statistics from the disposed
            // handler.
            _Timer.Stop();
            _FileList.CancelRequests();
            _FileList?.Dispose();
        }

        /// <summary>
        /// Holds only the current page. Its rows are reused in place by
        /// MapQueryResultToDisplayedItems.
        /// </summary>
        readonly ObservableCollection<IGlobalSymbolItem> _DisplayedItems = new ObservableCollection<IGlobalSymbolItem>();
        public ObservableCollection<IGlobalSymbolItem> DisplayedItems { get { return _DisplayedItems; } }

        /// <summary>
        /// Selection requested before initialization; OnReady consumes it.
        /// </summary>
        string _PendingSelectedFQN;

        /// <summary>
        /// Runs on the UI thread after the worker finishes. A pending selection is tried first,
        /// since GoToItem already applies the filter around that entry. A plain filter runs when
        /// nothing is pending or the name is unknown, and also after recording an exception, so the
        /// list is still populated.
        /// </summary>
        void OnReady()
        {
            _Initialized = true;
            try
            {
                if (_PendingSelectedFQN == null || !SelectItemByFQN(_PendingSelectedFQN))
                    ApplyFilter(LookupFlags.None);
            }
            catch (Exception ex)
            {
                Exception = ex;
                ApplyFilter(LookupFlags.None);
            }
        }

        /// <summary>
        /// Also true before the timer's first tick, while Status is still null.
        /// </summary>
        public bool IsReady => Status == null;

        private IGlobalSymbolItem _SelectedItem;
        public IGlobalSymbolItem SelectedItem
        {
            get { return _SelectedItem; }
            set { SetSelectedItem(value, true); }
        }

        /// <summary>
        /// Changes the _SelectedItem without calling SelectedItem property (to avoid overwriting the user's prior selection).
        /// </summary>
        private void SetSelectedItem(IGlobalSymbolItem item, bool saveConfig)
        {
            // Only the public SelectedItem setter passes true. It stores the FQN, or null when the
            // selection is cleared.
            _SelectedItem = item;
            if (saveConfig && _PersistenceManager != null)
                _PersistenceManager.SelectedNodeID = ((ILanguageEntityItem)_SelectedItem)?.FQN;
            NotifyPropertyChanged(nameof(SelectedItem));
        }

        public ICodeExplorerFilterCollection Filters { get { return _FilterCollection; } }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// The handler fills stats by reference and returns a serialized batch of up to count
        /// entries. An empty array yields an empty page with those stats and skips deserialization.
        /// </summary>
        ScrollPage QueryFromDB(QueryOrigin origin, int offset, int count)
        {
            _LogFile?.WriteLine(string.Format("Querying data from controller: ({0}, {1}, {2})...", origin, offset, count));
            CppLanguageServiceRequestStats stats = default(CppLanguageServiceRequestStats);
            byte[] suspendedQuery = _FileList.QueryEntries(origin, offset, count, ref stats);

            if (suspendedQuery.Length == 0)
            {
                _LogFile?.WriteLine("No items yielded");
                return new ScrollPage(new GlobalSymbolHandler.Entry[0], stats);
            }

            var result = CppLanguageServiceEntrySerializer.Deserialize<GlobalSymbolHandler.EntryBatch>(suspendedQuery, 0, SerializerSettings.Options.None).Entries;
            _LogFile?.WriteLine(string.Format("Loaded ({0}) items.", result.Length));
            return new ScrollPage(result, stats);
        }

        /// <summary>
        /// Central refresh path; exceptions are stored in Exception rather than thrown. It sends
        /// dirty global filters and matches the filter text against enabled kinds. It locates
        /// topEntryId, defaulting to the selected row, and positions the page so that entry keeps
        /// roughly its on-screen slot.
        /// </summary>
        void ApplyFilter(LookupFlags flags = LookupFlags.None, uint topEntryId = uint.MaxValue)
        {
            try
            {
                if (!_Initialized)
                    return;

                // Reads and clears the dirty marker in one atomic step, so each SetGlobalFilters
                // call sends its filters at most once.
                if (Interlocked.Exchange(ref _PendingFilters.Version, 0) != 0)
                    _FileList.SetGlobalFilters(_PendingFilters.Filters2);

                using (_Logger?.BeginOperation(string.Format("Applying global symbol filter: '{0}'", _Filter)))
                {
                    // Without a selected row the anchor lands mid-screen; a viewport of 20 gives
                    // slot 10. With a selected row, that row's index is used, so the selection
                    // stays in the same slot.
                    int offsetInList = (int)(ScrollBarViewport / 2);

                    if (topEntryId == uint.MaxValue)
                    {
                        if (_SelectedItem is SymbolItem topItem)
                        {
                            offsetInList = topItem.Index;
                            topEntryId = topItem.Data.ID;
                        }
                    }

                    CppLanguageServiceEntryMatchOptions options = 0;
                    if (!_HierarchicalView)
                        options |= CppLanguageServiceEntryMatchOptions.FlattenHierarchy;
                    // ExpandFilterPath comes from ExpandPathToFilterMatches.
                    if ((flags & LookupFlags.ExpandFilterPath) != 0)
                        options |= CppLanguageServiceEntryMatchOptions.ExpandHierarchyOfMatchedItems;

                    // With no filter text, highlighting is skipped. A pending request from
                    // ExpandPathToFilterMatches is consumed here, once, as ExpandMatchedItems.
                    if (string.IsNullOrEmpty(_Filter))
                    {
                        if (_ExpandMatchedItems)
                        {
                            _ExpandMatchedItems = false;
                            options |= CppLanguageServiceEntryMatchOptions.ExpandMatchedItems;
                        }

                        options |= CppLanguageServiceEntryMatchOptions.SkipHighlighting;
                    }

                    var result = _FileList.MatchEntries(_Filter, _FilterCollection.EnabledKinds, topEntryId, (int)options);
                    // Takes the old state and leaves null, so ApplyQueryResult starts from a fresh
                    // state unless RestoreScroll hands the old one back.
                    var previousScroll = Interlocked.Exchange(ref _ScrollState, null);

                    _LogFile?.WriteLine(string.Format("ApplyFilter({0}, {1}, {2}) => ({3}, {4})", _Filter, topEntryId, options, result.MatchCount, result.TopEntryIndex));
                    // When the anchor is not among the matches (TopEntryIndex is uint.MaxValue),
                    // SetItemExpanded is called for it and matching retried. If it is still
                    // missing, a third pass adds SearchWithoutHierarchy.
                    if (topEntryId != uint.MaxValue && result.TopEntryIndex == uint.MaxValue)
                    {
                        _FileList.SetItemExpanded(topEntryId, true, true);

                        result = _FileList.MatchEntries(_Filter, _FilterCollection.EnabledKinds, topEntryId, (int)options);
                        _LogFile?.WriteLine(string.Format("ApplyFilter[2]({0}, {1}, {2}) => ({3}, {4})", _Filter, topEntryId, options, result.MatchCount, result.TopEntryIndex));

                        if (result.TopEntryIndex == uint.MaxValue)
                        {
                            result = _FileList.MatchEntries(_Filter, _FilterCollection.EnabledKinds, topEntryId,
                                (int)(options | CppLanguageServiceEntryMatchOptions.SearchWithoutHierarchy));
                            _LogFile?.WriteLine(string.Format("ApplyFilter[3]({0}, {1}, {2}) => ({3}, {4})", _Filter, topEntryId, options, result.MatchCount, result.TopEntryIndex));
                        }
                    }

                    // ScrollExtent depends on this count, so the scroll bar maximum is
                    // re-announced before paging.
                    _FilteredItemCount = result.MatchCount;
                    NotifyPropertyChanged(nameof(ScrollBarMaximum));

                    // Cases: restore the old offset; anchor in the first viewport goes to the top;
                    // anchor in the last viewport goes to the end, with int.MaxValue clamped
                    // later; otherwise offset is the index minus the slot. Example: viewport 20,
                    // 1000 matches, index 500, no selection gives 500 - 10 = 490, so the entry is
                    // row 10. An index past MatchCount scrolls to the top.
                    if ((flags & LookupFlags.RestoreScroll) != 0 && previousScroll != null)
                        ApplyQueryResult(ScrollType.Absolute, previousScroll.Offset, uint.MaxValue, previousScroll);
                    else if (result.TopEntryIndex <= result.MatchCount)
                    {
                        if (result.TopEntryIndex <= ScrollBarViewport)
                            ApplyQueryResult(ScrollType.Absolute, 0, topEntryId);
                        else if (result.TopEntryIndex > result.MatchCount - ScrollBarViewport)
                            ApplyQueryResult(ScrollType.Absolute, int.MaxValue, topEntryId);
                        else
                            ApplyQueryResult(ScrollType.Absolute, Math.Max(0, (int)result.TopEntryIndex - offsetInList), topEntryId);
                    }
                    else
                        Scroll(ScrollType.Absolute, 0);
                }
            }
            catch (Exception ex)
            {
                Exception = ex;
            }
        }

        public bool HierarchicalView
        {
            get { return _HierarchicalView; }
            set
            {
                // A change affects both flattening in the handler and name formatting, so the
                // filter is reapplied.
                if (value == _HierarchicalView)
                    return;
                _HierarchicalView = value;
                NotifyPropertyChanged(nameof(HierarchicalView));
                ApplyFilter(LookupFlags.None);
            }
        }

        /// <summary>
        /// Starts at NeedRefresh. Once Failed is stored, UpdateState stops querying the handler and
        /// keeps returning it.
        /// </summary>
        GlobalSymbolState _LastSymbolUpdateResult = new GlobalSymbolState(GlobalSymbolState.DatabaseState.NeedRefresh, null);

        public GlobalSymbolState UpdateState()
        {
            try
            {
                if (_LastSymbolUpdateResult.State != GlobalSymbolState.DatabaseState.Failed)
                    _LastSymbolUpdateResult = _FileList.UpdateState();
                return _LastSymbolUpdateResult;
            }
            catch
            {
                // Any exception latches Failed for this instance.
                return _LastSymbolUpdateResult = new GlobalSymbolState(GlobalSymbolState.DatabaseState.Failed, null);
            }
        }

        public bool SelectItemByFQN(string fullyQualifiedName)
        {
            // Before initialization the name is queued and false returned, although OnReady may
            // still select it later. Afterwards any queued name is dropped, and an unknown name
            // returns false without touching the view.
            if (fullyQualifiedName == null)
                return false;
            if (!_Initialized)
            {
                _PendingSelectedFQN = fullyQualifiedName;
                return false;
            }
            else
                _PendingSelectedFQN = null;
            var entryID = LookupEntryByName(fullyQualifiedName);
            if (entryID == uint.MaxValue)
                return false;
            GoToItem(entryID);
            return true;
        }

        /// <summary>
        /// Loads one viewport at the requested position. The anchor defaults to the selection. A
        /// viewport of zero or less does nothing. Afterwards the anchor is reselected if it is on
        /// the page, otherwise the selection is cleared.
        /// </summary>
        void ApplyQueryResult(ScrollType scrollType, int offsetInList, uint topEntryId, ScrollState restoredState = null)
        {
            if (topEntryId == uint.MaxValue)
            {
                if (_SelectedItem is SymbolItem selected)
                    topEntryId = selected.Data.ID;
            }

            int count = (int)_ScrollBarViewport;
            if (count <= 0)
                return;

            // Nearby absolute targets may become relative deltas here; see TranslateScrollRequest.
            _ScrollState?.TranslateScrollRequest(ref scrollType, ref offsetInList, count, _LogFile);

            // A list that fits in one viewport always loads from the top.
            if (_FilteredItemCount <= count)
            {
                scrollType = ScrollType.Absolute;
                offsetInList = 0;
            }

            var state = _ScrollState;
            // The delta is clamped so the offset stays within 0..ScrollExtent; offset 5 with delta
            // -8 becomes -5. A zero delta re-reads from the saved first-entry index, which is how
            // a grown viewport refills the same position.
            if (scrollType == ScrollType.Relative && state != null)
            {
                int minOffset = -Math.Max(0, state.Offset);
                int maxOffset = Math.Max(0, ScrollExtent - state.Offset);

                offsetInList = Math.Min(offsetInList, maxOffset);
                offsetInList = Math.Max(offsetInList, minOffset);

                ScrollPage page;
                if (offsetInList == 0)
                    page = FetchPage(QueryOrigin.AtIndex, state.SourceVersion, count);
                else
                    page = FetchPage(QueryOrigin.Relative, offsetInList, count);

                // The existing state is updated in place rather than replaced.
                state.UpdateFrom(page, offsetInList, ScrollExtent, count);
            }
            else
            {
                // The target is clamped, then the query origin is chosen by distance. Within two
                // viewports of the start it counts from the start; within two of the end it counts
                // back from the end; otherwise it queries at the index. Example: viewport 20,
                // extent 980, target 970 is 10 from the end, so FromEnd with offset -(10 + 20) =
                // -30.
                offsetInList = Math.Min(offsetInList, ScrollExtent);
                offsetInList = Math.Max(offsetInList, 0);

                ScrollPage page;

                if (restoredState != null)
                {
                    // A restored state re-reads from its saved first-entry index and keeps its
                    // saved offset instead of the clamped one.
                    page = FetchPage(QueryOrigin.AtIndex, restoredState.SourceVersion, count);
                    offsetInList = restoredState.Offset;
                }
                else if (offsetInList <= count * 2)
                    page = FetchPage(QueryOrigin.FromStart, offsetInList, count);
                else if (offsetInList > ScrollExtent - count * 2)
                {
                    var distanceFromEnd = ScrollExtent - offsetInList;
                    page = FetchPage(QueryOrigin.FromEnd, -(distanceFromEnd + count), count);
                }
                else
                    page = FetchPage(QueryOrigin.AtIndex, offsetInList, count);

                _ScrollState = new ScrollState(offsetInList, page);
            }

            SetSelectedItem(DisplayedItems.OfType<SymbolItem>().FirstOrDefault(i => i.Data.ID == topEntryId), false);
            // Set on the field directly, because the ScrollBarPosition setter would trigger
            // another Scroll.
            _ScrollBarPosition = _ScrollState?.Offset ?? 0;
            NotifyPropertyChanged(nameof(ScrollBarPosition));
        }

        ScrollPage FetchPage(QueryOrigin origin, int offset, int count)
        {
            // Every page query goes through here, so DisplayedItems always mirrors the last page
            // fetched.
            var page = QueryFromDB(origin, offset, count);
            MapQueryResultToDisplayedItems(page.Items);
            _LogFile?.WriteLine(string.Format("Fetch({0} + {1}, {2}) => ({3} @{4})", origin, offset, count, page.Count, page.Info.FirstEntryIndex));
            return page;
        }

        public void Scroll(ScrollType type, int offsetInList = 0)
        {
            // uint.MaxValue makes ApplyQueryResult anchor on the current selection.
            ApplyQueryResult(type, offsetInList, uint.MaxValue);
        }

        /// <summary>
        /// Version is 1 while the filters have not yet been sent and 0 afterwards.
        /// </summary>
        struct PendingFilter { public string[] Filters2; public int Version; }
        PendingFilter _PendingFilters;

        bool _HierarchicalView;

        /// <summary>
        /// Enabled symbol kinds; its Changed event reapplies the filter.
        /// </summary>
        readonly KindFilterCollection _FilterCollection;

        double _ScrollBarPosition;

        /// <summary>
        /// One-shot request set by ExpandPathToFilterMatches and cleared by the next ApplyFilter
        /// run with an empty filter.
        /// </summary>
        bool _ExpandMatchedItems;
        int _FilteredItemCount;
        double _ScrollBarViewport;
        /// <summary>
        /// Null until the first page loads, and briefly while ApplyFilter rebuilds the page.
        /// </summary>
        ScrollState _ScrollState;

        /// <summary>
        /// Assigning the position performs an absolute scroll; any fractional part is dropped.
        /// </summary>
        public double ScrollBarPosition { get { return _ScrollBarPosition; } set { Scroll(ScrollType.Absolute, (int)value); } }
        /// <summary>
        /// Largest first-row offset, never negative. Example: 1000 matches with a 20.7 viewport
        /// gives 1000 - 20 = 980.
        /// </summary>
        public int ScrollExtent => Math.Max(0, _FilteredItemCount - (int)_ScrollBarViewport);
        public double ScrollBarMaximum { get { return ScrollExtent; } }

        public double ScrollBarViewport
        {
            get { return _ScrollBarViewport; }
            set
            {
                var prevViewport = _ScrollBarViewport;
                _ScrollBarViewport = value;
                NotifyPropertyChanged(nameof(ScrollBarViewport));
                NotifyPropertyChanged(nameof(ScrollBarMaximum));

                if (_Initialized)
                {
                    // A larger viewport re-reads at the current position to fill the new rows.
                    if (_ScrollBarViewport > prevViewport)
                        Scroll(ScrollType.Relative, 0);
                    else if (SelectedItem is SymbolItem si && si.Index >= value && value > 0)
                    {
                        // Shrinking below the selected row scrolls so the selection sits
                        // mid-screen. Example: selection at row 30 and a new viewport of 20
                        // scrolls by 30 - 10 = +20.
                        int vis = (int)value / 2;
                        int pos = si.Index - vis;
                        Scroll(ScrollType.Relative, pos);
                    }
                }
            }
        }

        IGlobalSymbolViewSettings _ViewSettings;
        public IGlobalSymbolViewSettings ViewSettings
        {
            get { return _ViewSettings; }
            set
            {
                // Moves the subscription from the old settings object to the new one. Null
                // settings skip pushing handler options and skip the refresh.
                if (_ViewSettings != null)
                    _ViewSettings.PropertyChanged -= OnViewSettingsChanged;
                _ViewSettings = value;
                if (_ViewSettings != null)
                    _ViewSettings.PropertyChanged += OnViewSettingsChanged;
                NotifyPropertyChanged(nameof(ViewSettings));

                if (value != null)
                {
                    _FileList.SetShowSymbolsWithoutDefinition(value.ShowSymbolsWithoutDefinition);
                    _FileList.SetFilterIgnoresArgs(value.FilterIgnoresArgs);
                    ApplyFilter(LookupFlags.None);
                }
            }
        }

        void OnViewSettingsChanged(object sender, PropertyChangedEventArgs e)
        {
            // Mirrors the two handler-side options. Every property except UpdateAutomatically then
            // reapplies the filter.
            if (e.PropertyName == "ShowSymbolsWithoutDefinition" && _ViewSettings != null)
                _FileList.SetShowSymbolsWithoutDefinition(_ViewSettings.ShowSymbolsWithoutDefinition);
            if (e.PropertyName == "FilterIgnoresArgs" && _ViewSettings != null)
                _FileList.SetFilterIgnoresArgs(_ViewSettings.FilterIgnoresArgs);
            if (e.PropertyName == "UpdateAutomatically")
                return;
            ApplyFilter(LookupFlags.None);
        }

        /// <summary>
        /// Builds a row's colored text: an optional type prefix, then the name with the filter
        /// highlighted. The prefix comes from the last scope's parent type or the kind's type name.
        /// Advanced-filter highlights are tried first, then a case-insensitive substring highlight.
        /// Plain text is used when there is no filter or name, or when anything throws.
        /// </summary>
        MeldeTia.Text.ColoredTextBlockCollection FormatItem(GlobalSymbolHandler.Entry entry)
        {
            var completion = SymbolNameFormatter.FromString(entry.FQN);
            string original = completion?.ToString(FormatOptions);

            string parentType = null;
            try
            {
                if (ViewSettings?.ShowObjectTypes ?? false)
                    parentType = completion.Scopes.LastOrDefault().GetParentType() ?? TokenClassifier.GetTypeName(entry.GetKind());

                var filter = _Filter;
                if (string.IsNullOrEmpty(filter) || string.IsNullOrEmpty(original))
                    return MeldeTia.Text.ColoredTextBlockCollection.MakeSimple(parentType + original);

                try
                {
                    // The parsed matcher is cached by filter text, so a filter string is parsed
                    // once rather than once per row.
                    if (_FilterMatcherHolder?.FilterText != filter)
                        _FilterMatcherHolder = new FilterMatcherHolder(filter);

                    var highlights = _FilterMatcherHolder?.Matcher?.TryComputeHighlights(original, typeof(HighlightBrushType), (int)HighlightBrushType.Normal, parentType);
                    if (highlights != null)
                        return highlights;
                }
                catch
                {
                }
                return MeldeTia.Text.ColoredTextBlockCollection.HighlightAll(original, filter, StringComparison.InvariantCultureIgnoreCase, HighlightBrushType.Normal, parentType, null);
            }
            catch
            {
                return MeldeTia.Text.ColoredTextBlockCollection.MakeSimple(parentType + original);
            }
        }

        /// <summary>
        /// Pairs a parsed filter with the text it came from, so FormatItem can tell when the cache
        /// is stale.
        /// </summary>
        class FilterMatcherHolder
        {
            public readonly Dravidor.GUI.WPF.FilesAndLists.AdvancedFilterControllerBase.IAdvancedFilter Matcher;
            public readonly string FilterText;
            public FilterMatcherHolder(string text)
            {
                FilterText = text;
                Matcher = Dravidor.GUI.WPF.FilesAndLists.AdvancedFilterControllerBase.ParseFilter(text);
            }
        }
        private FilterMatcherHolder _FilterMatcherHolder;

        public SemanticSearch.SemanticSearchMatch[] PerformSemanticSearch(SemanticSearchParameters arguments, params SymbolReference2[] searchOptions)
        {
            // The handler returns serialized bytes, which are deserialized into the match array.
            return CppLanguageServiceEntrySerializer.Deserialize<SemanticSearch.SemanticSearchMatch[]>(
                _FileList.MatchSymbols(arguments.Pattern, arguments.MaxResults, arguments.Options, searchOptions), 0, SerializerSettings.Options.None);
        }

        public void CancelSemanticSearch()
        {
            _FileList.CancelCurrentSearch();
        }

        /// <summary>
        /// The handler, project paths and dispatcher are all set before the worker thread starts,
        /// because UpdateThreadProc and OnReady rely on them. The timer starts first so
        /// cache-building progress is shown while the worker runs.
        /// </summary>
        public GlobalSymbolLookup(CppLanguageServiceObject ls, IGlobalSymbolPersistenceManager pm)
        {
            _LanguageService = ls;
            _PersistenceManager = pm;

            _FilterCollection = new KindFilterCollection(pm.GlobalFilters, false);

            _FileList = ls.CodeDBFactory.Open<GlobalSymbolHandler>(manager => manager.OpenProjectDB(ls.ProjectManager.SolutionPath), CodeDBKind.GlobalSymbols);
            _SourceFilters = ls.ProjectManager.GetProjectPaths();

            _Timer = new DispatcherTimer(DispatcherPriority.Normal);
            _Timer.Interval = TimeSpan.FromMilliseconds(100);
            _Timer.Tick += _Timer_Tick;
            _Timer.Start();
            _Logger = ls.LogManager.CreateScope(EntryLogger.Component.CodeExplorer);
            _FilterCollection.Changed += (o, e) => ApplyFilter(LookupFlags.None);

            _UIThread = Dispatcher.CurrentDispatcher;
            new Thread(UpdateThreadProc).Start();

            if (_PersistenceManager != null)
                _PersistenceManager.SymbolFlagsChanged += _PersistenceManager_SymbolFlagsChanged;
        }

        private void _PersistenceManager_SymbolFlagsChanged(object sender, SymbolFlagsChangedArgs e)
        {
            // Rows changing their own flag have already refreshed themselves, so only external
            // changes refresh every visible row.
            if ((e.Requestor is SymbolItem))
                return;
            foreach (var i in DisplayedItems.EnsureNotNull().OfType<SymbolItem>())
                i.RefreshFavorite();
        }

        public void GoToItem(uint id)
        {
            if (id == 0x7fffffff)
                throw new Exception("Could not find the item in the symbol list");

            // ApplyFilter anchors on this entry, expanding or searching without hierarchy if it is
            // hidden.
            ApplyFilter(LookupFlags.None, id);
        }

        public void ExpandPathToFilterMatches()
        {
            ApplyFilter(LookupFlags.ExpandFilterPath);
            // The flag is set after the call, so this run does not consume it; the next
            // empty-filter run does.
            _ExpandMatchedItems = true;
        }

        /// <summary>
        /// Home, End, PageUp and PageDown report handled; Up and Down return false even when they
        /// move the selection. Up and Down move within the page and, at an edge, scroll one row and
        /// select the new first or last row. Page keys scroll one viewport and reselect the same
        /// row slot.
        /// </summary>
        public bool PreviewKeyDown(KeyShortcut key)
        {
            bool handled = false;
            // -1 when nothing is selected, so Down then selects row 0.
            int topIndex = (_SelectedItem as SymbolItem)?.Index ?? -1;

            switch (key.Code)
            {
                case PortableKeyCode.Home:
                    handled = true;
                    Scroll(ScrollType.Absolute, 0);
                    SetSelectedItem(DisplayedItems.FirstOrDefault(), false);
                    break;
                case PortableKeyCode.End:
                    handled = true;
                    Scroll(ScrollType.Absolute, int.MaxValue);
                    SetSelectedItem(DisplayedItems.LastOrDefault(), false);
                    break;
                case PortableKeyCode.Up:
                    if (!SelectItemAt(topIndex - 1))
                    {
                        Scroll(ScrollType.Relative, -1);
                        SelectItemAt(0);
                    }
                    break;
                case PortableKeyCode.Down:
                    if (!SelectItemAt(topIndex + 1))
                    {
                        Scroll(ScrollType.Relative, 1);
                        SelectItemAt(DisplayedItems.Count - 1);
                    }
                    break;
                case PortableKeyCode.PageUp:
                    handled = true;
                    Scroll(ScrollType.Relative, -(int)_ScrollBarViewport);
                    SelectItemAt(topIndex);
                    break;
                case PortableKeyCode.PageDown:
                    handled = true;
                    Scroll(ScrollType.Relative, +(int)_ScrollBarViewport);
                    SelectItemAt(topIndex);
                    break;
                case PortableKeyCode.Left:
                    break;
                case PortableKeyCode.Right:
                    break;
            }
            return handled;
        }

        private bool SelectItemAt(int index)
        {
            // False for indexes outside the page, which callers use as the cue to scroll.
            if (index < 0 || index >= DisplayedItems.Count)
                return false;

            SetSelectedItem(DisplayedItems[index], false);
            return true;
        }

        /// <summary>
        /// Existing rows are reused slot by slot, new rows appended for extra entries and surplus
        /// trimmed from the end. The collection therefore raises add or remove events only for the
        /// change in count.
        /// </summary>
        void MapQueryResultToDisplayedItems(IEnumerable<GlobalSymbolHandler.Entry> output)
        {
            int i = 0;
            foreach (var item in output)
            {
                if (i < DisplayedItems.Count)
                {
                    if (DisplayedItems[i] is SymbolItem d)
                        d.UpdateEntry(item);
                }
                else
                    DisplayedItems.Add(new SymbolItem(this, item, i));
                i++;
            }


            while (i < DisplayedItems.Count)
                DisplayedItems.RemoveAt(DisplayedItems.Count - 1);
        }

        /// <summary>
        /// One fetched page plus the handler's request stats. TotalCount adds the handler's
        /// UnmatchedCount to the page length.
        /// </summary>
        struct ScrollPage
        {
            public GlobalSymbolHandler.Entry[] Items;
            public CppLanguageServiceRequestStats Info;

            public int Count => Items.Length;
            public int TotalCount => Count + Info.UnmatchedCount;

            public ScrollPage(GlobalSymbolHandler.Entry[] items, CppLanguageServiceRequestStats info)
            {
                Items = items;
                Info = info;
            }
        }

        /// <summary>
        /// Offset is the row offset shown on the scroll bar. SourceVersion is the handler's index
        /// of the page's first entry, used to re-read the same page with AtIndex.
        /// </summary>
        class ScrollState
        {
            public int Offset { get; private set; }
            public int SourceVersion { get; private set; }

            public ScrollState(int offset, ScrollPage page)
            {
                Offset = offset;
                SourceVersion = page.Info.FirstEntryIndex;
            }

            public void UpdateFrom(ScrollPage page, int delta, int maxOffset, int count)
            {
                // At the start the offset snaps to 0. At the end, or on a short page, it snaps to
                // maxOffset. Otherwise it adds the delta; offset 100 plus delta +20 gives 120.
                if (page.Info.IsAtStart())
                    Offset = 0;
                else if (page.Info.IsAtEnd() || page.Count < count)
                    Offset = maxOffset;
                else
                    Offset += delta;
                SourceVersion = page.Info.FirstEntryIndex;
            }

            /// <summary>
            /// Absolute targets less than two viewports from the current offset become relative
            /// deltas. Example: offset 100, viewport 20, target 130 gives delta 30 &lt; 40, so
            /// relative +30; target 150 stays absolute.
            /// </summary>
            public void TranslateScrollRequest(ref ScrollType scrollType, ref int offsetInList, int count, StringWriter log)
            {
                if (scrollType == ScrollType.Absolute)
                {
                    int scrollDelta = offsetInList - Offset;
                    if (Math.Abs(scrollDelta) < count * 2)
                    {
                        log?.WriteLine(string.Format("Translated absolute scroll request to {0} into a relative +{1}", offsetInList, scrollDelta));
                        scrollType = ScrollType.Relative;
                        offsetInList = scrollDelta;
                    }
                }
            }
        }

        /// <summary>
        /// ExpandFilterPath expands the hierarchy of matched items; RestoreScroll keeps the
        /// previous page position.
        /// </summary>
        [Flags]
        enum LookupFlags
        {
            None = 0,
            ExpandFilterPath = 1,
            RestoreScroll = 2,
        }
    }
}
