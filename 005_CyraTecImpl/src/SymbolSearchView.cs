/*
 * Shows symbol search results in a results control and drives long-running searches. Every entry
 * point first calls PrepareToDisplaySearchResults, which obtains the control from
 * ResultsControlFactory, rewires its events and cancels any running operation; when no control
 * comes back the entry point stops. Results that are already known go straight to AddResultTree. A
 * global or refactor search is stored in a field and polled by a WinForms timer until it reports
 * completion. The timer is then disabled, progress is hidden, and the results or a fallback are
 * shown. AddResultTree builds one definition node with its reference nodes, sorts them by file and
 * position, and fetches line text once per file.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using GalleRio.IntelliSense;
using CppEngine;

public class SymbolSearchView
{
    /// <summary>
    /// Called with the activate flag each time results are about to be shown; a null factory or a
    /// null result makes every display method return early.
    /// </summary>
    public ControlFactory ResultsControlFactory;

    /// <summary>
    /// Global search being polled; cleared on completion, cancel or a new display, after which
    /// timer ticks skip it.
    /// </summary>
    GlobalSymbolSearch _CurrentAsyncClangOperation;
    /// <summary>
    /// Target used for the refactor search's base tree and for the symbol name in the no-result
    /// messages.
    /// </summary>
    SearchTargetKind _SearchTarget;
    DateTime _OperationStart;
    /// <summary>
    /// Refactor search being polled; it is stopped through a() and cleared in the same places as
    /// the global search.
    /// </summary>
    RefactorSearch _CurrentClangRefactorQueryData;
    /// <summary>
    /// References known before the refactor search started; added as their own tree when it
    /// finishes.
    /// </summary>
    SourceFileUtils.ReferenceLocation[] _RefactorReferences;
    System.Windows.Forms.Timer _OpTimer;
    CodeSenseBackend _Backend;
    ISymbolFindResultsControl _FindSyControl;
    /// <summary>
    /// When true, auto navigation to a lone reference is suppressed; only StartMultiProjectSearch
    /// sets it, so later displays keep the last value.
    /// </summary>
    bool _AddAllToTree;
    /// <summary>
    /// Consulted only when the global search finishes: its hits, its callback or a message box are
    /// used then.
    /// </summary>
    GlobalSymbolSearch.SearchSpec _ExecuteOnNoResults;

    /// <summary>
    /// Bit 1 and bit 2 of flags select one of four brush types: both set gives 4, only bit 1 gives
    /// 3, only bit 2 gives 2, neither gives 1, so flags 3 gives 4. Zero is never returned, so
    /// CreateTextBlock always applies brushes for these.
    /// </summary>
    public static HighlightBrushType ToBrushType(HighlightFlags flags)
    {
        if (((int)flags & 1) == 1)
        {
            if (((int)flags & 2) == 2)
                return (HighlightBrushType)4;
            return (HighlightBrushType)3;
        }
        if (((int)flags & 2) == 2)
            return (HighlightBrushType)2;
        return (HighlightBrushType)1;
    }

    public SymbolSearchView()
    {
        // No Interval is set, so the timer ticks at the WinForms default; it stays disabled until
        // a search starts.
        _OpTimer = new System.Windows.Forms.Timer();
        _OpTimer.Tick += new EventHandler(OnOpTimer);
    }

    void OnOpTimer(object a, EventArgs b)
    {
        try
        {
            // Both fields are read into locals because the monitor methods clear them on
            // completion; when both operations exist, both are polled in the same tick.
            GlobalSymbolSearch query = _CurrentAsyncClangOperation;
            RefactorSearch refactorQuery = _CurrentClangRefactorQueryData;

            if (query != null)
                MonitorSearchOperation(query);
            if (refactorQuery != null)
                MonitorRefactorOperation(refactorQuery);
        }
        catch (Exception ex)
        {
            // A failure in either poll is logged, and only the global search is then cancelled and
            // dropped.
            _Backend.ProjectLogger.e_2(ex, "while trying to query symbol search operation status");

            if (_CurrentAsyncClangOperation != null)
            {
                _CurrentAsyncClangOperation.Cancel();

                _CurrentAsyncClangOperation = null;
            }
        }
    }

    void MonitorRefactorOperation(RefactorSearch refactorQuery)
    {
        ISymbolFindResultsControl ctrl = _FindSyControl;
        if (ctrl == null)
            return;

        // m(0) is polled once per tick; until data.d is set only the progress display changes.
        RefactorSearch.RefactorStatus data = refactorQuery.m(0);
        if (data.d)
        {
            _CurrentClangRefactorQueryData = null;
            _OpTimer.Enabled = false;

            ctrl.HideProgressGUI();
            _Backend?.ProjectLogger?.f_2("Refactor search complete. Hiding the progress control.");

            // The initial references auto-navigate only when the search produced no groups of its
            // own, so a lone known reference is opened directly.
            bool bGotResults = data.a != null && data.a.l != null && data.a.l.Count > 0;
            if (_RefactorReferences != null)
                AddResultTree(_SearchTarget, _RefactorReferences, _Backend, !bGotResults);

            if (bGotResults)
            {
                // Each group's per-file hit lists in sr.c are flattened into one list, with the
                // file key and hit.b and hit.i copied into each location.
                foreach (var sr in data.a.l)
                {
                    List<SourceFileUtils.ReferenceLocation> hits = new List<SourceFileUtils.ReferenceLocation>();
                    foreach (var entry in sr.c)
                    {
                        foreach (var hit in entry.Value)
                            hits.Add(new SourceFileUtils.ReferenceLocation() { d = entry.Key, b = hit.b, c = hit.i });
                    }

                    // A group with no hits is skipped, since its target is built from the first
                    // hit's file and position.
                    if (hits.Count < 1)
                        continue;

                    var ss = new SearchTargetKind()
                    {
                        g = hits[0].d,
                        f = hits[0].b,
                        b = sr.d,
                        l = sr.b
                    };
                    // Auto navigation is allowed only when there is exactly one group;
                    // AddResultTree also requires that group to hold exactly one reference.
                    AddResultTree(ss, hits, _Backend, data.a.l.Count == 1);
                }
            }
        }
        else
            UpdateProgressStatusBar(data.b);
    }

    void MonitorSearchOperation(GlobalSymbolSearch query)
    {
        // Advance runs before the control check, so the search keeps progressing even when there
        // is no control to show it.
        var data = query.Advance(0);

        ISymbolFindResultsControl ctrl = _FindSyControl;

        if (ctrl == null)
            return;

        if (data.IsDone)
        {
            _CurrentAsyncClangOperation = null;
            _OpTimer.Enabled = false;

            ctrl.HideProgressGUI();
            _Backend?.ProjectLogger?.f_2("Search complete. Hiding the progress controls.");

            // Without a spec nothing more is shown on completion. With one, its hits take
            // precedence over its callback. Only when both are absent does a message box report
            // the missing definition, worded by the configured search scope.
            if (_ExecuteOnNoResults != null)
            {
                if (_ExecuteOnNoResults.Hits != null && _ExecuteOnNoResults.Hits.Length > 0)
                {
                    AddResultTree(_SearchTarget, ArrayExtensions.k<GlobalSymbolSearch.SearchHit, SourceFileUtils.ReferenceLocation>(_ExecuteOnNoResults.Hits, hit => hit.Symbol.f()), _Backend,
                        _ExecuteOnNoResults.IsFileKind);
                }
                else if (_ExecuteOnNoResults.Callback != null)
                    _ExecuteOnNoResults.Callback();
                else if (_Backend.Plugin.Settings.Indexing.Search.FindDefinitionScope == CppLanguageService.CppLanguageServiceSettings.ProjectSearchMode.CurrentProject)
                    MessageBox.Show(string.Format("Could not find the definition of {0} in the current project. Try expanding the search to the entire solution via Tools->Options or navigate to a declaration instead.", _SearchTarget.i()), "Clang IntelliSense engine", MessageBoxButtons.OK, MessageBoxIcon.Information);
                else
                    MessageBox.Show(string.Format("Could not find the definition of {0}. The symbol may be defined in one of the libraries used by the project. You can also try navigating to the declaration instead.", _SearchTarget.i()), "Clang IntelliSense engine", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }
        else
            UpdateProgressStatusBar(data);
    }

    void UpdateProgressStatusBar(GlobalSymbolSearch.SearchProgress a)
    {
        // Progress text is built only outside the NotStarted and GlobalIndexComplete phases;
        // otherwise a null status is passed while fraction, message and details are still shown.
        bool bShowProgress = (a.Progress.d != SymbolSearchPhase.NotStarted && a.Progress.d != SymbolSearchPhase.GlobalIndexComplete);
        string sStatus = null;

        var ctrl = _FindSyControl;

        if (bShowProgress)
        {
            string sStatusLine1 = "Updating global symbol cache...\nThis may take a long time first time you search in a large project.\n";
            // Integer percentage with a zero guard: 37 of 150 files gives 3700 / 150 = 24.
            int percentage = a.Progress.e == 0 ? 0 : (a.Progress.c * 100 / a.Progress.e);

            TimeSpan runtime = DateTime.Now - _OperationStart;
            if (a.Progress.d == SymbolSearchPhase.IndexingGlobalCache)
            {
                string estimate = "computing...";
                // An estimate appears after 5 seconds and assumes a steady rate: after 20 s with
                // 25 of 100 files done, totalP is 0.25 and the time left is 20 / 0.25 * 0.75 = 60
                // s, shown as 1:00. A zero file total makes totalP NaN or infinite, so the range
                // test keeps the computing text.
                if (runtime.TotalSeconds >= 5)
                {
                    double totalP = (double)a.Progress.c / a.Progress.e;
                    if (totalP > 0 && totalP < 1)
                    {
                        TimeSpan timeLeft = TimeSpan.FromSeconds(runtime.TotalSeconds / totalP * (1 - totalP));
                        estimate = string.Format("{0}:{1:d2}", (int)timeLeft.TotalMinutes, timeLeft.Seconds);
                    }
                }

                sStatusLine1 += string.Format("Files done: {0} out of {1} in this project ({2}%), elapsed: {3}:{4:d2}, ETA: {5}.\n", a.Progress.c, a.Progress.e, percentage, (int)runtime.TotalMinutes, runtime.Seconds, estimate);
            }

            var cs = _Backend.Plugin.Settings;
            if (cs.Indexing.GlobalCache.EnableMultithreadedParsing)
                sStatusLine1 += "Using all available CPU cores to update the cache.";
            else
                sStatusLine1 += "You can improve performance by enabling multi-core cache updating.";

            // The file-table phase replaces all text built above, including the core-usage line.
            if (a.Progress.d == SymbolSearchPhase.QueryingFileTable)
                sStatusLine1 = "Updating global file table...\nThis may take a few minutes for large projects.\nOnce the file table is built, the project performance will greatly improve.";

            sStatus = sStatusLine1;
        }

        // Callers have already checked that _FindSyControl is not null before reaching this call.
        ctrl.DisplayProgress(sStatus, a.Fraction, a.Message, a.Details);
    }

    internal void ShowReferences(CodeSenseBackend.SymbolMatch[] matches, CodeSenseBackend backend)
    {
        PrepareToDisplaySearchResults(backend, true);
        if (_FindSyControl == null)
            return;

        // Auto navigation is considered only for the first match, and only when that match is a
        // PreprocessorActions symbol.
        bool autoNavigate = matches.Length != 0 && matches[0].c.b == SymbolKind2.PreprocessorActions;
        for (int i = 0; i < matches.Length; i++)
        {
            CodeSenseBackend.SymbolMatch match = matches[i];
            IEnumerable<SourceFileUtils.ReferenceLocation> locations = match.f;
            // A match whose c.g is set is shown with one location built from c.g and c.f instead
            // of its own list.
            if (!string.IsNullOrEmpty(match.c.g))
                locations = new List<SourceFileUtils.ReferenceLocation>() { new SourceFileUtils.ReferenceLocation() { d = match.c.g, b = match.c.f } };

            AddResultTree(match.c, locations, backend, i == 0 & autoNavigate);
        }
    }

    /// <summary>
    /// Must run before a new operation is stored, since it cancels any running search and clears
    /// the control. _Backend is set first so handlers and monitors log through the current backend.
    /// The timer is left as it is; with both operation fields null its ticks do nothing.
    /// </summary>
    void PrepareToDisplaySearchResults(CodeSenseBackend backend, bool activate = true)
    {
        _Backend = backend;
        _FindSyControl = ResultsControlFactory?.Invoke(activate);

        var ctrl = _FindSyControl;

        if (ctrl == null)
            return;

        // Removing before adding keeps a single subscription per handler when the factory hands
        // back a control that was already wired.
        ctrl.Cancel -= new EventHandler(OnCancel);
        ctrl.Cancel += new EventHandler(OnCancel);
        ctrl.UnroutedDoubleClick -= new EventHandler(OnUnroutedDoubleClick);
        ctrl.UnroutedDoubleClick += new EventHandler(OnUnroutedDoubleClick);

        ctrl.HideProgressGUI();
        ctrl.ResetContent();
        if (_CurrentAsyncClangOperation != null)
        {
            _CurrentAsyncClangOperation.Cancel();
            _CurrentAsyncClangOperation = null;
        }
        if (_CurrentClangRefactorQueryData != null)
        {
            _CurrentClangRefactorQueryData.a();
            _CurrentClangRefactorQueryData = null;
        }
    }

    void OnUnroutedDoubleClick(object sender, EventArgs e)
    {
        _Backend?.OpenTextView(null, null);
    }

    /// <summary>
    /// Only attached to a control returned by the factory, so _FindSyControl is set when this runs.
    /// </summary>
    void OnCancel(object sender, EventArgs e)
    {
        if (_CurrentAsyncClangOperation != null)
        {
            _CurrentAsyncClangOperation.Cancel();
            _CurrentAsyncClangOperation = null;
        }
        if (_CurrentClangRefactorQueryData != null)
        {
            _CurrentClangRefactorQueryData.a();
            _CurrentClangRefactorQueryData = null;
        }

        _FindSyControl.HideProgressGUI();
        _OpTimer.Enabled = false;
        _Backend?.ProjectLogger?.f_2("Search canceled. Hiding the progress controls.");
    }

    internal void ShowSearchResults(CodeSenseBackend.SymbolMatch[] matches, CodeSenseBackend backend)
    {
        PrepareToDisplaySearchResults(backend, true);
        if (_FindSyControl == null)
            return;

        _FindSyControl.ResetContent();
        foreach (var match in matches)
            AddResultTree(match.c, match.f, backend, false);
    }

    /// <summary>
    /// The previous operation has been cancelled by PrepareToDisplaySearchResults before the new
    /// one is stored. The direct OnOpTimer call polls once immediately, so the first progress or
    /// result appears without waiting for a tick.
    /// </summary>
    internal void StartMultiProjectSearch(CodeSenseBackend backend, GlobalSymbolSearch search, SearchTargetKind target, GlobalSymbolSearch.SearchSpec spec, bool addAllToTree = false, bool activate = true)
    {
        PrepareToDisplaySearchResults(backend, activate);
        if (_FindSyControl == null)
            return;

        _AddAllToTree = addAllToTree;
        _ExecuteOnNoResults = spec;
        _CurrentAsyncClangOperation = search;
        _SearchTarget = target;
        _OperationStart = DateTime.Now;
        _OpTimer.Enabled = true;
        _Backend?.ProjectLogger?.f_2("Starting multi-project search... Showing the progress controls.");
        OnOpTimer(null, null);
    }

    /// <summary>
    /// Works like StartMultiProjectSearch, but the match's own references are kept for the tree
    /// added when the refactor search completes.
    /// </summary>
    internal void StartRefactorSearch(CodeSenseBackend backend, RefactorSearch search, CodeSenseBackend.SymbolMatch match)
    {
        PrepareToDisplaySearchResults(backend, true);
        if (_FindSyControl == null)
            return;

        _CurrentClangRefactorQueryData = search;
        _SearchTarget = match.c;
        _RefactorReferences = match.f;
        _OperationStart = DateTime.Now;
        _OpTimer.Enabled = true;
        _Backend?.ProjectLogger?.f_2("Starting multi-project refactor search... Showing the progress controls.");
        OnOpTimer(null, null);
    }

    /// <summary>
    /// Fills in line text for nodes[start] through nodes[start + count - 1], which the caller
    /// guarantees share one FilePath, with a single GetLineRanges call; slices[i] belongs to the
    /// node whose SortKey is sortKeys[i]. When ResolveFileCase returns null the nodes get no
    /// Location and show shorter text.
    /// </summary>
    void RefreshLocations(CodeSenseBackend backend, List<ResultNode> nodes, int start, int count)
    {
        int[] sortKeys = new int[count];
        for (int i = 0; i < count; i++)
            sortKeys[i] = nodes[start + i].SortKey;

        string actualPath = ClangIntelliSenseService.ResolveFileCase(nodes[start].FilePath);
        if (actualPath == null)
            return;

        // The lookup uses the stored path, while SetLocation replaces FilePath with the
        // case-resolved one.
        CodeSenseBackend.TextSlice[] slices = backend.GetLineRanges(nodes[start].FilePath, sortKeys);
        for (int i = 0; i < count; i++)
            nodes[start + i].SetLocation(actualPath, slices[i]);
    }

    void AddResultTree(SearchTargetKind target, IEnumerable<SourceFileUtils.ReferenceLocation> references, CodeSenseBackend backend, bool autoNavigate = false)
    {
        ISymbolFindResultsControl ctrl = _FindSyControl;
        if (references == null || target.l == null)
            return;

        int imageIndex = (int)CharacterMetrics.e(target.b) * 6;
        List<ResultNode> nodes = new List<ResultNode>();
        // The definition node goes into the same list as the references, so it is sorted and
        // receives its line text through the same per-file grouping.
        DefinitionNode definition = new DefinitionNode(ctrl, this, target.g, target.f, imageIndex, RdbInfoBlock.RdbTypeInfo.g(target.l, target.e));
        nodes.Add(definition);

        ReferenceNode firstReference = null;
        int referenceCount = 0;
        foreach (var reference in references)
        {
            ReferenceNode node = new ReferenceNode(ctrl, this, reference.d, reference.b, imageIndex, reference.c);
            nodes.Add(node);
            if (referenceCount++ == 0)
                firstReference = node;
        }

        // CompareNodes orders by file path with null paths last, and by SortKey within a file, so
        // nodes of one file become adjacent.
        nodes.Sort(ResultNode.CompareNodes);

        // Children follow the sorted order; the definition node is excluded.
        definition.ChildNodes = nodes.Where(n => n is ReferenceNode).Cast<ReferenceNode>().ToArray();

        if (nodes.Count > 0)
        {
            // Walks runs of equal FilePath: paths A, A, B give RefreshLocations for 2 nodes at 0
            // and then, after the loop, 1 node at 2.
            int groupStart = 0;
            for (int i = 1; i < nodes.Count; i++)
            {
                if (nodes[i].FilePath != nodes[groupStart].FilePath)
                {
                    RefreshLocations(backend, nodes, groupStart, i - groupStart);
                    groupStart = i;
                }
            }
            RefreshLocations(backend, nodes, groupStart, nodes.Count - groupStart);
        }

        _FindSyControl.AddSingleEntityRefs(definition);

        // Opens the reference only when auto navigation is requested, the tree holds exactly one
        // reference and _AddAllToTree is false.
        if (autoNavigate && firstReference != null && referenceCount == 1 && !_AddAllToTree)
            firstReference.OnDoubleClick();
    }

    /// <summary>
    /// Base for tree nodes. SortKey is the position given at creation and is sent to GetLineRanges,
    /// while FilePath and Location are replaced once the line text is fetched.
    /// </summary>
    private abstract class ResultNode : INotifyPropertyChanged
    {
        public readonly int SortKey;
        public string FilePath { get; private set; }
        public CodeSenseBackend.TextSlice Location { get; private set; }

        protected readonly ISymbolFindResultsControl ResultsControl;

        private readonly SymbolSearchView _Parent;

        protected ResultNode(ISymbolFindResultsControl parent, SymbolSearchView parentRW, string keyFile, int sortKey)
        {
            FilePath = keyFile;
            SortKey = sortKey;
            ResultsControl = parent;
            _Parent = parentRW;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises PropertyChanged for Text so a bound view re-reads the node's text blocks.
        /// </summary>
        public void TriggerTextUpdate()
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Text"));
        }

        /// <summary>
        /// Equal paths, including two nulls, compare by SortKey; a null path sorts after any
        /// non-null one; otherwise string.CompareTo decides, which is culture-sensitive.
        /// </summary>
        internal static int CompareNodes(ResultNode a, ResultNode b)
        {
            if (a.FilePath == b.FilePath)
                return a.SortKey.CompareTo(b.SortKey);
            if (a.FilePath == null || b.FilePath == null)
            {
                if (a.FilePath != null)
                    return -1;
                return 1;
            }
            return a.FilePath.CompareTo(b.FilePath);
        }

        public void SetLocation(string keyFile, CodeSenseBackend.TextSlice hit)
        {
            FilePath = keyFile;
            Location = hit;
        }

        protected ColoredTextBlock BuildLocationText()
        {
            // Location.e and Location.f are shown one-based; the path is cut to its file name
            // unless the control asks for full paths.
            if (FilePath != null && Location.b != null)
                return CreateTextBlock((ResultsControl.ShowFullFilePaths ? FilePath : Path.GetFileName(FilePath)) + string.Format(" ({0}, {1})", Location.e + 1, Location.f + 1));
            return null;
        }

        /// <summary>
        /// A brush type of 0 leaves both brushes null, so the control's default colours apply.
        /// </summary>
        protected ColoredTextBlock CreateTextBlock(string a, HighlightBrushType b = 0)
        {
            return new ColoredTextBlock()
            {
                Text = a,
                Background = b == 0 ? null : ResultsControl.GetHighlightBrush(b, false),
                Foreground = b == 0 ? null : ResultsControl.GetHighlightBrush(b, true)
            };
        }

        public void OnDoubleClick()
        {
            try
            {
                // A node whose line text was never fetched cannot be opened.
                if (Location.b == null)
                    return;

                // Start and end are equal, so the range is a single point at Location.e and
                // Location.f.
                TextRange range = new TextRange()
                {
                    startLine = Location.e,
                    endLine = Location.e,
                    startColumn = Location.f,
                    endColumn = Location.f,
                };

                _Parent._Backend?.OpenTextView(FilePath, range);
            }
            catch (Exception ex)
            {
                // Exceptions are reported here instead of propagating to the caller.
                ClangIntelliSenseService.ReportException(ex, true);
            }
        }

        public abstract ColoredTextBlock[] Text
        {
            get;
        }
    }

    /// <summary>
    /// Root node of one result tree; its text is the symbol description, followed by its own
    /// location once that has been fetched.
    /// </summary>
    private class DefinitionNode : ResultNode, ISymbolFindResultsNode
    {
        private readonly string locData;

        public DefinitionNode(ISymbolFindResultsControl parent, SymbolSearchView parentRW, string file, int pos, int imgId, string locData)
            : base(parent, parentRW, file, pos)
        {
            ImageIndex = imgId;
            this.locData = locData;
        }

        ISymbolFindResultsNode[] _ChildNodes;
        public ISymbolFindResultsNode[] ChildNodes
        {
            get { return _ChildNodes; }
            set { _ChildNodes = value; }
        }

        int imageIndex;
        public int ImageIndex
        {
            get
            {
                return imageIndex;
            }
            private set
            {
                imageIndex = value;
            }
        }
        public override ColoredTextBlock[] Text
        {
            get
            {
                var fileText = BuildLocationText();

                if (fileText != null)
                    return new ColoredTextBlock[]
                    {
                        CreateTextBlock(locData + ": "),
                        fileText,
                    };
                return new ColoredTextBlock[]
                {
                    CreateTextBlock(locData)
                };
            }
        }
    }

    private class ReferenceNode : ResultNode, ISymbolFindResultsNode
    {
        /// <summary>
        /// Flags that choose the highlight brush for the matched part of the line.
        /// </summary>
        readonly HighlightFlags expectedStorageType;

        int imageIndex;

        public ReferenceNode(ISymbolFindResultsControl parent, SymbolSearchView parentRW, string file, int pos, int imgId, HighlightFlags expStorage)
            : base(parent, parentRW, file, pos)
        {
            ImageIndex = imgId;
            expectedStorageType = expStorage;
        }

        public ISymbolFindResultsNode[] ChildNodes
        {
            // Returns a new empty array on each call; references have no children.
            get { return new ISymbolFindResultsNode[0]; }
        }

        public int ImageIndex
        {
            get
            {
                return imageIndex;
            }
            private set
            {
                imageIndex = value;
            }
        }

        public override ColoredTextBlock[] Text
        {
            get
            {
                var fileText = BuildLocationText();

                if (Location.b == null || fileText == null)
                    return new ColoredTextBlock[] { CreateTextBlock(FilePath) };

                CodeSenseBackend.TextSlice hit = Location;
                // A highlight that does not fit within the line is reset to an empty one at column
                // 0.
                if (hit.f < 0 || hit.f >= hit.b.Length || hit.f + hit.a > hit.b.Length)
                {
                    hit.f = 0;
                    hit.a = 0;
                }

                try
                {
                    string stripped = hit.b.Trim();
                    // The start is shifted by the leading whitespace only; a highlight outside the
                    // trimmed text makes the catch fall back to the untrimmed line.
                    int strippedStart = hit.f - (hit.b.Length - hit.b.TrimStart().Length);
                    // For the line "    foo(x);" with f 4 and a 3 there are 4 leading spaces, so
                    // strippedStart is 0 and the blocks are an empty prefix, the highlighted foo
                    // and (x);.
                    return new ColoredTextBlock[] 
                    {
                        fileText,
                        CreateTextBlock(": "),
                        CreateTextBlock(stripped.Substring(0, strippedStart)),
                        CreateTextBlock(stripped.Substring(strippedStart, hit.a), SymbolSearchView.ToBrushType(expectedStorageType)),
                        CreateTextBlock(stripped.Substring(strippedStart + hit.a)),
                    };
                }
                catch
                {
                    return new ColoredTextBlock[] 
                    {
                        fileText,
                        CreateTextBlock(": "),
                        CreateTextBlock(hit.b),
                    };
                }
            }
        }
    }

    /// <summary>
    /// Receives the activate flag from PrepareToDisplaySearchResults; returning null makes the
    /// display methods stop early.
    /// </summary>
    public delegate ISymbolFindResultsControl ControlFactory(bool activate);
}
