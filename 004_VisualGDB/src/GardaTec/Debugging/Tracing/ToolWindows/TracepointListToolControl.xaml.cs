/*
 * A WPF tool window that lists tracepoints as a tree grid and relays user actions to a nested view
 * model. The control's event handlers forward clicks, keys, header clicks and drag-and-drop to
 * ModelImpl or to its CodedTracepointNodeCollection, and report exceptions through the GUI
 * service. ModelImpl subscribes to the tracepoint source, the tracing view, preferences and
 * workspace preferences, and rebuilds the node tree from the current source. Rebuilds are deferred
 * while the control is hidden. A periodic timer and the set of on-screen nodes limit refresh work
 * to the rows being shown. Dispose detaches every subscription made in the constructor.
 */
using Dravidor;
using MeldeTia.Tools;
using Dravidor.GUI.Portable;
using Dravidor.GUI.Portable.Abstractions;
using Dravidor.GUI.Portable.Controls.HyperGrid;
using Dravidor.GUI.Portable.Controls.Trees;
using Dravidor.GUI.Portable.Dialogs;
using Dravidor.GUI.Portable.Services;
using Dravidor.GUI.Portable.Tools;
using Dravidor.ObjectSystem;
using Dravidor.ObjectSystem.Keyboard;
using GardaTec.Controls;
using GardaTec.Debugging.Tracing.ToolWindows.Models;
using ZalmeZa.Debugging;
using ZalmeZa.Debugging.Tracing;
using VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend.Session;
using ZalmeZa.FileFormats.TraceFiles;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Linq;

namespace GardaTec.Debugging.Tracing.ToolWindows
{
    /// <summary>
    /// Interaction logic for TracepointListToolControl.xaml
    /// </summary>
    public partial class TracepointListToolControl : UserControl
    {
        public TracepointListToolControl(ModelImpl model)
        {
            // Model is assigned before InitializeComponent so that bindings created while the XAML
            // loads can already read it.
            Model = model;
            InitializeComponent();
        }

        public ModelImpl Model { get; }

        /// <summary>
        /// A double-click navigates to the source location of the selected tracepoint. Any
        /// exception is shown to the user instead of escaping the WPF event handler.
        /// </summary>
        private void HyperTreeGridBox_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            try
            {
                Model.GoToSelectedTracepoint();
            }
            catch (Exception ex)
            {
                PortableGUIService.ReportException(this, ex);
            }
        }

