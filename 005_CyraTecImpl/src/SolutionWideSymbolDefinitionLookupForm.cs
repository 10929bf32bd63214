/*
 * Builds a searchable list of the solution's symbols on a worker thread, filters it by text and by
 * symbol kind, and exposes the matches as an array of items whose records load only when read. The
 * constructor creates the remote index, starts the background build, and starts a 100 ms timer
 * that turns build progress into Status; once the build ends, UpdateList is posted to the UI
 * dispatcher. Changing Filter or any kind filter calls UpdateList, which gets only the match count
 * from the index and creates index-only SymbolItem placeholders. When an item is read, AccessCache
 * serves it from one sliding window of records fetched from the controller in blocks of about
 * PaddingSize. The window is extended near its edges and replaced elsewhere, and UpdateList
 * discards it because its indices belong to the previous result.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using System.Windows.Threading;

using GalleRio.CppEngine;
using MeldeTia.Tools;
using VisualGDB;
using VisualGDB.Common_GUI.WPF;
using Dravidor.GUI.WPF.Basics;


class GlobalSymbolLookup : IGlobalSymbolLookup, IDisposable, INotifyPropertyChanged
{


    #region Fields and properties

    private readonly ClangIntelliSenseService service;
    /// <summary>
    /// Remote index object that does the symbol building, filtering and paging; every query in this
    /// class goes through it.
    /// </summary>
    private readonly GlobalSymbolIndex lookup;

    private readonly List<TypeFilter> filters = new List<TypeFilter>();

    public event PropertyChangedEventHandler PropertyChanged;
    public event EventHandler RequestScrollUp;

    private readonly string[] projectNames;


    private readonly Dispatcher dispatcher;
    private readonly DispatcherTimer statusTimer;
    /// <summary>
    /// Written by the worker thread in BuildSymbolList and read by the timer tick; null means no
    /// background phase text to show.
    /// </summary>
    private string backgroundStatus;
    private string FoundSymbolsLabelText = "Loading...";

    /// <summary>
    /// Matches markers such as "&lt;12@34&gt;", optionally followed by "=" and one lowercase
    /// letter, which StrangeNames replaces with readable anonymous-entity labels.
    /// </summary>
    private Regex functionLikeMacroParametersRemover = new Regex(@"(<[0-9]+@[0-9]+>)(=[a-z]|)");

    /// <summary>
    /// Size of the record blocks fetched around a requested index, and how far outside the current
    /// window an index may fall and still cause an extension rather than a new window.
    /// </summary>
    private const int PaddingSize = 50;

    private Exception exception;
    private BasicStatusMessage internalStatus;
    private string filterText;
    private IGlobalSymbolItem[] filteredItems;
    private IGlobalSymbolItem selectedItem;

    /// <summary>
    /// Set by ToggleAllFilter while it changes every filter, so the list is rebuilt once instead of
    /// once per filter.
    /// </summary>
    bool suppressFilterChangeUpdates;



    public Exception Exception
    {
        get { return exception; }
        private set { exception = value; Notify(nameof(Exception)); }
    }


    void Notify(string propertyName)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }



    /// <summary>
    /// Messages from background thread
    /// </summary>
    public BasicStatusMessage Status
    {
        get { return internalStatus; }
        // The equality check suppresses repeated notifications when the timer sets the same
        // instance again; IsReady is derived from Status, so both are raised.
        private set { if (internalStatus == value) return; internalStatus = value; Notify(nameof(Status)); Notify(nameof(IsReady)); }
    }

    
    public string Filter
    {
        get => filterText;
        // Every assignment refilters right away, even when the text is unchanged.
        set { filterText = value; Notify(nameof(Filter)); UpdateList(); }
    }

    public IGlobalSymbolItem[] FilteredItems
    {
        get { return filteredItems; }
        private set { filteredItems = value; Notify(nameof(FilteredItems)); }
    }

    /// <summary>
    /// Null Status means the timer found neither index progress nor background text, so the list is
    /// ready to use.
    /// </summary>
    public bool IsReady => Status == null;

    public IGlobalSymbolItem SelectedItem
    {
        get { return selectedItem; }
        set { selectedItem = value; Notify(nameof(SelectedItem)); }
    }

    public string FilterSummary
    {
        get
        {
            // For example, with 3 of the 16 filters enabled this returns "3 out of 16 types"; with
            // all 16 enabled it returns "Show all".
            int enabledCount = filters.Count(f => f.IsEnabled == true);

            if (enabledCount == filters.Count)
                return "Show all";

            return $"{enabledCount} out of {filters.Count} types";
        }
    }

    public IGlobalSymbolTypeFilter[] Filters
    {
        get
        {
            // The toggle-all entry is placed first; a new array and a new ToggleAllFilter are
            // built on each read.
            return filters.Cast<IGlobalSymbolTypeFilter>().PrependSlow<IGlobalSymbolTypeFilter>(new ToggleAllFilter(this)).ToArray();
        }
    }

    /// <summary>
    /// Updates when new items are found
    /// </summary>
    public string FoundSymbolsLabel
    {
        get { return FoundSymbolsLabelText; }
        private set { FoundSymbolsLabelText = value; Notify(nameof(FoundSymbolsLabel)); }
    }

    /// <summary>
    /// Rewrites internal names for display, e.g. "Foo::&lt;12@34&gt;=s::x" becomes
    /// "Foo::&lt;anonymous struct&gt;::x", and a marker without a suffix becomes
    /// "&lt;anonymous&gt;".
    /// </summary>
    private string StrangeNames(string name)
    {
        try
        {
            // Matches are replaced from last to first so that splicing in a label of a different
            // length does not shift the indices of matches not yet handled.
            foreach (var m in functionLikeMacroParametersRemover.Matches(name).OfType<Match>().Reverse())
            {
                var x = "<anonymous>";
                switch (m.Groups[2].Value)
                {
                    case "=s":
                        x = "<anonymous struct>";
                        break;
                    case "=e":
                        x = "<anonymous enum>";
                        break;
                }

                name = name.Substring(0, m.Groups[0].Index) + x + name.Substring(m.Groups[0].Index + m.Groups[0].Length);
            }

            if (name.Contains("="))
            {
                var arr = name.ToCharArray().ToList();
                // Removes any remaining "=" plus lowercase letter pair, e.g. "x=y=z" becomes "x".
                // After a removal, i++ cancels the loop's i-- so the same position is checked
                // again, and the i <= Count - 2 test keeps i+1 in range after the list shrinks.
                for (int i = arr.Count - 2; i >= 0; i--)
                    if (i <= arr.Count - 2 && arr[i] == '=' && arr[i + 1]>='a' && arr[i+1]<= 'z')
                        arr.RemoveRange(i++, 2);
                name = new string(arr.ToArray());
            }
            return name;
        }
        catch
        {
            // Returns the name as rewritten up to the point of failure, so a display name never
            // throws.
            return name;
        }
    }

    CodeSenseBackend FindProject(int itemIndex)
    {
        // Returns the first name in projectNames that resolves to a CodeSenseBackend, or null if
        // none does.
        return projectNames.Select(FindProject).WhereNotNull().FirstOrDefault();
    }

    void NotifyCacheConsistency(bool sameResults)
    {
    }

    void NotifyDebugInfo(string status)
    {
    }


    #endregion

    public GlobalSymbolLookup(ClangIntelliSenseService service)
    {
        this.service = service;
        // Everything after this line depends on this index, including the timer tick, the worker
        // thread and all cache reads.
        lookup = service.EngineHost.CreateRemoteObject<GlobalSymbolIndex>(engine => engine.CreateGlobalSymbolIndex(), ToggleState.Off);
        projectNames = service.ProjectManager.GetProjectNames();

        // The timer runs on the constructing thread's dispatcher at ContextIdle priority, so
        // progress polling yields to other UI work.
        statusTimer = new DispatcherTimer(DispatcherPriority.ContextIdle);
        statusTimer.Interval = TimeSpan.FromMilliseconds(100);
        statusTimer.Tick += statusTimer_Tick;
        statusTimer.Start();

        AddFilter("Templates", SymbolKind2.ClassTemplate, SymbolKind2.FunctionTemplate);
        AddFilter("Classes", SymbolKind2.Class);
        AddFilter("Enum Values", SymbolKind2.EnumValue);
        AddFilter("Fields", SymbolKind2.Field, SymbolKind2.BitField);
        AddFilter("Static Fields", SymbolKind2.StaticField, SymbolKind2.StaticConstField);
        AddFilter("Global Variables", SymbolKind2.GlobalVariable, SymbolKind2.ExternVariable);
        AddFilter("Functions", SymbolKind2.Function);
        AddFilter("Methods", SymbolKind2.Method);
        AddFilter("Static Functions", SymbolKind2.StaticFunction);
        AddFilter("Static Methods", SymbolKind2.StaticMethod);
        AddFilter("Constructors/Destructors", SymbolKind2.ConstructorOrDestructor);
        AddFilter("Virtual Methods", SymbolKind2.VirtualMethod);
        AddFilter("Virtual Destructors", SymbolKind2.VirtualDestructor);
        AddFilter("Implicit Methods", SymbolKind2.ImplicitMethod);
        AddFilter("Pure Virtual Methods", SymbolKind2.PureVirtualMethod);
        // Must stay last: it collects every SymbolKind2 value not already claimed by the filters
        // above, so that every kind belongs to some filter.
        AddFilter("Other", Enum.GetValues(typeof(SymbolKind2)).OfType<SymbolKind2>().Except(filters.SelectMany(f => f.SymbolKinds)).ToArray());

        // Captured on the constructing thread before the worker starts, so that BuildSymbolList
        // can post UpdateList back to this thread.
        dispatcher = Dispatcher.CurrentDispatcher;
        new Thread(BuildSymbolList).Start();
    }

    void AddFilter(string name, params SymbolKind2[] kinds)
    {
        filters.Add(new TypeFilter(this, name, kinds));
    }

    void OnFilterChanged()
    {
        if (suppressFilterChangeUpdates)
            return;

        Notify(nameof(FilterSummary));
        // Called by TypeFilter and ToggleAllFilter after an enabled flag changes; the summary text
        // is refreshed before the list is rebuilt.
        UpdateList();
    }

    void UpdateList()
    {
        try
        {
            // The window's indices refer to the previous filter result, so it is dropped before
            // the index applies the new filter.
            cache = null;
            // Only kinds from enabled filters are passed, so disabling every filter passes an
            // empty kind array; the index returns just the match count.
            RecreateFilteredItems(lookup.ApplyFilter(filterText, filters.Where(f => f.IsEnabled == true).SelectMany(f => f.SymbolKinds).ToArray()));
        }
        catch (Exception ex)
        {
            Exception = ex;
        }
    }

    void RecreateFilteredItems(int count)
    {
        // Placeholders hold only their index; no record data is fetched until a property of an
        // item is read.
        var items = new IGlobalSymbolItem[count];
        for (int i = 0; i < count; i++)
            items[i] = new SymbolItem(this, i);

        FilteredItems = items;
        // A single match is selected automatically.
        if (count == 1)
            SelectedItem = items[0];
    }

    private void statusTimer_Tick(object sender, EventArgs e)
    {
        try
        {
            var progress = lookup.QueryProgress();
            string text = backgroundStatus;
            // Index progress takes precedence over backgroundStatus; with neither present Status
            // becomes null and IsReady turns true.
            if (progress.TotalCount > 0)
            {
                var searchProgress = new GlobalSymbolSearch.SearchProgress(progress, null);
                Status = new BasicStatusMessage(searchProgress.Message, searchProgress.Fraction);
            }
            else if (text != null)
                Status = new BasicStatusMessage(text, -1);
            else
                Status = null;
        }
        catch (Exception ex)
        {
            Status = new BasicStatusMessage(ex);
        }
    }

    /// <summary>
    /// Runs on its own thread: each resolvable project feeds its data into the index, then the
    /// index builds the list. FoundSymbolsLabel is set from this thread.
    /// </summary>
    void BuildSymbolList()
    {
        try
        {
            foreach (var project in projectNames.Select(FindProject).WhereNotNull())
            {
                backgroundStatus = "Caching " + IncludePathHelper.GetDisplayName(project.ProjectFile) + "...";
                project.RunOnBackend(lookup);
            }

            backgroundStatus = "Building symbol list...";
            var stats = lookup.BuildSymbolList();
            if (stats.LoadedFromCache != 0)
                service.LogMessage($"Loaded a cached list of {stats.SymbolCount} solution symbols.");
            else
                service.LogMessage($"Created a list of {stats.SymbolCount} solution symbols. Detailed timing:export={stats.ExportTime}/sort={stats.SortTime}/build={stats.BuildTime}/save={stats.SaveTime}");

            if (stats.SymbolCount > 0)
                FoundSymbolsLabel = "Found " + NumberFormatter.Format(stats.SymbolCount, false) + " symbols:";
            else
                FoundSymbolsLabel = "Found the following symbols:";

            backgroundStatus = null;
            // Filtering runs on the UI thread only after the build completes; on failure it is not
            // posted and Exception holds the error.
            dispatcher.BeginInvoke(new Action(UpdateList));
        }
        catch (Exception ex)
        {
            Exception = ex;
            backgroundStatus = null;
        }
    }

    public void Dispose()
    {
        statusTimer.Stop();
        lookup.Shutdown();
        ((Resource)lookup)?.Dispose();
    }

    #region Cache management

    CodeSenseBackend FindProject(string projectName)
    {
        return service.ProjectManager.FindByUniqueName(projectName, true) as CodeSenseBackend;
    }

    CacheWindow cache;


    /// <summary>
    /// Returns the record for itemIndex. It first tries the current window, which may extend it;
    /// failing that it loads a new window positioned by where itemIndex lies, raises Changed on the
    /// replaced window, and retries. If both tries fail it returns a record named
    /// "&lt;INVALID&gt;".
    /// </summary>
    private GlobalSymbolIndex.SymbolRecord AccessCache(int itemIndex, SymbolItem callback)
    {
        var previousCache = cache;
        NotifyDebugInfo("Fetching item #" + itemIndex + "...");


        var result = TryAccessCache(previousCache, itemIndex, callback);
        if (result != null)
            return result.Value;

        //No cache block or it is outside of the loaded block. Load a new block
        var queueLength = this.FilteredItems?.Length ?? 0;

        // Indices within PaddingSize of the top load the first block, so the window starts at 0
        // and is marked AtStart.
        if (itemIndex <= PaddingSize)
        {
            //Fetch upwards

            var items = LoadItemsFromController(SymbolCacheQueryMode.ItemsFollowing, 0, PaddingSize);

            cache = new CacheWindow { items = items.ToList(), AtStart = true };
        }
        else if (itemIndex >= queueLength - PaddingSize)
        {
            //Fetch downwards
            var items = LoadItemsFromController(SymbolCacheQueryMode.ItemsPreceding, -1, -50);
            // Near the bottom the block is anchored to the end of the list, e.g. with 1000
            // filtered items and 50 returned, StartIndex is 950 and CachePosition 49 points at the
            // last loaded record.
            cache = new CacheWindow { items = items.ToList(), AtEnd = true, StartIndex = queueLength - items.Length, CachePosition = items.Length - 1 };
        }
        else
        {
            var items = LoadItemsFromController(SymbolCacheQueryMode.ItemsNear, itemIndex, PaddingSize);

            // Anywhere else a block is loaded around itemIndex, and the window starts at that
            // index with CachePosition 0.
            cache = new CacheWindow { items = items.ToList(), StartIndex = itemIndex };
        }
        previousCache?.RaiseChanged();

        result = TryAccessCache(cache, itemIndex, callback);
        if (result != null)
            return result.Value;

        return new GlobalSymbolIndex.SymbolRecord { Name = "<INVALID>" };
    }

    /// <summary>
    /// Returns the record if itemIndex falls inside the window, or a "&lt;PADDING&gt;" record when
    /// it is past a known end; returns null when a new window is needed. CachePosition is the
    /// window slot the relative controller queries are based on; after each extension it points at
    /// the old boundary record.
    /// </summary>
    GlobalSymbolIndex.SymbolRecord? TryAccessCache(CacheWindow block, int itemIndex, SymbolItem callback)
    {
        if (block?.items.Count > 0)
        {
            if (itemIndex < block.StartIndex && itemIndex >= block.StartIndex - PaddingSize && !block.AtStart)
            {
                //Fetch more items from above
                NotifyDebugInfo($"Extending the cache upwards [{block.StartIndex} .. {block.EndIndex}) => {itemIndex}...");

                // The relative offset -CachePosition moves the query to the window's first record,
                // which comes back as extraItems[0] and is skipped. The remaining records arrive
                // in upward order, so they are reversed before insertion.
                var extraItems = LoadItemsFromController(SymbolCacheQueryMode.ItemsRelative, -block.CachePosition, -51);
                if (extraItems.Length > 0)
                {
                    NotifyCacheConsistency(extraItems[0].Equals(block.items[0]));

                    var skippedItems = extraItems.Skip(1).Reverse().ToArray();
                    block.items.InsertRange(0, skippedItems);
                    block.CachePosition = skippedItems.Length;
                    block.StartIndex -= skippedItems.Length;

                    // Fewer than PaddingSize new records, e.g. 30 from a 51-record request, means
                    // the top of the list was reached.
                    if (skippedItems.Length != PaddingSize)
                        block.AtStart = true;
                }
            }
            else if (itemIndex >= block.EndIndex && itemIndex <= block.EndIndex + PaddingSize && !block.AtEnd)
            {
                //Fetch more items from below
                NotifyDebugInfo($"Extending the cache downwards [{block.StartIndex} .. {block.EndIndex}) => {itemIndex}...");

                // The offset moves the query from CachePosition to the window's last record, which
                // comes back first and is dropped so that only records after it are appended.
                var extraItems = LoadItemsFromController(SymbolCacheQueryMode.ItemsRelative, block.items.Count - 1 - block.CachePosition, 51);
                if (extraItems.Length > 0)
                {
                    NotifyCacheConsistency(extraItems[0].Equals(block.items[block.items.Count - 1]));
                    var newItems = extraItems.Skip(1).ToArray();
                    block.items.AddRange(newItems);
                    block.CachePosition = block.items.Count - newItems.Length - 1;

                    if (newItems.Length != PaddingSize)
                        block.AtEnd = true;
                }
            }

            // EndIndex is exclusive, so the valid range is StartIndex up to EndIndex - 1.
            if (itemIndex >= block.StartIndex && itemIndex < block.EndIndex)
            {
                NotifyDebugInfo($"Fetching cached data for #{itemIndex}: (cache position = {itemIndex - block.StartIndex})");

                block.accessedItems.Add(callback);
                return block.items[itemIndex - block.StartIndex];
            }
            else if (itemIndex < block.StartIndex && block.AtStart)
            {
                // An index above a window known to start at the top drops the window and asks the
                // view to scroll up.
                this.cache = null;
                RequestScrollUp?.Invoke(this, EventArgs.Empty);
                return new GlobalSymbolIndex.SymbolRecord { Name = "<PADDING>" };
            }
            else if (itemIndex >= block.EndIndex && block.AtEnd)
            {
                // Past a known end, the item array is cut down to EndIndex, so the list shrinks to
                // the number of records that actually exist.
                RecreateFilteredItems(block.EndIndex);
                return new GlobalSymbolIndex.SymbolRecord { Name = "<PADDING>" };
            }
        }

        NotifyDebugInfo($"No cached data found for #{itemIndex}");
        return null;
    }

    GlobalSymbolIndex.SymbolRecord[] LoadItemsFromController(SymbolCacheQueryMode mode, int indexOffset, int itemsPerBlock)
    {
        NotifyDebugInfo($"Querying data from controller: ({mode}, {indexOffset}, {itemsPerBlock})...");

        var serializedRecords = lookup.LoadSymbolsFromController(mode, indexOffset, itemsPerBlock);
        // An empty reply becomes an empty array, so callers see no records instead of a
        // deserialization failure.
        if (serializedRecords.Length <= 0)
        {
            NotifyDebugInfo("No items yielded");
            return new GlobalSymbolIndex.SymbolRecord[0];
        }

        var buf = CompactSerializer.Deserialize<GlobalSymbolIndex.RecordPackage>(serializedRecords, 0, SerializationOptions.Default).Records;
        NotifyDebugInfo($"Loaded ({buf.Length}) items.");

        return buf;
    }

    #endregion

    /// <summary>
    /// One contiguous run of records covering list indices from StartIndex up to EndIndex
    /// (exclusive). AtStart and AtEnd mark that no records exist beyond that edge.
    /// </summary>
    private class CacheWindow
    {
        public int StartIndex;
        public int CachePosition;
        public bool AtStart;
        public bool AtEnd;

        public int EndIndex => StartIndex + items.Count;

        public event Action Changed;

        public void RaiseChanged()
        {
            Changed?.Invoke();
        }

        public List<GlobalSymbolIndex.SymbolRecord> items = new List<GlobalSymbolIndex.SymbolRecord>();
        /// <summary>
        /// Items that read from this window; only added to here.
        /// </summary>
        public HashSet<SymbolItem> accessedItems = new HashSet<SymbolItem>();
    }

    /// <summary>
    /// List entry that stores only an owner and an index. Each property read goes through
    /// AccessCache, so reading Name and then Icon asks the cache twice.
    /// </summary>
    private class SymbolItem : IGlobalSymbolItem
    {
        private GlobalSymbolLookup owner;
        private int index;

        public SymbolItem(GlobalSymbolLookup owner, int index)
        {
            this.owner = owner;
            this.index = index;
        }

        private GlobalSymbolIndex.SymbolRecord GetRecord()
        {
            return owner.AccessCache(index, this);
        }

        /// <summary>
        /// A null record name is shown as "???" before StrangeNames cleans it up.
        /// </summary>
        public string Name => owner.StrangeNames(GetRecord().Name ?? "???");

        public GlobalSymbolIcon Icon
        {
            get
            {
                var record = GetRecord();
                switch (record.GetKind())
                {
                    case SymbolKind2.ClassTemplate:
                    case SymbolKind2.FunctionTemplate:
                        return GlobalSymbolIcon.Template;
                    case SymbolKind2.EnumValue:
                    case SymbolKind2.Class:
                        // Enum values share the type icon with classes; kinds not listed below get
                        // Unknown.
                        return GlobalSymbolIcon.Type;
                    case SymbolKind2.Field:
                    case SymbolKind2.LocalVariable:
                    case SymbolKind2.Parameter:
                    case SymbolKind2.StaticField:
                    case SymbolKind2.GlobalVariable:
                    case SymbolKind2.ExternVariable:
                    case SymbolKind2.BitField:
                    case SymbolKind2.StaticConstField:
                    case SymbolKind2.ThreadLocalVariable:
                        return GlobalSymbolIcon.Variable;
                    case SymbolKind2.Function:
                    case SymbolKind2.Method:
                    case SymbolKind2.StaticMethod:
                    case SymbolKind2.StaticFunction:
                    case SymbolKind2.ConstructorOrDestructor:
                    case SymbolKind2.VirtualMethod:
                    case SymbolKind2.VirtualDestructor:
                    case SymbolKind2.ImplicitMethod:
                    case SymbolKind2.PureVirtualMethod:
                        return GlobalSymbolIcon.Function;
                    default:
                        return GlobalSymbolIcon.Unknown;
                }
            }
        }

        public bool GetDefinitionLocation(out string fileName, out int line)
        {
            var cache = owner.cache;
            fileName = null;
            line = 0;
            if (cache == null)
                return false;

            // The location query is relative to the window's CachePosition slot, e.g. StartIndex
            // 950, CachePosition 49 and index 960 give position -39.
            int position = index - (cache.StartIndex + cache.CachePosition);
            var location = owner.lookup.GetSymbolLocation(position);
            fileName = location.File;

            var project = owner.FindProject(index);
            if (project != null)
            {
                // The index's line is mapped through the project's line ranges, and the first
                // range's start line is used.
                var lineRanges = project.GetLineRanges(fileName, new int[] { location.Line });
                CodeSenseBackend.TextSlice? firstRange = lineRanges?.FirstOrDefault();
                if (firstRange.HasValue)
                    line = firstRange.Value.StartLine;
            }

            return true;
        }
    }

    private class TypeFilter : NotifyPropertyChangedImpl, IGlobalSymbolTypeFilter
    {
        private readonly GlobalSymbolLookup owner;
        private readonly string name;
        public readonly SymbolKind2[] SymbolKinds;
        private bool isEnabled = true;

        public string Name => name;

        public TypeFilter(GlobalSymbolLookup owner, string name, SymbolKind2[] symbolKinds)
        {
            this.owner = owner;
            this.name = name;
            SymbolKinds = symbolKinds;
        }

        public bool? IsEnabled
        {
            get { return isEnabled; }
            set
            {
                // The nullable value is required by the interface; a null is stored as disabled.
                isEnabled = value.GetValueOrDefault();
                OnPropertyChanged(nameof(IsEnabled));
                // Every change, even one to the same value, triggers the owner's summary update
                // and refilter unless ToggleAllFilter has suppressed it.
                owner.OnFilterChanged();
            }
        }
    }

    private class ToggleAllFilter : NotifyPropertyChangedImpl, IGlobalSymbolTypeFilter
    {
        private readonly GlobalSymbolLookup owner;

        public ToggleAllFilter(GlobalSymbolLookup owner)
        {
            this.owner = owner;
        }

        public string Name => "(toggle all)";

        public bool? IsEnabled
        {
            get
            {
                int enabledCount = owner.filters.Count(f => f.IsEnabled == true);
                int disabledCount = owner.filters.Count(f => f.IsEnabled != true);
                // Returns null when the filters are mixed, true when all are enabled, and false
                // when all are disabled or there are no filters.
                if (enabledCount != 0 && disabledCount != 0)
                    return null;

                return enabledCount > 0;
            }
            set
            {
                bool enable = value.GetValueOrDefault();
                try
                {
                    // The finally block clears the flag and refilters once, even if setting a
                    // filter throws.
                    owner.suppressFilterChangeUpdates = true;
                    foreach (var filter in owner.filters)
                        filter.IsEnabled = enable;
                }
                finally
                {
                    owner.suppressFilterChangeUpdates = false;
                    owner.OnFilterChanged();
                }
            }
        }
    }
}
