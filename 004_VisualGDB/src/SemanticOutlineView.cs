/*
 * Builds a filtered, merged list of selectable entries for an outline picker. Locally known
 * techniques are filtered directly, while a background search job streams file and symbol results
 * for the same filter. SearchWorker submits one SearchTask per filter and buffers its entries
 * under a lock. A throttled pulse drains those entries into a sorted result array and raises
 * ResultsChanged. SemanticOutlineView answers that event, and each ApplyFilter call, by merging
 * both sources by name, choosing a selection, and publishing AllItems, SelectedItem and
 * SearchStatus through change notifications; only the newest search may add entries or set status.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ObroVex;
using ObroVex.GUI.Models.Augmentations;
using ObroVex.Session;
using ZalmeZa;
using ZalmeZa.Documents;
using ZalmeZa.Tools;
using MeldeTia;
using MeldeTia.Tools;

public class SemanticOutlineView : ObservableBase, IDisposable
{
    private readonly AIEngine _session;
    private readonly IBackendInfo _backend;
    private readonly DocumentPath _documentPath;
    private string _projectDirectory;
    /// <summary>
    /// Technique items built once in the constructor and kept sorted by name, case-insensitively;
    /// the merge in RefreshItems depends on walking them in that order.
    /// </summary>
    private List<ng5> _recentItems;
    /// <summary>
    /// Subset of _recentItems whose names contain the current filter; holds all of them when the
    /// filter is null or empty.
    /// </summary>
    private ng5[] _filteredRecentItems;
    private ng5[] _allItems;
    private ng5 _selectedItem;
    private readonly SearchWorker _jobQueue;
    private string _filterText;
    private StatusReport _searchStatus;

    /// <summary>
    /// The worker and its ResultsChanged handler must exist before ApplyFilter runs, since
    /// ApplyFilter starts the first search and RefreshItems reads the worker's state.
    /// </summary>
    public SemanticOutlineView(AIEngine session, DocumentPath documentPath, string filter, IBackendInfo backend)
    {
        _session = session;
        _backend = backend;
        _documentPath = documentPath;
        _projectDirectory = session.c.IDE.h.b_2.c;
        _jobQueue = new SearchWorker(this);
        _jobQueue.ResultsChanged += JobStatusChanged;
        _recentItems = new List<ng5>();
        foreach (var knownKV in session.r1.GetTechniques())
            _recentItems.Add(new TechniqueItem(knownKV.Value, this));
        _recentItems.Sort((a, b) => StringComparer.InvariantCultureIgnoreCase.Compare(a.Name, b.Name));
        ApplyFilter(filter);
    }

    public ng5[] AllItems { get => _allItems; private set { _allItems = value; OnPropertyChanged(nameof(AllItems)); } }

    public ng5 SelectedItem { get => _selectedItem; set { _selectedItem = value; OnPropertyChanged(nameof(SelectedItem)); } }

    private void JobStatusChanged(object sender, EventArgs e) => RefreshItems();

    /// <summary>
    /// Restarts the background search and refilters techniques by case-insensitive substring: for
    /// filter "ma", a technique named "Format" stays. The refresh at the end shows the new
    /// technique subset together with the previous search's results, which remain until the new
    /// search delivers its first batch.
    /// </summary>
    public void ApplyFilter(string str)
    {
        _jobQueue.StartSearch(str);
        _filterText = str;
        if (string.IsNullOrEmpty(str))
            _filteredRecentItems = _recentItems.ToArray();
        else
            _filteredRecentItems = _recentItems.ArrayWhere(i => i.Name.IndexOf(_filterText, StringComparison.InvariantCultureIgnoreCase) >= 0);
        RefreshItems();
    }

    public StatusReport SearchStatus { get => _searchStatus; private set { _searchStatus = value; OnPropertyChanged(nameof(SearchStatus)); } }

    /// <summary>
    /// Combines the filtered techniques with the worker's latest results, then picks a selection:
    /// the worker's best match if any, otherwise the first merged item whose name starts with the
    /// filter.
    /// </summary>
    private void RefreshItems()
    {
        var asyncItems = _jobQueue?.Results;
        var knownItems = _filteredRecentItems;
        SearchStatus = _jobQueue?.Status;
        var selectedItem = _jobQueue?.BestMatch;
        bool filterNotEmpty = !string.IsNullOrEmpty(_filterText);
        var exactMatches = new List<ng5>();
        if (asyncItems == null)
            AllItems = knownItems;
        else if (knownItems == null)
            AllItems = asyncItems;
        else
        {
            // Two-pointer merge of two name-ordered arrays, comparing names case-insensitively; on
            // equal names the technique goes first. Example: techniques [Alpha, Delta] and results
            // [beta, delta] give Alpha, beta, Delta, delta.
            List<ng5> mergedItems = new List<ng5>(knownItems.Length + asyncItems.Length);
            int iKnown = 0, iSearch = 0;
            while (iKnown < knownItems.Length || iSearch < asyncItems.Length)
            {
                var itemKnown = iKnown < knownItems.Length ? knownItems[iKnown]?.Name : null;
                var itemSearch = iSearch < asyncItems.Length ? asyncItems[iSearch]?.Name : null;

                ng5 item;
                if (itemKnown != null && (itemSearch == null || string.Compare(itemKnown, itemSearch, StringComparison.InvariantCultureIgnoreCase) <= 0))
                {
                    item = knownItems[iKnown++];
                    // Techniques containing the filter are collected so they can be moved next to
                    // the selected search result below.
                    if (filterNotEmpty && (item.Name?.IndexOf(_filterText, StringComparison.InvariantCultureIgnoreCase) >= 0))
                        exactMatches.Add(item);
                }
                else
                    item = asyncItems[iSearch++];

                // Without a best match from the worker, the first item in merged order that starts
                // with the filter becomes the selection; later prefix matches do not replace it.
                if (selectedItem == null && filterNotEmpty)
                {
                    if (item.Name?.StartsWith(_filterText, StringComparison.InvariantCultureIgnoreCase) ?? false)
                        selectedItem = item;
                }
                mergedItems.Add(item);
            }
            //Move all known items that match the filter right before the selected item.
            if (selectedItem != null && !(selectedItem is TechniqueItem) && exactMatches.Count > 0)
            {
                var exactMatchHash = exactMatches.ToHashSet2();
                mergedItems.RemoveAll(exactMatchHash.Contains);
                var indexOfSelected = mergedItems.IndexOf(selectedItem);
                if (indexOfSelected >= 0)
                    mergedItems.InsertRange(indexOfSelected, exactMatches);
            }
            AllItems = mergedItems.ToArray();
        }

        // With an empty filter the current selection is left untouched.
        if (filterNotEmpty)
        {
            var si = selectedItem ?? AllItems?.FirstOrDefault(startsWithFilter);
            if (si != null)
            {
                // Clearing first makes the setter raise a notification with null and then with si,
                // even when si is already the selected item.
                SelectedItem = null;
                SelectedItem = si;
            }
        }
    }

    /// <summary>
    /// Stops any running search job through the runner.
    /// </summary>
    public void Dispose() => _jobQueue.Cancel();

    /// <summary>
    /// Moves the selection one step: LogLevel.Low goes up and LogLevel.Normal goes down; other
    /// values do nothing. With no selection the index starts at -1, so either direction lands on
    /// item 0.
    /// </summary>
    internal void NavigateSelection(LogLevel direction)
    {
        var selIndex = SelectedItem != null ? (AllItems?.IndexOf(r => r == SelectedItem) ?? -1) : -1;
        switch (direction)
        {
            case LogLevel.Low:
                // Clamped at 0, so moving up from the first item reselects it.
                selIndex = Math.Max(0, selIndex - 1);
                var prev = AllItems?.TryGet(selIndex);
                if (prev != null)
                {
                    SelectedItem = prev;
                    break;
                }
                break;
            case LogLevel.Normal:
                selIndex++;
                // Past the end, when TryGet yields null, the selection stays where it was.
                var nex = AllItems?.TryGet(selIndex);
                if (nex != null)
                    SelectedItem = nex;
                break;
        }
    }

    /// <summary>
    /// Fallback selection predicate for RefreshItems; items without a name never match.
    /// </summary>
    private bool startsWithFilter(ng5 i) => i.Name?.StartsWith(_filterText, StringComparison.InvariantCultureIgnoreCase) ?? false;

    /// <summary>
    /// Represents an item shown in the list: either a known technique or a search result found within the current project.
    /// </summary>
    public abstract class OutlineItemBase : ng5
    {
        protected readonly SemanticOutlineView owner;
        public readonly OutlineEntries source;

        public abstract string Name { get; }
        public abstract string DetailText { get; }
        public abstract object Icon { get; }

        public OutlineItemBase(SemanticOutlineView owner, OutlineEntries source)
        {
            this.owner = owner;
            this.source = source;
        }
        public bool IsSourceOf(OutlineEntries r) => source == r;
        public virtual bool IsBold => false;

        public virtual string DisplayText => Name;

        public abstract PromptBasedReference ToReference();
    }

    public class TechniqueItem : OutlineItemBase
    {
        private readonly AugmentationEditorHost.TechniqueEntry _result;

        public TechniqueItem(AugmentationEditorHost.TechniqueEntry kv, SemanticOutlineView owner) : base(owner, null)
        {
            _result = kv;
        }
        public override string ToString() => "technique: " + Name;
        public override string Name => _result.Body.b.TagName?.TrimStart('@').NullIfEmpty() ?? _result.Body.hai;
        /// <summary>
        /// Body.hai is shown as detail only when a tag exists, because otherwise it already serves
        /// as the name.
        /// </summary>
        public override string DetailText => !string.IsNullOrEmpty(_result.Body.b.TagName) ? (" " + _result.Body.hai) : null;
        public override object Icon => AISnippetIcons.Technique;
        public override PromptBasedReference ToReference() => new PromptBasedReference.TechniqueReference { Tag = Name };
    }
    public class FileItem : OutlineItemBase
    {
        private readonly OutlineEntries.b _result;
        private string _detailText;
        /// <summary>
        /// Passing the entry to the base lets Pulse match this item against the search's selected
        /// entry through IsSourceOf.
        /// </summary>
        public FileItem(OutlineEntries.b result, SemanticOutlineView owner) : base(owner, result)
        {
            _result = result;
            var baseDirectory = owner._projectDirectory;
            var FullPath = result.c.Parent().FullPath;
            var displayPath = PathUtil.c1(baseDirectory, FullPath, PathUtil.PathSemanticsOptions.b, PathSemanticsFlags.Default);
            // A null or "." result leaves DetailText null.
            if (displayPath != null && displayPath != ".")
                _detailText = "in " + displayPath;
        }
        public override string Name => _result.c.FileName;
        public override string DetailText => _detailText;
        public override bool IsBold => _result.lmn;
        public override object Icon => GeneralizedSymbolType.TextFile;
        public override PromptBasedReference ToReference() => new PromptBasedReference.FileReference
        {
            Tag = Name,
            FullPath = _result.c
        };
        public override string ToString() => "file: " + _result.c.FileName;
    }
    public class SymbolItem : OutlineItemBase
    {
        private readonly OutlineEntries.a _result;
        private bool IsFunction;
        private readonly string _detailText;

        public SymbolItem(OutlineEntries.a sym, SemanticOutlineView owner) : base(owner, sym)
        {
            _result = sym;
            // Fixed at construction and used only by DisplayText, which appends "()", as in
            // "main()".
            IsFunction = _result.b.z == SymbolIndexes.IndexableNameSubtype.Function;
            IndexableName container = _result.b.u();
            // The container-based detail is computed only when the container's p flag is set;
            // otherwise DetailText stays null.
            if (container.p)
                _detailText = _result.e.c(container, z41.b);
        }
        public override string Name => _result.b.x;
        public override string DisplayText => IsFunction ? Name + "()" : Name;
        public override string DetailText => _detailText;
        public override string ToString() => "symbol: " + _result.b.x;
        public override object Icon => SymbolTypeMapper.ToGeneralizedSymbolType(_result.b.z);
        public override PromptBasedReference ToReference() => new PromptBasedReference.SymbolReference
        {
            Tag = Name, Icon = (byte)_result.b.z, Token = _result.b.x, CanonicalID = _result.b.a(),
            LanguageID = _result.c,
        };
    }

    /// <summary>
    /// Runs the background search: one runner executes SearchTask jobs, and a throttle calls Pulse,
    /// which moves the active task's entries into Results.
    /// </summary>
    private class SearchWorker
    {
        private readonly SemanticOutlineView _owner;
        private readonly BackgroundJobRunner _mainProcessor;
        private readonly ScanThrottle _onPulse;

        private ng5[] _result;
        private ng5 _selectedItem;
        private StatusReport _status;
        /// <summary>
        /// Set when a new search starts, so the next pulse carrying entries discards the previous
        /// search's results before appending; until then the old results stay visible.
        /// </summary>
        private bool _clearOnNextPulse;
        private SearchTask _activeSearch;

        public SearchWorker(SemanticOutlineView owner)
        {
            _onPulse = new ScanThrottle(owner._session.t, 300, 10, Pulse);
            _mainProcessor = new BackgroundJobRunner(owner._session.t, ((ILineProvider)owner._session).c);
            _owner = owner;
        }

        /// <summary>
        /// Entries become items through ResultToItem, are appended and re-sorted with bold items
        /// first, then by name. BestMatch is the item whose source equals the search's selected
        /// entry, and ResultsChanged fires only if the list or the best match changed.
        /// </summary>
        private void Pulse()
        {
            if (_activeSearch is SearchTask asrj)
            {
                OutlineEntries selSym;
                var foundItems = asrj.TakePending(out selSym);
                bool resultsChanged = false;
                if (!foundItems.IsNullOrEmpty())
                {
                    if (_clearOnNextPulse)
                    {
                        _result = null;
                        _clearOnNextPulse = false;
                    }
                    var newItems = foundItems.Select(_owner.ResultToItem).WhereNotNull().ToArray();
                    // Items mapped to null are dropped, and the whole array is rebuilt on each
                    // pulse, so the ordering covers earlier and new batches alike.
                    _result = _result.EnsureNotNull().Concat(newItems).OrderBy(i => i.IsBold ? 0 : 1).ThenBy(i => i.Name, UnderscorePrefixComparer.Default).ToArray();
                    resultsChanged = true;
                }
                // If the selected entry arrives in a later batch, a later pulse finds it and
                // reports the changed selection.
                var sel = selSym == null ? null : _result?.FirstOrDefault(i => i.IsSourceOf(selSym));
                bool selChanged = _selectedItem != sel;
                _selectedItem = sel;
                if (resultsChanged || selChanged)
                    ResultsChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        private void JobCompleted(SearchTask job, StatusReport status)
        {
            // Status from a replaced job is ignored, so it cannot overwrite the newer search's
            // Loading report.
            if (_activeSearch == job)
            {
                Status = status;
                ResultsChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public void StartSearch(string filter)
        {
            _clearOnNextPulse = true;
            Status = new StatusReport("Loading...", -1d);
            // _activeSearch is assigned before submission, so handlers and completion reports of
            // the older task stop taking effect at once.
            _mainProcessor.Submit(_activeSearch = new SearchTask(this, filter), BackgroundJobRunner.JobStartMode.Replace);
        }

        public ng5[] Results { get => _result; private set => _result = value; }
        public ng5 BestMatch { get => _selectedItem; private set => _selectedItem = value; }
        public StatusReport Status { get => _status; private set => _status = value; }

        public event EventHandler ResultsChanged;

        public void Cancel() => _mainProcessor.Cancel();

        /// <summary>
        /// One search for one filter string; entries arrive through the handle's k event and are
        /// buffered under a lock until Pulse takes them.
        /// </summary>
        private class SearchTask : BackgroundRequest, IDisposable
        {
            private SearchWorker _queue;
            private string _job;
            private readonly o81 _handle;
            private bool hasMoreResults;
            private uy5 _searchResult;

            public bool NeedsGUIThreadCompletion => true;

            private List<OutlineEntries> _accumulatedResults = new List<OutlineEntries>();

            public SearchTask(SearchWorker queue, string filter)
            {
                _queue = queue;
                _job = filter;
                var c = new a81(_job, rh4.e, queue._owner._documentPath, queue._owner._backend);
                _handle = queue._owner._session.s1.r1(c);
            }

            /// <summary>
            /// Subscribes before calling l so no streamed entry is missed. It then stores the final
            /// result, whose a field supplies the selected entry, and kicks the throttle once more
            /// so the last batch and the selection are drained.
            /// </summary>
            public void Run(OperationContext progress)
            {
                _handle.k += entry =>
                {
                    if (_queue._activeSearch == this)
                    {
                        lock (_accumulatedResults)
                            _accumulatedResults.Add(entry);
                        _queue._onPulse.KickOff(false);
                    }
                };
                var c = _handle.l(progress);
                _searchResult = c;
                _queue._onPulse.KickOff(true);
                // A cancelled run leaves hasMoreResults false, so completion reports no message.
                if (progress.e_2)
                    return;
                if (c.b)
                    hasMoreResults = true;
            }

            /// <summary>
            /// Reports an informational status when the final result's b flag was set, and null
            /// otherwise, replacing the Loading status.
            /// </summary>
            public void CompleteFromGUIThread()
            {
                if (hasMoreResults)
                    _queue.JobCompleted(this, new StatusReport(StatusReportType.Info, "More results available. Refine the filter to view them.", null));
                else
                    _queue.JobCompleted(this, null);
            }

            /// <summary>
            /// Copies and clears the buffer inside one lock, so an entry added concurrently lands
            /// in either this batch or the next, never both.
            /// </summary>
            internal OutlineEntries[] TakePending(out OutlineEntries selectedItem)
            {
                lock (_accumulatedResults)
                {
                    var result = _accumulatedResults.ToArray();
                    _accumulatedResults.Clear();
                    selectedItem = _searchResult?.a;
                    return result;
                }
            }

            public void Dispose()
            {
                _handle?.Dispose();
            }
        }
    }

    /// <summary>
    /// Maps a search entry to a list item; file entries failing the PathUtil.y check and unmatched
    /// entry types give null, which Pulse filters out.
    /// </summary>
    private ng5 ResultToItem(OutlineEntries result)
    {
        switch (result)
        {
            case OutlineEntries.b file:
                if (PathUtil.y(file.c.FullPath))
                    return new FileItem(file, this);
                break;
            case OutlineEntries.a sym:
                return new SymbolItem(sym, this);
            case OutlineEntries.OutlineSymbol outlineSymbol:
                return new SymbolOutlineItem(outlineSymbol, this);
        }
        return null;
    }
}