        private void RescanTracepoints_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Model.RequestRescan();
            }
            catch (Exception ex)
            {
                PortableGUIService.ReportException(this, ex);
            }
        }

        /// <summary>
        /// After each layout pass, the rows actually presented are passed to the model's tracker.
        /// The timer tick and the selection updates then touch only these nodes instead of the
        /// whole tree.
        /// </summary>
        private void HyperTreeGridBox_LayoutPassCompleted(object sender, HyperListBox.LayoutPassCompletedEventArgs e)
		{
            try
            {
                Model.OnItemsPresented(e.PresentedItems.OfType<TracepointNodeBase>().ToArray());
            }
            catch
            {
            }
		}

        /// <summary>
        /// Shortcuts run only when something is selected and keyboard focus is not in a text box,
        /// so typing in an editor inside the grid is not taken as a command. Delete removes nodes,
        /// Space toggles enabled, X flags or unflags the selection for a move, and V moves flagged
        /// nodes under the single SelectedNode. IsHandled stops the grid from processing the key
        /// again.
        /// </summary>
        private void HyperTreeGridBox_PreviewItemKeyDown(object sender, HyperListBox.PreviewItemKeyDownArgs e)
        {
            try
            {
                if (Model.Tree.SelectedNodes?.Length > 0 && !GUITools.IsFocusedOnTextBox(this))
                {
                    if (e.Shortcut.Code == PortableKeyCode.Delete)
                    {
                        Model.Collection.Modify(CodedTracepointNodeCollection.TracepointOperation.Delete, Model.Tree.SelectedNodes);
                        e.IsHandled = true;
                    }
                    else if (e.Shortcut.Code == PortableKeyCode.Space)
                    {
                        Model.Collection.Modify(CodedTracepointNodeCollection.TracepointOperation.ToggleEnabled, Model.Tree.SelectedNodes);
                        e.IsHandled = true;
                    }
                    else if (e.Shortcut.Code == PortableKeyCode.X)
                    {
                        Model.Collection.ToggleNodesFlaggedForMove(Model.Tree.SelectedNodes);
                        e.IsHandled = true;
                    }
                    else if (e.Shortcut.Code == PortableKeyCode.V)
                    {
                        Model.Collection.MoveFlaggedNodes(Model.Tree.SelectedNode);
                        e.IsHandled = true;
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// The toolbar delete passes no node list, so ModifyTracepoints falls back to the tree's
        /// current selection.
        /// </summary>
        private void DeleteTracepoints_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Model.ModifyTracepoints(CodedTracepointNodeCollection.TracepointOperation.Delete);
            }
            catch (Exception ex)
            {
                PortableGUIService.ReportException(this, ex);
            }
        }

        private void ToggleEnabled_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Model.ModifyTracepoints(CodedTracepointNodeCollection.TracepointOperation.ToggleEnabled);
            }
            catch (Exception ex)
            {
                PortableGUIService.ReportException(this, ex);
            }
        }

        private void AddTracepoint_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Model.AddNewTracepoint();
            }
            catch (Exception ex)
            {
                PortableGUIService.ReportException(this, ex);
            }
        }

        private void ToggleHideEvents_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Model.ToggleHideEvents();
            }
            catch (Exception ex)
            {
                PortableGUIService.ReportException(this, ex);
            }
        }

		/// <summary>
		/// Maps a grid column sort key to the collection's sort mode. Count maps to EventCount, and
		/// any key not listed yields null, meaning that column cannot sort.
		/// </summary>
		private static CodedTracepointNodeCollection.TracepointSortMode? TranslateSortMode(CommonColumnSortKey key)
		{
            switch (key)
			{
                case CommonColumnSortKey.Location:
                    return CodedTracepointNodeCollection.TracepointSortMode.Location;
                case CommonColumnSortKey.Timestamp:
                    return CodedTracepointNodeCollection.TracepointSortMode.Timestamp;
                case CommonColumnSortKey.Level:
                    return CodedTracepointNodeCollection.TracepointSortMode.Level;
                case CommonColumnSortKey.Symbol:
                    return CodedTracepointNodeCollection.TracepointSortMode.Symbol;
                case CommonColumnSortKey.Count:
                    return CodedTracepointNodeCollection.TracepointSortMode.EventCount;
                case CommonColumnSortKey.Name:
                    return CodedTracepointNodeCollection.TracepointSortMode.Name;
                default:
                    return null;
            }
        }

        /// <summary>
        /// A null result from TranslateSortMode leaves the current order untouched.
        /// </summary>
        private void HyperTreeGridBox_HeaderClicked(object sender, GridTreeHeaderClickedEventArgs e)
		{
			try
			{
                var sortMode = TranslateSortMode(e.CommonSortKey);
                if (sortMode != null)
                    Model.Collection.SortBy(sortMode.Value);
            }
            catch
            {
            }
        }

        /// <summary>
        /// LocateOnce supplies the GUI service that StepEvent uses for its "no more events" message
        /// box. The exception thrown when no event is selected reaches the user through
        /// ReportException.
        /// </summary>
        private void GoToPreviousEvent_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				Model.StepEvent(PortableGUIService.LocateOnce(this, false), ModelImpl.TraceNavigationType.Previous);
			}
			catch (Exception ex)
			{
				PortableGUIService.ReportException(this, ex);
			}
		}

		private void GoToNextEvent_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				Model.StepEvent(PortableGUIService.LocateOnce(this, false), ModelImpl.TraceNavigationType.Next);
			}
			catch (Exception ex)
			{
				PortableGUIService.ReportException(this, ex);
			}
		}

        private void GoToFirstEvent_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Model.StepEvent(PortableGUIService.LocateOnce(this, false), ModelImpl.TraceNavigationType.First);
            }
            catch (Exception ex)
            {
                PortableGUIService.ReportException(this, ex);
            }
        }

        private void GoToLastEvent_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Model.StepEvent(PortableGUIService.LocateOnce(this, false), ModelImpl.TraceNavigationType.Last);
            }
            catch (Exception ex)
            {
                PortableGUIService.ReportException(this, ex);
            }
        }

        /// <summary>
        /// Dragging is allowed only in folder grouping, because moves change folder membership. The
        /// drag carries the whole selection, or only the pressed node when SelectedNodes is null.
        /// </summary>
        private void HyperTreeGridBox_LocateDraggedItem(object sender, LocateDraggedItemEventArgs e)
		{
			if (e.OriginalItem is TracepointNodeBase node && Model.GroupingMode == ZalmeZa.Debugging.Tracing.TracepointGroupingMode.ByFolder)
			{
				e.DraggedItem = Model.Tree.SelectedNodes ?? new TracepointNodeBase[] {node};
				e.Effects = DragDropEffects.Move;
			}
		}

		/// <summary>
		/// Accepts a drop as a move only when the payload is a tracepoint node array, which is the
		/// form produced by LocateDraggedItem.
		/// </summary>
		private void HyperTreeGridBox_DragEnter(object sender, DragEventArgs e)
		{
			if (e.GetDataPortable<TracepointNodeBase[]>() != null)
				e.SetEffectsPortable(DragDropEffects.Move);
		}

		/// <summary>
		/// Moves the dragged nodes onto the node under the drop point; GetTarget may be null when
		/// nothing typed as a node is there.
		/// </summary>
		private void HyperTreeGridBox_HyperDrop(object sender, HyperListBoxDropEventArgs e)
		{
			if (e.GetData<TracepointNodeBase[]>() is TracepointNodeBase[] nodes)
				try
				{
                    Model.Collection.MoveNodes(nodes, e.GetTarget<TracepointNodeBase>());
				}
                catch (Exception ex)
                {
                    PortableGUIService.ReportException(this, ex);
                }
		}

		private void NewVirtualFolder_Click(object sender, RoutedEventArgs e)
		{
			try
			{
                Model.Collection.CreateNewVirtualFolder();
            }
			catch (Exception ex)
			{
				PortableGUIService.ReportException(this, ex);
			}
		}

		/// <summary>
		/// The expand and collapse buttons differ only in the flag passed to
		/// UpdateExpansionRecursively.
		/// </summary>
		private void ExpandSelected_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				Model.Collection.UpdateExpansionRecursively(true);
			}
			catch (Exception ex)
			{
				PortableGUIService.ReportException(this, ex);
			}
		}

		private void CollapseSelected_Click(object sender, RoutedEventArgs e)
		{
            try
            {
                 Model.Collection.UpdateExpansionRecursively(false);
            }
            catch (Exception ex)
            {
                PortableGUIService.ReportException(this, ex);
            }
        }

        /// <summary>
        /// View model of the tool window. It owns the control, the node collection, the events-only
        /// filter and the refresh timer, and it implements the tool-window contract that exposes
        /// Name and Control.
        /// </summary>
        public class ModelImpl : PromptViewModelBase, IPortableToolWindow, ILineProvider, IDisposable
		{
            /// <summary>
            /// Order matters here. Collection must exist before the filter is added and before the
            /// first OnTracepointSourceChanged call. That first call happens while _IsVisible is
            /// still false, so the rebuild is only flagged as pending. The stored expansion states
            /// loaded afterwards are therefore already in place when the first real rebuild runs.
            /// </summary>
            public ModelImpl(IGenericIDEWithGUI host, DocumentHost parentNode, TracepointSource tracepoints, DebugSessionModel debugger,
                ISimplifiedObservableTraceEventView tracingGUI) : base(parentNode.ResolveVariable("TracepointListToolControl"))
            {
                _Tracepoints = tracepoints;
				_DebuggerGUI = debugger.GUI;
				_Debugger = debugger;
                _TracingGUI = tracingGUI;
                _TracingGUI.SessionChanged += _TracingGUI_SessionChanged;
                _TracingGUI.GUIStateChanged += _TracingGUI_GUIStateChanged;
                _Preferences = ((IChunkFactory)host.IDE.Services).CreateChunk<TracepointPreferences>();
                _Preferences.Changed += OnPreferencesChanged;
                _Control = new TracepointListToolControl(this);
                _Workspace = host.IDE.Solution;
                _GUIService = host.GUIService;
                // The filter holds a back reference to this model so it can read the currently
                // selected trace scope when it evaluates a node.
                _EventsOnlyFilter = new ShowWithEventsOnlyFilter(this);

                Collection = new CodedTracepointNodeCollection(_DebuggerGUI, _GUIService);
				Collection.Tree.AddFilter(_EventsOnlyFilter);

				_PresentedNodesTracker = new SelectionTracker<TracepointNodeBase>(delegate
				{
				});

                // Calls OnTimerTick every 500 ms. The control is passed in as the object the timer
                // watches for visibility.
                _UpdateTimer = new VisibilityBasedTimer(_Control, 500, OnTimerTick);
                _Control.MonitorVisibility(OnVisibilityChanged);

                _Tracepoints.TracepointListUpdated += OnTracepointSourceChanged;
                OnTracepointSourceChanged();
                // The source calls this delegate when it needs a folder prefix for a newly created
                // tracepoint.
                _Tracepoints.SuggestedNewTracepointFilterName = GetFilterPatternForCreatingNewTracepoint;

				// The workspace preferences are present only when the solution supports them;
				// otherwise expansion state is not restored or written back.
				_WorkspacePreferences = (_Workspace as IWorkspaceWithPreferences)?.LoadPreferences<WorkspaceLevelTracingPreferences>();
				if (_WorkspacePreferences != null)
				{
                    _WorkspacePreferences.ItemChanged += OnWorkspacePreferencesEvent;
					Collection.NodeExpansionManager.StoredStates = _WorkspacePreferences.Item?.TracepointNodeState;
				}
				UpdateGUIState();
            }

            /// <summary>
            /// On a value change, the collection's current expansion states are copied into the new
            /// preferences value. When the container reports empty, states are reloaded from its
            /// item and the tree is rebuilt, either now or on the next show.
            /// </summary>
            private void OnWorkspacePreferencesEvent(IEntityContainer<WorkspaceLevelTracingPreferences> sender, ValueEventArgs<WorkspaceLevelTracingPreferences> e)
			{
                if (e is ValueEventArgs<WorkspaceLevelTracingPreferences>.ValueChangedArgs p)
                {
                    p.Value.TracepointNodeState = Collection.NodeExpansionManager.StoredStates;
                }
                else if (e is ValueEventArgs<WorkspaceLevelTracingPreferences>.EmptyEventArgs)
                {
                    Collection.NodeExpansionManager.StoredStates = sender.Item?.TracepointNodeState;
                    RebuildNodesOrDefer();
                }
            }

            /// <summary>
            /// Leaving or entering any state re-enables move confirmation. In Designing there are
            /// no events (HasEvents is false), so the events-only filter is switched off to keep it
            /// from hiding tracepoints.
            /// </summary>
            private void _TracingGUI_GUIStateChanged(ISimplifiedObservableTraceEventView sender, TraceGUIState value)
            {
	            Collection.ConfirmTracepointMoves = true;
				if (value == TraceGUIState.Designing)
					ShowTracepointsWithEventsOnly = false;
	            UpdateGUIState();
            }

			public TraceEventScopeController ScopeController => _TracingGUI.TraceEvents.ScopeController;

            /// <summary>
            /// When a new session starts, its navigator replaces the previous one; a session of
            /// null clears it.
            /// </summary>
            private void _TracingGUI_SessionChanged(object sender, EventArgs e) => Navigator = _TracingGUI.Session?.Navigator;

			/// <summary>
			/// While the events-only filter is on, nodes are checked against the selected scope.
			/// The filter is re-raised only if at least one node's has-events state changed, which
			/// avoids refiltering the tree on every tick. Event count texts are refreshed only for
			/// presented nodes.
			/// </summary>
			private void OnTimerTick()
			{
				if (ShowTracepointsWithEventsOnly)
				{
					var scope = ScopeController.SelectedScope;
					if (Collection.AllTracepointNodes.Any(node => node.CheckForHasEventsChanged(scope)))
						_EventsOnlyFilter.RaiseChangedEvent();
				}

				foreach (var node in _PresentedNodesTracker.Items)
					if (node is TracepointNode codedNode)
						codedNode.RaiseEventCountTextChangedIfNeeded();
			}

			/// <summary>
			/// The setter moves the SelectedEventsChanged subscription from the old navigator to
			/// the new one. It then calls the handler directly, so tracepoint highlighting matches
			/// the new navigator's selection, or is cleared when the value is null.
			/// </summary>
			private ITraceEventNavigator Navigator
			{
				get { return _Navigator; }
				set
				{
					if (_Navigator == value)
						return;

					if (_Navigator != null)
						_Navigator.SelectedEventsChanged -= OnSelectedEventsChanged;

					_Navigator = value;
					if (_Navigator != null)
						_Navigator.SelectedEventsChanged += OnSelectedEventsChanged;

					OnSelectedEventsChanged(null, null);
					OnPropertyChanged(nameof(Navigator));
				}
			}

			/// <summary>
			/// Selected events are mapped to their logical tracepoints, with nulls dropped and
			/// duplicates merged by the HashSet. With no navigator or no selection, the set is
			/// empty, which clears the highlighting. Only presented nodes are told to refresh.
			/// </summary>
			private void OnSelectedEventsChanged(object sender, NavigatorSelectionEventArgs e)
			{
				var events = Navigator?.SelectedEvents?.Select(ev => ev?.Tracepoint?.LogicalTracepoint).Where(c => c != null).ToHashSet() ?? new HashSet<TracepointGroup>();
				Collection.SetSelectedTracepoints(events);

				foreach (var node in _PresentedNodesTracker.Items)
					if (node is TracepointNode codedNode)
						codedNode.NotifySelectionChanged();
			}

			/// <summary>
			/// The collection's state is pushed first, so bindings that react to the two
			/// notifications see a collection already in sync.
			/// </summary>
			void UpdateGUIState()
			{
				Collection.GUIState = GUIState;
				OnPropertyChanged(nameof(GUIState));
				OnPropertyChanged(nameof(HasEvents));
            }

			/// <summary>
			/// Any preference change may alter columns or grouping, so all dependent properties are
			/// re-announced and the tree is rebuilt with the current grouping mode.
			/// </summary>
			private void OnPreferencesChanged(IValueSource<TracepointPreferences> sender, ValueChangedEventArgs<TracepointPreferences> args)
			{
				OnPropertyChanged(nameof(ShowLocationColumn));
                OnPropertyChanged(nameof(ShowSymbolColumn));
                OnPropertyChanged(nameof(ShowLevelColumn));
                OnPropertyChanged(nameof(GroupingMode));
				OnPropertyChanged(nameof(CreateNewTracepointsInSelectedFolder));
				RebuildNodesOrDefer();
			}

			/// <summary>
			/// Each preference setter returns early when the value is unchanged. Otherwise it
			/// writes through Fetch(), calls Reset() and raises its own notification. The rebuild
			/// itself happens when the Changed event reaches OnPreferencesChanged.
			/// </summary>
			public bool ShowLocationColumn
            {
                get => _Preferences.Current.ShowLocationColumn;
                set
                {
                    if (_Preferences.Current.ShowLocationColumn == value)
                        return;
                    _Preferences.Fetch().ShowLocationColumn = value;
                    _Preferences.Reset();
                    OnPropertyChanged(nameof(ShowLocationColumn));
                }
            }

            public bool ShowSymbolColumn
            {
                get => _Preferences.Current.ShowSymbolColumn;
                set
                {
                    if (_Preferences.Current.ShowSymbolColumn == value)
                        return;
                    _Preferences.Fetch().ShowSymbolColumn = value;
                    _Preferences.Reset();
                    OnPropertyChanged(nameof(ShowSymbolColumn));
                }
            }

            public bool ShowLevelColumn
            {
                get => _Preferences.Current.ShowLevelColumn;
                set
                {
                    if (_Preferences.Current.ShowLevelColumn == value)
                        return;
                    _Preferences.Fetch().ShowLevelColumn = value;
                    _Preferences.Reset();
                    OnPropertyChanged(nameof(ShowLevelColumn));
                }
            }

			public bool CreateNewTracepointsInSelectedFolder
			{
				get => _Preferences.Current.CreateNewTracepointsInSelectedFolder;
				set
				{
					if (_Preferences.Current.CreateNewTracepointsInSelectedFolder == value)
						return;
					_Preferences.Fetch().CreateNewTracepointsInSelectedFolder = value;
					_Preferences.Reset();
					OnPropertyChanged(nameof(CreateNewTracepointsInSelectedFolder));
				}
			}

			/// <summary>
			/// With no tracing view, the state is treated as Designing.
			/// </summary>
			public TraceGUIState GUIState => _TracingGUI?.State ?? TraceGUIState.Designing;
			public bool HasEvents => _TracingGUI?.State != TraceGUIState.Designing;
			/// <summary>
			/// A timestamp column is offered only in flat grouping.
			/// </summary>
			public bool ShowTimestampColumn => GroupingMode == TracepointGroupingMode.Flat;

			/// <summary>
			/// A change of grouping also affects ShowTimestampColumn, so both are announced.
			/// </summary>
			public TracepointGroupingMode GroupingMode
            {
                get => _Preferences.Current.GroupingMode;
                set
                {
                    if (_Preferences.Current.GroupingMode == value)
                        return;
                    _Preferences.Fetch().GroupingMode = value;
                    _Preferences.Reset();
					OnPropertyChanged(nameof(GroupingMode));
					OnPropertyChanged(nameof(ShowTimestampColumn));
                }
            }

			/// <summary>
			/// Stored in the filter itself; the filter raises FilterChanged, so the tree refilters
			/// as soon as this flips.
			/// </summary>
			public bool ShowTracepointsWithEventsOnly
            {
				get => _EventsOnlyFilter.IsEnabled;
                set
				{
					if (_EventsOnlyFilter.IsEnabled == value)
						return;
					_EventsOnlyFilter.IsEnabled = value;
	                OnPropertyChanged(nameof(ShowTracepointsWithEventsOnly));
				}
            }

			/// <summary>
			/// Becoming visible also marks the presented-node tracker as selected and performs any
			/// rebuild that was deferred while the window was hidden.
			/// </summary>
			private void OnVisibilityChanged(bool isVisible)
			{
				_IsVisible = isVisible;
				_PresentedNodesTracker.Selected = isVisible;
				if (_IsVisible && _NodeRebuildPending)
					RebuildNodes();
			}

            /// <summary>
            /// Called when the source switches to a different tracepoint list. The ItemListUpdated
            /// handler moves from the old list to the new one, the nodes are rebuilt (or deferred),
            /// and IndexingTaskContainer is re-announced because it is read from the current list.
            /// </summary>
            private void OnTracepointSourceChanged()
			{
				if (_CurrentSource != null)
					_CurrentSource.ItemListUpdated -= OnTracepointsUpdated;
				_CurrentSource = _Tracepoints.TracepointList;
				if (_CurrentSource != null)
					_CurrentSource.ItemListUpdated += OnTracepointsUpdated;
				OnTracepointsUpdated();
				OnPropertyChanged(nameof(IndexingTaskContainer));

				foreach (var nn in _PresentedNodesTracker.Items)
					if (nn is TracepointNode node)
						node.NotifySelectionChanged();
			}

			/// <summary>
			/// Rebuilding a hidden tree is skipped; the pending flag makes OnVisibilityChanged do
			/// it on the next show.
			/// </summary>
			private void OnTracepointsUpdated()
            {
                if (!_IsVisible)
                {
                    _NodeRebuildPending = true;
                    return;
                }

                RebuildNodes();
            }

			void RebuildNodesOrDefer()
			{
				if (!_IsVisible)
				{
					_NodeRebuildPending = true;
					return;
				}
				RebuildNodes();
			}

			/// <summary>
			/// Clears the pending flag before rebuilding, so a later visibility change does not
			/// rebuild again. A null current source passes null tracepoints to the collection.
			/// </summary>
			void RebuildNodes()
			{
				_NodeRebuildPending = false;
				Collection.RebuildNodes(_CurrentSource?.FoundTracepoints, _Preferences.Current.GroupingMode);
			}

			public string Name => "Tracepoints";

			public object Icon => null;
			public object Control => _Control;
			public event EventHandler TitleChanged;
			public event EventHandler RequestActivation;
			public event EventHandler RequestClose;

			public void OnFocusStateChanged(FocusState newState)
			{
			}

            private readonly TracepointSource _Tracepoints;
            private readonly DebuggerGuiService _DebuggerGUI;
            private readonly DebugSessionModel _Debugger;
            private readonly ISimplifiedObservableTraceEventView _TracingGUI;
            private readonly TracepointListToolControl _Control;
            private readonly IChangeSource _Workspace;
            /// <summary>
            /// The tracepoint list currently subscribed to; it is replaced only in
            /// OnTracepointSourceChanged.
            /// </summary>
            private ScanServiceBase _CurrentSource;
            private ITraceEventNavigator _Navigator;
            /// <summary>
            /// Set when a rebuild was requested while the window was hidden; cleared by
            /// RebuildNodes.
            /// </summary>
            private bool _NodeRebuildPending;
            private bool _IsVisible;
            private readonly IWritableValueSource<TracepointPreferences> _Preferences;
            /// <summary>
            /// Holds the nodes reported by the grid's last layout pass, so periodic and selection
            /// updates are limited to them.
            /// </summary>
            private readonly SelectionTracker<TracepointNodeBase> _PresentedNodesTracker;
			private readonly VisibilityBasedTimer _UpdateTimer;
			private readonly PortableGUIService _GUIService;
			private readonly ShowWithEventsOnlyFilter _EventsOnlyFilter;
			IEntityContainer<WorkspaceLevelTracingPreferences> _WorkspacePreferences;

            public Configuration2 IndexingTaskContainer => _CurrentSource?.IndexingTaskContainer;

            public CodedTracepointNodeCollection Collection { get; }
            public NodeFilterManager<TracepointNodeBase> Tree => Collection.Tree;

            /// <summary>
            /// In StepEvent, First and Next search forward, while Last and Previous search
            /// backward. Only Next and Previous need a selected event to start from.
            /// </summary>
            public enum TraceNavigationType
			{
				First,
                Last,
                Next,
				Previous,
			}

			/// <summary>
			/// Tree filter that, when enabled, judges each tracepoint node by whether it has events
			/// in the selected scope. Nodes that are not tracepoints, such as folders, get a fixed
			/// result of their own.
			/// </summary>
			private class ShowWithEventsOnlyFilter : IFilterable<TracepointNodeBase>
			{
				private readonly ModelImpl _Model;

				private bool _IsEnabled;

				public ShowWithEventsOnlyFilter(ModelImpl model)
				{
					_Model = model;
				}

				/// <summary>
				/// Raising FilterChanged only on a real change keeps the tree from refiltering on
				/// redundant assignments.
				/// </summary>
				public bool IsEnabled
				{
					get { return _IsEnabled; }
					set
					{
						if (_IsEnabled == value)
							return;
						_IsEnabled = value;
						FilterChanged?.Invoke(this, EventArgs.Empty);
					}
				}

				public event EventHandler FilterChanged;

				/// <summary>
				/// The scope is read on each call, so a scope change takes effect at the next
				/// refilter. A null ScopeController passes a null scope to HasEventsForFilter.
				/// </summary>
				public FilterResult ApplyFilterToNode(TracepointNodeBase node)
				{
					if (node is TracepointNode codedNode)
					{
						var scope = _Model.ScopeController?.SelectedScope;
						return FilterResult.Create(codedNode.HasEventsForFilter(scope) ? ProgressPhase.Start : ProgressPhase.Connect);
					}
					return FilterResult.Create(ProgressPhase.Build);
				}

				public bool ShowAllNodes => !IsEnabled;

				/// <summary>
				/// Lets the timer force a refilter when event presence changed but IsEnabled did
				/// not.
				/// </summary>
				internal void RaiseChangedEvent()
				{
					FilterChanged?.Invoke(this, EventArgs.Empty);
				}
			}

			/// <summary>
			/// A missing selection, or a selected node that is not a tracepoint, gives the default
			/// location. Navigation happens only when the location reports IsValid.
			/// </summary>
			internal void GoToSelectedTracepoint()
			{
				var location = (Tree.SelectedNode as TracepointNode)?.Tracepoint.Location ?? default;
				if (location.IsValid)
					_DebuggerGUI.NavigateToLocation(location);

			}

			/// <summary>
			/// The tree is rebuilt at once from the tracepoints found so far, even when hidden, and
			/// the source is then asked to scan again.
			/// </summary>
			internal void RequestRescan()
			{
				RebuildNodes();
				_CurrentSource?.RequestRescan(true);
			}

            /// <summary>
            /// The new hide flag is the inverse of the first selected node that has an attached
            /// tracepoint, and it is applied to all of them. A mixed selection thus becomes
            /// uniform: if the first is hidden and the second shown, both end up shown. Nodes
            /// without an attached tracepoint are skipped, and the event list filter is invalidated
            /// so the change shows up.
            /// </summary>
            internal void ToggleHideEvents()
			{
				var nodes = Tree.SelectedNodes.EnsureNotNull().OfType<TracepointNode>().ToArray();
				if (nodes.Length == 0)
					return;

				TracepointNode first = nodes.FirstOrDefault(n => n.Tracepoint.AttachedTracepoint != null);
				if (first == null)
					return;

				bool show = !first.Tracepoint.AttachedTracepoint.ShouldHideEvents;
				foreach (var node in nodes)
				{
					if (node.Tracepoint.AttachedTracepoint == null)
						continue;
					node.Tracepoint.AttachedTracepoint.ShouldHideEvents = show;
				}

				_TracingGUI?.TraceEvents?.TraceEvents?.InvalidateFilter();
			}

            internal void ModifyTracepointName(CodedTracepointNodeCollection.TracepointRenameRequest[] requests)
			{
                Collection.Rename(requests);
			}

            /// <summary>
            /// When no node array is given, the tree's current selection is used.
            /// </summary>
            internal void ModifyTracepoints(CodedTracepointNodeCollection.TracepointOperation op, TracepointNodeBase[] nodes = null)
			{
                Collection.Modify(op, nodes ?? Tree.SelectedNodes);
            }

			public void AddNewTracepoint()
			{
                _TracingGUI.AddNewTracepointAtCurrentLocation();
            }

			/// <summary>
			/// Ancestors are expanded from the found node up to the root before it is selected, so
			/// the selected row is actually on screen. If no node matches, nothing changes.
			/// </summary>
			internal void SelectTracepoint(ITagSource tracepoint)
			{
                var tracepointNode = LocateTracepointNodeRecursively(Tree.Nodes, tracepoint);
				if (tracepointNode != null)
				{
					for (var n = tracepointNode.ParentNode; n != null; n = n.ParentNode)
						n.SetIsExpandedFromGUIThread(true, ItemState.UserAction);

					Tree.SelectedNode = tracepointNode;
				}
            }

            /// <summary>
            /// Depth-first search that returns the first TracepointNode whose Tracepoint equals the
            /// given one by ==, descending only into nodes that report children.
            /// </summary>
            private TracepointNode LocateTracepointNodeRecursively(IObservableList<TracepointNodeBase> nodes, ITagSource tracepoint)
            {
                foreach (var node in nodes)
                {
                    if (node is TracepointNode tp && tp.Tracepoint == tracepoint)
                        return tp;
                    if (node.HasChildren)
                    {
                        var tr = LocateTracepointNodeRecursively(node.Children, tracepoint);
                        if (tr != null)
                            return tr;
                    }
                }
                return null;
            }

            internal void OnItemsPresented(TracepointNodeBase[] nodes) => _PresentedNodesTracker.SetItems(nodes);

			/// <summary>
			/// Positions are the attached tracepoints of the selected nodes, with nulls removed;
			/// with none, nothing happens. The search runs over a fresh iteration of all session
			/// events, and the first match becomes the navigator's only selected event; otherwise
			/// an info box says there are no more events.
			/// </summary>
			internal void StepEvent(PortableGUIService service, TraceNavigationType type)
			{
				var session = _TracingGUI.Session;
				var positions = Tree.SelectedNodes.EnsureNotNull().OfType<TracepointNode>().Select(n => n.Tracepoint?.AttachedTracepoint).WhereNotNullArray();
				if (positions.IsNullOrEmpty())
					return;

				ITraceEvent evt = null;
                if (type == TraceNavigationType.Next || type == TraceNavigationType.Previous)
                    if ((evt = session.Navigator.SelectedEvents?.FirstOrDefault()) == null)
                        throw new Exception("Please select an event first");
				var direction = (type == TraceNavigationType.Previous || type == TraceNavigationType.Last) ? NavigationDirection.Backward : NavigationDirection.Forward;
				if (FindNeighbour(session.IterateAllEvents(), positions, evt, direction) is ITraceEvent result)
					session.Navigator.SetSelectedEvents(EventSelectionReason.EventListNavigation, false, new[] {result});
                else
                    service.MessageBoxes.Show("Could not find any more events related to selected tracepoints", CommonMessageBoxImageType.Info);
			}

			/// <summary>
			/// Walks the session's events from the start event (from the trace's boundary without
			/// one) to the next event of one of the tracepoints in the direction; null past the end.
			/// </summary>
			static ITraceEvent FindNeighbour(TraceEventIterator iterator, TracepointGroup[] tracepoints, ITraceEvent start, NavigationDirection direction)
			{
				// The loop advances forward until it reaches the event with the start's serial
				// number, leaving the iterator there. With events 1 to 5, start 3 and tracepoint
				// events at 1 and 5, a forward step then returns 5 and a backward step returns 1.
				// If the start event is never met, the result is null.
				if (start != null)
				{
					ITraceEvent e;
					while ((e = iterator.Step(NavigationDirection.Forward)) != null && e.SerialNumber != start.SerialNumber)
					{
					}
					if (e == null)
						return null;
				}
				// A matching tracepoint is found with Contains on the array; an event with no
				// logical tracepoint never matches, because the array holds no nulls.
				for (var e = iterator.Step(direction); e != null; e = iterator.Step(direction))
					if (tracepoints.Contains(e.Tracepoint?.LogicalTracepoint))
						return e;
				return null;
			}

			/// <summary>
			/// Returns null unless the preference is on. Otherwise it walks from the selected node
			/// up through its parents to the nearest folder node and joins that folder's path with
			/// "/". The empty element appended first gives a trailing slash, so a path of "a" and
			/// "b" becomes "a/b/".
			/// </summary>
			string GetFilterPatternForCreatingNewTracepoint()
			{
				if (!CreateNewTracepointsInSelectedFolder)
					return null;

				var folderNode = ArrayComparer.Iterate(Tree.SelectedNode, n => n.ParentNode).FirstOfType<TracepointFolderNode>();
				string[] path = folderNode?.GetFolderPath(true);
				if (path != null)
					path = path.AppendSlow("").ToArray();
				return path == null ? null : string.Join("/", path);
			}

			/// <summary>
			/// Every handler attached in the constructor or in OnTracepointSourceChanged is
			/// detached, so the sources no longer reach this model. Setting Navigator to null also
			/// unsubscribes from the navigator and clears tracepoint highlighting. Top-level nodes
			/// are disposed before the base class.
			/// </summary>
			public override void Dispose()
			{
                _Preferences.Changed -= OnPreferencesChanged;
                _Tracepoints.TracepointListUpdated -= OnTracepointSourceChanged;
                if (_CurrentSource != null)
                    _CurrentSource.ItemListUpdated -= OnTracepointsUpdated;
                _TracingGUI.SessionChanged -= _TracingGUI_SessionChanged;
                _TracingGUI.GUIStateChanged -= _TracingGUI_GUIStateChanged;
                Navigator = null;
				_UpdateTimer.Dispose();
				if (_WorkspacePreferences != null)
					_WorkspacePreferences.ItemChanged -= OnWorkspacePreferencesEvent;
				foreach (var n in Tree.Nodes)
					n.Dispose();
                base.Dispose();
			}
		}
	}
}
