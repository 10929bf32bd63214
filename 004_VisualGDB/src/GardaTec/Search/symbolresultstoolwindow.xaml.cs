/*
 * Shows the results of a symbol search as a sortable, filterable tree in a tool window and lets
 * the user jump from a result to the editor. The UserControl only forwards UI events to its
 * ModelImpl, which holds all state and reports any exception through PortableGUIService.
 * PresentOperation resets the tree, filters and grouping context for a new search provider; once
 * that search has finished, ApplyResults turns each accumulated record into a QuoteNode,
 * optionally under a per-document or per-symbol group node, and sorts the top level. Sort mode and
 * the quotes-versus-names choice live in a shared preferences chunk, while the inversion flag and
 * grouping mode are held in the model. Status fields refresh whenever the host's active indexing
 * operation changes, and periodically while one runs.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MeldeTia.Tools;
using Dravidor.GUI.Portable.Tools;
using ZalmeZa.Tools;
using Dravidor.GUI.Portable.Services;
using Dravidor.GUI.Portable.Controls.Trees;
using MeldeTia.Text;
using ZalmeZa.Documents;
using ZalmeZa.Editor.Coordinates;

namespace GardaTec.Search
{
	/// <summary>
	/// Interaction logic for SymbolResultsToolWindow.xaml
	/// </summary>
	public partial class SymbolResultsToolWindow : UserControl
    {
        /// <summary>
        /// Model is get-only and raises no change notification, so it is assigned before
        /// InitializeComponent to be in place for anything the XAML reads while loading.
        /// </summary>
        public SymbolResultsToolWindow(ModelImpl model)
		{
            Model = model;
			InitializeComponent();
		}

        public ModelImpl Model { get; }

        /// <summary>
        /// Each UI handler below only forwards to the model and routes any exception to
        /// PortableGUIService.ReportException, so a failure is reported against this control
        /// instead of escaping the WPF event.
        /// </summary>
        private void TreeView_DoubleClick(object sender, MouseButtonEventArgs e)
        {
            try
            {
                Model.GoToSelectedItem();
            }
            catch (Exception ex)
            {
                PortableGUIService.ReportException(this, ex);
            }
        }

        /// <summary>
        /// Same action as a double-click on the tree; with no selected node it does nothing.
        /// </summary>
        private void GoToMatch_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Model.GoToSelectedItem();
            }
            catch (Exception ex)
            {
                PortableGUIService.ReportException(this, ex);
            }
        }

        private void BasicStatusPresenter_CancelClicked(object sender, EventArgs e)
        {
            try
            {
                Model.CancelActiveOperation();
            }
            catch (Exception ex)
            {
                PortableGUIService.ReportException(this, ex);
            }
        }

        /// <summary>
        /// The clicked column's binding expression selects the sort mode; CycleSortMode decides
        /// when a repeated click reverses the order.
        /// </summary>
        private void GridTreeView_HeaderClicked(object sender, GridTreeHeaderClickedEventArgs e)
        {
            try
            {
                Model.CycleSortMode(e.BindingExpression);
            }
            catch (Exception ex)
            {
                PortableGUIService.ReportException(this, ex);
            }
        }

        /// <summary>
        /// ExportSymbolTree itself returns early unless the applied results allow export.
        /// </summary>
        private void ViewTree_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Model.ExportSymbolTree();
            }
            catch (Exception ex)
            {
                PortableGUIService.ReportException(this, ex);
            }
        }

        /// <summary>
        /// ApplyResults uses this to choose a parent for each result: None keeps results at the top
        /// level, the other two place them under one group node per document or per target symbol.
        /// </summary>
        public enum NodeGroupingMode
        {
            None,
            ByDocument,
            BySymbol,
        }

		/// <summary>
		/// Owns the control, the result tree and all per-search state; the control only holds a
		/// reference back to it. _PresentedSearch is the search whose Finished event and results
		/// are honored, and _IncrementalContext is replaced together with the tree contents on each
		/// presentation.
		/// </summary>
		public class ModelImpl : ObservableBase, IPortableToolWindow, ILineProvider, IDisposable
		{
            private SymbolResultsToolWindow _Control;
			private readonly IWritableValueSource<SymbolResultsToolWindowPreferences> _Preferences;
			private readonly IGenericIDEWithGUI _IDE;
            private readonly IIndexingHost _Host;
            private StatusReport _OverlayStatus;
			/// <summary>
			/// Exists only while the host has an active indexing operation; it is disposed and
			/// possibly recreated on each change of that operation.
			/// </summary>
			private VisibilityBasedTimer _UpdateTimer;
			private string _FallbackText;
            private ISearchProvider _PresentedSearch;
            /// <summary>
            /// Name of the last search whose results were applied; used as the set name when the
            /// tree is exported.
            /// </summary>
            private string _SymbolSetName;
            private bool _CanExportTree;
            private IncrementalNodeAddingContext _IncrementalContext;

            /// <summary>
            /// Builds one check box per reference kind seen in the current results and tells the
            /// tree which result nodes pass; kinds are added on demand as results arrive and all
            /// are dropped by Reset.
            /// </summary>
            public class ReferenceKindFilters : ObservableBase, IFilterable<SymbolRelatedNodeBase>
            {
                public ObservableCollection<KindBasedFilter> Filters { get; } = new ObservableCollection<KindBasedFilter>();
                public bool ShowAllNodes => _ShowAllNodes;
                private bool _ShowAllNodes = true;
                public event EventHandler FilterChanged;
                readonly Dictionary<ReferenceKindInfo, KindBasedFilter> _Map = new Dictionary<ReferenceKindInfo, KindBasedFilter>();

                internal void OnFiltersChanged()
                {
                    // True only when no filter is unchecked, which includes an empty list; e.g.
                    // three kinds with one unchecked give false.
                    bool showAllNodes = !Filters.Any(f => !f.IsChecked);
                    _ShowAllNodes = showAllNodes;
                        // Raised after every recompute, even when ShowAllNodes did not change.
                        FilterChanged?.Invoke(this, EventArgs.Empty);
                }

                /// <summary>
                /// Called for each new presentation; clearing the map along with the list keeps
                /// exactly one filter per kind, and the event reports that all filters are gone.
                /// </summary>
                public void Reset()
                {
                    Filters.Clear();
                    _Map.Clear();
                    OnFiltersChanged();
                }

                /// <summary>
                /// Returns null for a null kind, so such results have no filter and count as
                /// checked in ApplyTypeFilter; otherwise the first request for a kind creates its
                /// filter (checked by default), lists it and raises FilterChanged, and later
                /// requests return the same instance.
                /// </summary>
                public KindBasedFilter ProvideFilter(ReferenceKindInfo kind)
                {
                    if (kind == null)
                        return null;

                    if(!_Map.TryGetValue(kind, out var result))
                    {
                        result = new KindBasedFilter(kind, this);
                        _Map[kind] = result;
                        Filters.Add(result);
                        OnFiltersChanged();
                    }
                    return result;
                }

                /// <summary>
                /// Only QuoteNode results depend on the check boxes; grouping nodes always get a
                /// fixed Build result.
                /// </summary>
                public FilterResult ApplyFilterToNode(SymbolRelatedNodeBase node)
                {
                    if (node is QuoteNode qn)
                        return qn.ApplyTypeFilter();
                    return FilterResult.Create(ProgressPhase.Build);
                }

                /// <summary>
                /// One check box; its labels and icon come straight from the reference kind it was
                /// created for.
                /// </summary>
                public class KindBasedFilter : ObservableBase
                {
                    private readonly ReferenceKindInfo _Kind;
                    private readonly ReferenceKindFilters _Owner;
                    public string FilterLabel => _Kind.ElementTypePluralName;
                    public string ItemText => _Kind.Header;

                    public object Icon => _Kind.Icon;
                    public bool IsChecked
                    {
                        get { return _IsChecked; }
                        set
                        {
                            // Assigning the current value does nothing; a real change notifies the
                            // binding first and then makes the owner recompute ShowAllNodes and
                            // raise FilterChanged.
                            if (_IsChecked == value)
                                return;
                            _IsChecked = value;
                            OnPropertyChanged(nameof(IsChecked));
                            _Owner.OnFiltersChanged();
                        }
                    }

                    private bool _IsChecked = true;

                    public KindBasedFilter(ReferenceKindInfo kind, ReferenceKindFilters owner)
                    {
                        _Kind = kind;
                        _Owner = owner;
                    }
                }
            }

            /// <summary>
            /// Widths of the result columns; LastEdited and AccessKind notify on change so the view
            /// picks up new widths, while File and Location are plain properties with fixed
            /// defaults.
            /// </summary>
            public class ColumnWidthCollection : ObservableBase
            {
                private double _LastEdited;
                public double LastEdited
                {
                    get { return _LastEdited; }
                    set
                    {
                        if (_LastEdited == value)
                            return;
                        _LastEdited = value;
                        OnPropertyChanged(nameof(LastEdited));
                    }

                }
                public double File { get; set; } = 120;
                public double Location { get; set; } = 60;
                private double _AccessKind;

                public double AccessKind
                {
                    get { return _AccessKind; }
                    set
                    {
                        if (_AccessKind == value)
                            return;
                        _AccessKind = value;
                        OnPropertyChanged(nameof(AccessKind));
                    }
                }

                public void SetFromFlags(ResultCategory flags)
                {
                    // Each optional column gets a width only if the search asks for its data, else
                    // 0; e.g. flags with QueryLastEditIfNecessary but without ComputeAccessKind
                    // give LastEdited 120 and AccessKind 0.
                    LastEdited = (flags & ResultCategory.QueryLastEditIfNecessary) != 0 ? 120 : 0;
                    AccessKind = (flags & ResultCategory.ComputeAccessKind) != 0 ? 80 : 0;
                }
            }

            /// <summary>
            /// Order matters: the kind filter is attached before any node exists, and _Control is
            /// created before the initial status call below, because that call may start a timer
            /// bound to the control.
            /// </summary>
            public ModelImpl(IGenericIDEWithGUI ide, ServiceContainer node, IIndexingHost host)
            {
                SystematicNode = node;
                Tree.AddFilter(ReferenceKinds);
                _Host = host;
                _Control = new SymbolResultsToolWindow(this);
                _IDE = ide;
                // SortMode, ShowQuotesInsteadOfSymbolNames and GoToBestResult are all read from
                // this chunk's Current value.
                _Preferences = ((IChunkFactory)_IDE.IDE.Services).CreateChunk<SymbolResultsToolWindowPreferences>();
                host.ActiveIndexingOperationChanged += Publisher_ActiveIndexingOperationChanged;
                // Running the handler once by hand sets the status fields and starts the timer if
                // an operation is already active when the model is created.
                Publisher_ActiveIndexingOperationChanged(null, null);
            }

            private void Publisher_ActiveIndexingOperationChanged(object sender, EventArgs e)
            {
                UpdateStatus();
                // The old timer is disposed before a new one may be created, so at most one
                // periodic UpdateStatus runs, and none once no operation is active.
                ActionDisposable.DisposeAndClear(ref _UpdateTimer);
                if(_Host.ActiveIndexingOperation != null)
                    _UpdateTimer = VisibilityBasedTimer.Set(_Control, 500, UpdateStatus);
            }

            /// <summary>
            /// Common base of result and group nodes; the text properties are what the result
            /// columns display, and DoUpdateText lets a node recompute them when display
            /// preferences change.
            /// </summary>
            public abstract class SymbolRelatedNodeBase : ScopedRegistry<SymbolRelatedNodeBase>
            {
                public abstract void GoTo(IGenericIDEWithGUI ide);

				public SymbolRelatedNodeBase(string name) : base(name)
				{
				}

                public string LastEditedText { get; protected set; }
                public string FileText { get; protected set; }
                public string LocationText { get; protected set; }
                public virtual string LineNumberText => null;
                public object Icon { get; protected set; }
                protected virtual void DoUpdateText()
                { }

                public virtual string ReferenceKind => null;
                /// <summary>
                /// Refreshes this node first and then every descendant, depth first.
                /// </summary>
                public void UpdateTextRecursively()
                {
                    DoUpdateText();
                    foreach (var v in Children)
                        v.UpdateTextRecursively();
                }                
            }

            /// <summary>
            /// Leaf node for one search result; it keeps the result, its reference-kind filter
            /// (null when the result carries no kind) and the quote captured once at construction.
            /// </summary>
            public class QuoteNode : SymbolRelatedNodeBase
            {
                private readonly ModelImpl _Model;
                public readonly ISearchResult InnerNode;
                private readonly ReferenceKindFilters.KindBasedFilter _KindFilter;
                private readonly ColoredTextBlockCollection _NormalBlocks;
                /// <summary>
                /// The base name is computed from the model's current preference before any field
                /// here is set; DoUpdateText recomputes it later.
                /// </summary>
                public QuoteNode(ModelImpl model, ISearchResult rec, ReferenceKindFilters.KindBasedFilter kindFilter) : base(model.ComputeQuoteName(rec))
                {
                    Icon = rec.IconType;
					_Model = model;
					InnerNode = rec;
                    _KindFilter = kindFilter;
                    _NormalBlocks = InnerNode.GetQuote();
                    // FileText holds only the file name; sorting uses the full path instead.
                    FileText = rec.Document.Path.FileName;
                    LocationText = rec.Location.OneBasedText;

				}

                /// <summary>
                /// Null when the result had no kind filter; StringComparer orders null before any
                /// string, so such results come first in ReferenceKind sorting.
                /// </summary>
                public override string ReferenceKind => _KindFilter?.ItemText;

                /// <summary>
                /// Raising HighlightBlocks here matters because its getter depends on ShowQuotes,
                /// which has just changed.
                /// </summary>
                protected override void DoUpdateText()
                {
                    Name = _Model.ComputeQuoteName(InnerNode);
                    OnPropertyChanged(nameof(HighlightBlocks));
                }

                public override ColoredTextBlockCollection HighlightBlocks
                {
                    get
                    {
                        // Shows the target symbol's name only when quotes are off in the
                        // preferences and the presentation does not force them; a result without a
                        // target always falls back to its quote. E.g. a search without
                        // GroupByDocument sets AlwaysShowQuotes, so quotes show whatever
                        // ShowQuotes says.
                        if (!_Model.ShowQuotes && !_Model._AlwaysShowQuotes)
                        {
                            var target = InnerNode.Target;
                            if (target != null)
                                return ColoredTextBlockCollection.MakeSimple(target.GetName(default(NameFormat)));
                        }
                        return _NormalBlocks;
                    }
                }

                public override void GoTo(IGenericIDEWithGUI ide)
                {
                    // Opens the result's document at its stored line and character offset.
                    ide.OpenFile(InnerNode.Document.Path, InnerNode.Location.Line, InnerNode.Location.CharOffset, null, false);
                }

                public FilterResult ApplyTypeFilter()
                {
                    // Start keeps the node and Connect removes it, based on its kind's check box.
                    return FilterResult.Create((_KindFilter?.IsChecked ?? true) ? ProgressPhase.Start : ProgressPhase.Connect);
                }
            }

            private int CompareQuoteNodes(SymbolRelatedNodeBase x, SymbolRelatedNodeBase y)
            {
                if (x is QuoteNode qnx && y is QuoteNode qny)
                {
                    if (_Preferences.Current.SortMode == ResultSortMode.ReferenceKind)
                    {
                        int compareKind = StringComparer.OrdinalIgnoreCase.Compare(qnx.ReferenceKind, qny.ReferenceKind);
                        if (compareKind != 0)
                            return InvertSortResultIfNeeded(compareKind);
                    }

                    int compareFiles = StringComparer.OrdinalIgnoreCase.Compare(qnx.InnerNode.Document.Path.FullPath, qny.InnerNode.Document.Path.FullPath);
                    if (compareFiles != 0)
                        return InvertSortResultIfNeeded(compareFiles);

                    var locx = qnx.InnerNode.Location;
                    var locy = qny.InnerNode.Location;
                    int compareCoords = locx.Line.CompareTo(locy.Line);
                    if (compareCoords != 0)
                        return InvertSortResultIfNeeded(compareCoords);
                    return InvertSortResultIfNeeded(locx.CharOffset.CompareTo(locy.CharOffset));
                }

                // Pairs that are not two QuoteNodes, such as group nodes, fall back to a
                // case-insensitive name comparison.
                return InvertSortResultIfNeeded(StringComparer.OrdinalIgnoreCase.Compare(x.Name, y.Name));
            }

            /// <summary>
            /// Attached to Tree in the constructor, so its check boxes decide which result nodes
            /// are shown.
            /// </summary>
            public ReferenceKindFilters ReferenceKinds { get; } = new ReferenceKindFilters();

            public bool CanExportTree
            {
                get { return _CanExportTree; }
                private set
                {
                    if (_CanExportTree == value)
                        return;
                    _CanExportTree = value;
                    OnPropertyChanged(nameof(CanExportTree));
                }
            }

            /// <summary>
            /// Applied at the end of every comparison so one flag reverses the whole order;
            /// CycleSortMode sets and clears it.
            /// </summary>
            private int InvertSortResultIfNeeded(int result)
            {
                if (!_InvertSortOrder) 
                    return result;
                return -result;
            }

            /// <summary>
            /// Replaced by the presented search's name; the setter raises no property change, so
            /// consumers learn of it through TitleChanged.
            /// </summary>
            public string Name { get; private set; } = "References";

            public ColumnWidthCollection ColumnWidths { get; } = new ColumnWidthCollection();

            public bool AlwaysShowQuotes
            {
                get { return _AlwaysShowQuotes; }
                private set
                {
                    // Unlike CanExportTree this notifies even when the value is unchanged.
                    _AlwaysShowQuotes = value;
                    OnPropertyChanged(nameof(AlwaysShowQuotes));
                }
            }

            public NodeGroupingMode GroupingMode
            {
                get { return _GroupingMode; }
                set
                {
                    _GroupingMode = value;
                    OnPropertyChanged(nameof(GroupingMode));
                    // Rebuilds the current presentation with setGroupingMode false, so the user's
                    // choice is not overwritten by the default the search flags would pick.
                    if (_PresentedSearch != null)
                        PresentOperation(_PresentedSearch, setGroupingMode: false);
                }
            }

            /// <summary>
            /// Top-level group for all results from one document, named by its full path; it also
            /// carries the document's last-edit time for the column and for Timestamp sorting.
            /// </summary>
            public class DocumentGroupingNode : SymbolRelatedNodeBase
            {
                public DocumentGroupingNode(ModelImpl modelImpl, IDocumentSource3 document) : base(document.Path.FullPath)
                {
                    Icon = GeneralizedSymbolType.TextFile;
                    Document = document;
                    LastEditedText = Formatting2.FormatTimeAgo(document.LastEdited);
                }

                public override ColoredTextBlockCollection HighlightBlocks => base.HighlightBlocks;
                public IDocumentSource3 Document { get; }

                /// <summary>
                /// Forwards to the first result child in the current order; with no result children
                /// it does nothing.
                /// </summary>
                public override void GoTo(IGenericIDEWithGUI ide)
                {
                    Children.OfType<QuoteNode>().FirstOrDefault()?.GoTo(ide);
                }
            }

            /// <summary>
            /// Top-level group for all results whose target is the same symbol, named by the
            /// symbol's display name.
            /// </summary>
            public class SymbolGroupingNode : SymbolRelatedNodeBase
            {
                public SymbolGroupingNode(ModelImpl modelImpl, IResultDetails symbol) : base(symbol.GetName(default(NameFormat)))
                {
                    Icon = symbol.Icon;
                }

                public override ColoredTextBlockCollection HighlightBlocks => base.HighlightBlocks;

                public override void GoTo(IGenericIDEWithGUI ide)
                {
                    Children.OfType<QuoteNode>().FirstOrDefault()?.GoTo(ide);
                }
            }

            /// <summary>
            /// Orders the top level. Without grouping the top level holds results, so the result
            /// order applies. Two document groups sort by path, or by edit time in Timestamp mode;
            /// a document group always sorts after any other node, and this rule is not inverted.
            /// Remaining pairs, such as symbol groups, compare by exact ordinal name.
            /// </summary>
            int CompareTopLevelNodes(SymbolRelatedNodeBase x, SymbolRelatedNodeBase y)
            {
                if (_GroupingMode == NodeGroupingMode.None)
                    return CompareQuoteNodes(x, y);

                if (x is DocumentGroupingNode dnx && y is DocumentGroupingNode dny)
                {
                    // The comparison is negated so a later edit comes first; inversion then puts
                    // the oldest first.
                    if (_Preferences.Current.SortMode == ResultSortMode.Timestamp)
                        return InvertSortResultIfNeeded(-dnx.Document.LastEdited.CompareTo(dny.Document.LastEdited));

                    return InvertSortResultIfNeeded(StringComparer.OrdinalIgnoreCase.Compare(dnx.Document.Path.FullPath, dny.Document.Path.FullPath));
                }
                if (x is DocumentGroupingNode)
                    return 1;
                if (y is DocumentGroupingNode)
                    return -1;

                return InvertSortResultIfNeeded(StringComparer.Ordinal.Compare(x.Name, y.Name));
            }

            public bool ShowQuotes
            {
                get { return _Preferences.Current.ShowQuotesInsteadOfSymbolNames; }
                set
                {
                    // After writing the preference and calling Fetch on the source, the whole tree
                    // re-runs DoUpdateText so names and highlight blocks switch between quotes and
                    // symbol names without a new search.
                    _Preferences.Current.ShowQuotesInsteadOfSymbolNames = value;
                    _Preferences.Fetch();
                    OnPropertyChanged(nameof(ShowQuotes));
                    foreach (var node in Tree.Nodes)
                        node.UpdateTextRecursively();
                }
            }

            public NodeFilterManager<SymbolRelatedNodeBase> Tree { get; } = new NodeFilterManager<SymbolRelatedNodeBase>(  true);
            public event EventHandler TitleChanged;
            public event EventHandler RequestActivation;
            public event EventHandler RequestClose;

            /// <summary>
            /// The target symbol's name unless the preference asks for quotes or there is no
            /// target, then the quote's text, or null when the result has no quote. It ignores
            /// AlwaysShowQuotes, which only affects HighlightBlocks.
            /// </summary>
            private string ComputeQuoteName(ISearchResult rec)
            {
                if (!_Preferences.Current.ShowQuotesInsteadOfSymbolNames)
                {
                    var target = rec.Target;
                    if (target != null)
                        return target.GetName(default(NameFormat));
                }
                return rec.GetQuote()?.ToString();
            }

            public object Icon => PortableToolWindowType.SymbolResults;
            public object Control => _Control;
            /// <summary>
            /// Both status properties read the host's active operation, which need not be the
            /// presented search; ExtendedStatus has a value only when that operation implements
            /// IRemoteSource.
            /// </summary>
            public StatusReport SearchStatus => _Host.ActiveIndexingOperation?.Status;
            public EndpointInfo ExtendedStatus => (_Host.ActiveIndexingOperation as IRemoteSource)?.Endpoint;

            public StatusReport OverlayStatus
            {
                get { return _OverlayStatus; }
                set
                {
                    _OverlayStatus = value;
                    OnPropertyChanged(nameof(OverlayStatus));
                }
            }

            public string FallbackText
            {
                get { return _FallbackText; }
                private set
                {
                    _FallbackText = value;
                    OnPropertyChanged(nameof(FallbackText));
                }
            }

            public void Dispose()
            {
            }

            public void OnFocusStateChanged(FocusState newState)
            {
            }

            public void GoToSelectedItem()
            {
                Tree.SelectedNode?.GoTo(_IDE);
            }
            /// <summary>
            /// Switches the window to a search: clears the tree, fallback text and filters, takes
            /// column widths and display defaults from the search flags, then either waits for
            /// Finished or applies results at once. A null search leaves the current presentation
            /// untouched.
            /// </summary>
            public void PresentOperation(ISearchProvider search, bool setGroupingMode = true)
            {
                if (search == null)
                    return;

                _PresentedSearch = search;
                // Export stays off until ApplyResults has seen the new search's flags.
                CanExportTree = false;

                Tree.Nodes.Clear();
                FallbackText = null;
                PortableTimer activationTimer = null;
                // A fresh context per presentation keeps grouping nodes and the fetched count in
                // step with the cleared Tree.Nodes.
                _IncrementalContext = new IncrementalNodeAddingContext();
                ReferenceKinds.Reset();

                ColumnWidths.SetFromFlags(search.SortFlags);
                // Document-grouped searches show symbol names when the preference allows; other
                // searches always show quotes and group by symbol by default.
                if ((search.SortFlags & ResultCategory.GroupByDocument) != 0)
                {
                    AlwaysShowQuotes = false;
                    if (setGroupingMode)
                        _GroupingMode = NodeGroupingMode.ByDocument;
                }
                else
                {
                    AlwaysShowQuotes = true;
                    if (setGroupingMode)
                        _GroupingMode = NodeGroupingMode.BySymbol;
                }

                // When called from the GroupingMode setter the field is left alone and that setter
                // has already raised the notification.
                if (setGroupingMode)
                    OnPropertyChanged(nameof(GroupingMode));

                // One-shot timer: after 1000 it asks for activation only if this search is still
                // presented and still running, then stops itself; errors inside the tick are
                // swallowed.
                activationTimer = new PortableTimer(1000, (s, e) =>
                {
                    try
                    {
                        if (ReferenceEquals(_PresentedSearch, search) && search.IsInProgress)
                            RequestActivation?.Invoke(this, EventArgs.Empty);
                        activationTimer.Stop();
                    }
                    catch
                    {
                    }
                }, true);

                Name = search.Name;
                TitleChanged?.Invoke(this, EventArgs.Empty);
                // A running search gets its results only through Operation_Finished; a finished
                // one is applied now.
                if (search.IsInProgress)
                    search.Finished += Operation_Finished;
                else
                    ApplyResults(true);
            }

            private void Operation_Finished(object sender, EventArgs e)
            {
                try
                {
                    if (sender != _PresentedSearch)  // Ignore obsolete presentations
                        return;
                    // Unsubscribed before applying, so this search delivers its results once.
                    _PresentedSearch.Finished -= Operation_Finished;
                    ApplyResults(true);
                }
                catch
                {
                }
            }

            public IGenericIDEWithGUI IDE => _IDE;

            public DocumentHost SystematicNode { get; }

            NodeGroupingMode _GroupingMode;
            private bool _AlwaysShowQuotes, _InvertSortOrder;

            /// <summary>
            /// Adds a node for every new record, grouped as GroupingMode says, sorts the top level,
            /// then sets status text, export availability and whether to activate the window or
            /// open a result.
            /// </summary>
            private void ApplyResults(bool isFinal)
            {
                // Works on a snapshot of the presented search.
                var pr = _PresentedSearch;
                if (pr == null)
                    return;

                UpdateStatus();

                // The context's counter is passed by reference and starts at zero in a fresh
                // context; a null list is treated as empty below.
                var newRecords = pr.GetAccumulatedReferences(ref _IncrementalContext.FetchedResultCount);

                // Refresh is suspended while nodes are added and sorted.
                using (Tree.SuspendRefresh(false))
                {
                    foreach (var rec in DataExtensions.EnsureNotNull(newRecords))
                    {
                        ReferenceKindFilters.KindBasedFilter kindFilter = null;
                        // Results without a kind get no filter and stay visible whatever is
                        // checked.
                        if (rec is KindedReference w)
                            kindFilter = ReferenceKinds.ProvideFilter(w.ReferenceKind);

                        SymbolRelatedNodeBase parent = null;
                        // Group nodes are created and added to Tree.Nodes by the context the first
                        // time a document or symbol is seen; with None the result itself goes to
                        // the top level.
                        if (GroupingMode == NodeGroupingMode.ByDocument)
                            parent = _IncrementalContext.ProvideDocumentNode(rec.Document, this);
                        else if (GroupingMode == NodeGroupingMode.BySymbol)
                            parent = _IncrementalContext.ProvideSymbolNode(rec.Target, this);

                        var newNode = new QuoteNode(this, rec, kindFilter);
                        if (parent != null)
                            parent.ChildNodes.Add(newNode);
                        else
                            Tree.Nodes.Add(newNode);
                    }

                    // Only the top level is sorted here; children keep insertion order until
                    // CycleSortMode sorts them.
                    Tree.Nodes.Sort(CompareTopLevelNodes);
                }

                _SymbolSetName = pr.Name;

                // An overlay status clears the fallback; otherwise an empty tree shows the search
                // name with a no-results note, e.g. a search named Find gives "Find: no results.",
                // and a non-empty tree leaves FallbackText as it is.
                if (OverlayStatus != null)
                    FallbackText = null;
                else if (Tree.Nodes.Count == 0)
                    FallbackText = pr.Name + ": no results.";

                CanExportTree = (pr.SortFlags & ResultCategory.ShowInSymbolTreeView) != 0;

                // Counts only the QuoteNodes among the tree's highlightable descendants, so group
                // nodes never count as results.
                QuoteNode[] nodes = isFinal ? TreeNodeExtensions.HighlightableDescendants<SymbolRelatedNodeBase, CacheScope>(Tree.Nodes).OfType<QuoteNode>().ToArray() : null;
                // No results, or a non-final call, always requests activation.
                if (nodes != null && nodes.Length > 0)
                {
                    // Several results request activation; a single result is opened instead when
                    // the search requires visual output or asks to open a single reference, and
                    // with GoToBestResult a search asking to open a single reference opens
                    // nodes[0] even among many. A single result with neither flag neither
                    // activates nor opens anything.
                    bool singleResult = nodes.Length == 1;
                    if (!singleResult)
                        RequestActivation?.Invoke(this, EventArgs.Empty);
                    if (singleResult && (pr.SortFlags & (ResultCategory.VisualOutputRequired | ResultCategory.OpenSingleReferenceOnFinish)) != 0)
                        nodes[0].GoTo(_IDE);
                    else if (_Preferences.Current.GoToBestResult && (pr.SortFlags & ResultCategory.OpenSingleReferenceOnFinish) != 0)
                        nodes[0].GoTo(_IDE);
                }
                else
                    RequestActivation?.Invoke(this, EventArgs.Empty);

                OnPropertyChanged(nameof(SearchStatus));
            }

            /// <summary>
            /// Per-presentation lookup of the group nodes already created, so each document or
            /// symbol gets one group however many results arrive; a new instance is made for every
            /// PresentOperation.
            /// </summary>
            private class IncrementalNodeAddingContext
            {
                private readonly Dictionary<DocumentPath, DocumentGroupingNode> _NodesByFullPath = new Dictionary<DocumentPath, DocumentGroupingNode>();
                private readonly Dictionary<IResultDetails, SymbolGroupingNode> _NodesBySymbol = new Dictionary<IResultDetails, SymbolGroupingNode>();
                /// <summary>
                /// Single group for results without a target, created on first need.
                /// </summary>
                private SymbolGroupingNode _DummySymbol;

                private class DummySymbolNode : IResultDetails
                {
                    public System.Enum Icon => null;

                    public string GetName(NameFormat format) => "<no symbol>";
                }

                /// <summary>
                /// Keyed by document path, so two document objects with the same path share one
                /// group; a new group joins the tree's top level right away.
                /// </summary>
                public DocumentGroupingNode ProvideDocumentNode(IDocumentSource3 doc, ModelImpl model)
                {
                    if(!_NodesByFullPath.TryGetValue(doc.Path, out var node))
                    {
                        node = new DocumentGroupingNode(model, doc);
                        _NodesByFullPath[doc.Path] = node;
                        model.Tree.Nodes.Add(node);
                    }
                    return node;
                }

                /// <summary>
                /// Passed by reference to the search provider in ApplyResults; starts at zero for
                /// each context.
                /// </summary>
                public int FetchedResultCount;

                public SymbolRelatedNodeBase ProvideSymbolNode(IResultDetails symbol, ModelImpl model)
                {
                    if (symbol == null)
                    {
                        if (_DummySymbol == null)
                        {
                            _DummySymbol = new SymbolGroupingNode(model, new DummySymbolNode());
                            model.Tree.Nodes.Add(_DummySymbol);
                        }
                        return _DummySymbol;
                    }

                    if (!_NodesBySymbol.TryGetValue(symbol, out var node))
                    {
                        node = new SymbolGroupingNode(model, symbol);
                        _NodesBySymbol[symbol] = node;
                        model.Tree.Nodes.Add(node);
                    }
                    return node;
                }
            }

            /// <summary>
            /// OverlayStatus comes from the presented search, while the two notified properties
            /// read the host's active operation.
            /// </summary>
            private void UpdateStatus()
            {
                OnPropertyChanged(nameof(SearchStatus));
                OverlayStatus = _PresentedSearch?.Status;
                OnPropertyChanged(nameof(ExtendedStatus));
            }

            /// <summary>
            /// Does nothing when no indexing operation is active; it cancels the host's active
            /// operation, which need not be the presented search.
            /// </summary>
            public void CancelActiveOperation()
            {
                _Host.ActiveIndexingOperation?.Cancel(0);
            }

            /// <summary>
            /// A header with no binding expression alternates between SymbolName and SymbolType;
            /// kind, last-edit and file or location headers select their own modes, and any other
            /// header is ignored.
            /// </summary>
            public void CycleSortMode(string bindingExpression)
            {
                var currentSortMode = _Preferences.Current.SortMode;
                if (bindingExpression == null)
                {
                    if (currentSortMode == ResultSortMode.SymbolName)
                        currentSortMode = ResultSortMode.SymbolType;
                    else
                        currentSortMode = ResultSortMode.SymbolName;
                }
                else if (bindingExpression == nameof(QuoteNode.ReferenceKind))
                    currentSortMode = ResultSortMode.ReferenceKind;
                else if (bindingExpression == nameof(QuoteNode.LastEditedText))
                    currentSortMode = ResultSortMode.Timestamp;
                else if (bindingExpression == nameof(QuoteNode.LocationText) || bindingExpression == nameof(QuoteNode.FileText))
                    currentSortMode = ResultSortMode.Location;
                else
                    return;

                // Clicking the header of the current mode again reverses the order, and any mode
                // change starts unreversed; e.g. from another mode, two clicks on File give
                // Location in normal then reversed order, while clicks on the name header switch
                // modes each time and so never reverse.
                if(_Preferences.Current.SortMode == currentSortMode)
                    _InvertSortOrder = !_InvertSortOrder;
                else
                    _InvertSortOrder = false;

                _Preferences.Current.SortMode = currentSortMode;
                _Preferences.Fetch();
                // Re-sorts the top level and one level of children, which in grouped views are the
                // results.
                using (Tree.SuspendRefresh(false))
                {
                    Tree.Nodes.Sort(CompareTopLevelNodes);
                    foreach (var v in Tree.Nodes)
                        v.ChildNodes.Sort(CompareQuoteNodes);
                }
            }

            /// <summary>
            /// Publishes the result targets of the tree's highlightable QuoteNodes to the host
            /// under the name of the last applied search; does nothing unless that search allowed
            /// export.
            /// </summary>
            public void ExportSymbolTree()
            {
                if (!_CanExportTree)
                    return;

                var ourSymbols = DataExtensions.ArraySelect(TreeNodeExtensions.HighlightableDescendants<SymbolRelatedNodeBase, CacheScope>(Tree.Nodes).OfType<QuoteNode>(), n => n.InnerNode);
                _Host?.PublishNamedSymbolSet(_SymbolSetName, ourSymbols);
            }
        }
    }
}
