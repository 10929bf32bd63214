/*
 * Shows the debugged program's threads as a filterable tree in a WPF tool window, where each
 * thread can be expanded into its call-stack frames. The nested ModelImpl owns the control and
 * subscribes to debugger context events and call-stack preferences only while the control is
 * visible. It builds thread nodes from the current stop model's thread list and then patches them
 * as threads are added or removed. Thread and frame nodes subscribe to their thread's or frame's
 * change events, so they must be disposed to unsubscribe. Visibility, the pause setting and the
 * location-column preference together decide which continuous-execution watch flags are requested
 * from the debugger.
 */
using Dravidor.GUI.Portable;
using Dravidor.GUI.Portable.Abstractions;
using Dravidor.GUI.Portable.Controls.Text;
using Dravidor.GUI.Portable.Controls.Trees;
using Dravidor.GUI.Portable.Services;
using Dravidor.GUI.WPF;
using ZalmeZa.Debugging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace GardaTec.Debugging.ToolWindows
{
    /// <summary>
    /// Interaction logic for ThreadsToolWindow.xaml
    /// </summary>
    public partial class ThreadsToolWindow : UserControl
    {
        /// <summary>
        /// Set by the constructor from the ModelImpl that creates this control, so control and
        /// model refer to each other.
        /// </summary>
        public ModelImpl Model { get; }
        public ThreadsToolWindow(ModelImpl model)
        {
            Model = model;
            InitializeComponent();
        }

        /// <summary>
        /// Marking the event handled stops the routed double-click from bubbling further up the
        /// element tree.
        /// </summary>
        private void HyperTreeGridBox_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            PortableGUIService.WrapExceptions(this, Model.ActivateSelection);
            e.Handled = true;
        }

        /// <summary>
        /// Any change of filter text sets the model's frames-needed flag, and this handler swallows
        /// exceptions instead of reporting them. The flag is set here but is not cleared anywhere
        /// in this code, so later threads keep requesting frames.
        /// </summary>
        private void BasicFilterBox_TextChanged(object sender, EventArgs e)
        {
            try
            {
                Model.RequestFrames();
            }
            catch { }
        }

        /// <summary>
        /// Expands every top-level thread node as a user action, which also makes each thread
        /// request its call stack.
        /// </summary>
        private void ExpandAllStacks_Click(object sender, RoutedEventArgs e)
        {
            PortableGUIService.WrapExceptions(this, () => Model.SetExpandedStateForAll(true));
        }

        private void CollapseAllStacks_Click(object sender, RoutedEventArgs e)
        {
            PortableGUIService.WrapExceptions(this, () => Model.SetExpandedStateForAll(false));
        }

        private void GoToStackView_Click(object sender, RoutedEventArgs e)
        {
            PortableGUIService.WrapExceptions(this, () => Model.GoToStackView());
        }

        /// <summary>
        /// View model for the tool window. It maps debugger threads to tree nodes and keeps
        /// _ThreadNodes and Tree.Nodes in step.
        /// </summary>
        public class ModelImpl : PromptViewModelBase, IPortableToolWindow, ILineProvider, IDisposable
        {
            private readonly ThreadsToolWindow _Control;
            public PreferencesModel Preferences { get; }
            private readonly IWritableValueSource<ThreadViewPreferences> _Preferences;
            private readonly IWritableValueSource<CallStackPreferences> _StackPreferences;
            private readonly IGenericIDEWithGUI _Host;
            public NodeFilterManager<ThreadNodeBase> Tree { get; } = new NodeFilterManager<ThreadNodeBase>(true);
            /// <summary>
            /// Maps each thread to its node, so a removed thread's node can be found, taken out of
            /// the tree and disposed.
            /// </summary>
            private readonly Dictionary<DebugThread, ThreadNode> _ThreadNodes = new Dictionary<DebugThread, ThreadNode>();
            /// <summary>
            /// Once true, thread nodes add AccessFlags.Enabled to their requested fields.
            /// </summary>
            private bool _FramesNeeded;

            public ModelImpl(IGenericIDEWithGUI host, DocumentHost parentNode) : base(LoggerExtensions.ResolveVariable(parentNode, "ThreadsToolWindow"))
            {
                this._Host = host;
                _Control = new ThreadsToolWindow(this);
                _Preferences = ((IChunkFactory)_Host.IDE.Services).CreateChunk<ThreadViewPreferences>();
                _StackPreferences = ((IChunkFactory)_Host.IDE.Services).CreateChunk<CallStackPreferences>();
                Preferences = new PreferencesModel(_Preferences, this);
                Tree.FilterSource = new SharedExpansionManager();
                // Subscriptions exist only while the control is visible. Hiding the control also
                // detaches the stop model, which marks the view stale but leaves the last nodes in
                // place.
                PortableSimpleControl.MonitorVisibility(_Control, isVisible =>
                {
                    _IsVisible = isVisible;
                    if (isVisible)
                    {
                        _Host.IDE.Debugger.DebugContextEvent += Debugger_DebugContextEvent;
                        _StackPreferences.Changed += _StackPreferences_ValueChanged;
                        // Calls the handler once by hand, so that property notifications and
                        // debugger requests match the current preferences before any change
                        // arrives.
                        _StackPreferences_ValueChanged(_StackPreferences, null);
                        UpdateThreads(_Host.IDE.Debugger.LastStopModel);
                    }
                    else
                    {
                        _Host.IDE.Debugger.DebugContextEvent -= Debugger_DebugContextEvent;
                        _StackPreferences.Changed -= _StackPreferences_ValueChanged;
                        UpdateThreads(null);
                    }
                    // Runs after either branch because _IsVisible, which was just updated, feeds
                    // the request flags.
                    UpdateDebuggerRequests();
                });
            }

            private void _StackPreferences_ValueChanged(IValueSource<CallStackPreferences> sender, ValueChangedEventArgs<CallStackPreferences> args)
            {
                OnPropertyChanged("HighlightOtherThreads");
                OnPropertyChanged("IsPaused");
                UpdateDebuggerRequests();
            }

            /// <summary>
            /// Updates the Modified and Expanded bits and leaves every other bit as it was. For
            /// example, if the control is visible, not paused and the location column is hidden,
            /// Modified is set and Expanded is cleared. If the control is hidden or paused, both
            /// bits are cleared.
            /// </summary>
            void UpdateDebuggerRequests()
            {
                var request = _Host.IDE.Debugger.ContinuousExecutionRequests;
                if (_IsVisible && !IsPaused)
                    request |= WatchFlags.Modified;
                else
                    request &= ~WatchFlags.Modified;

                if (_IsVisible && !IsPaused && Preferences.ShowLocationColumn)
                    request |= WatchFlags.Expanded;
                else
                    request &= ~WatchFlags.Expanded;

                _Host.IDE.Debugger.ContinuousExecutionRequests = request;
            }

            bool _IsVisible;

            /// <summary>
            /// Backed by the shared call-stack preference HighlightInactiveFrames. The setter
            /// returns early on an unchanged value, so no notification or request update happens in
            /// that case.
            /// </summary>
            public bool HighlightOtherThreads
            {
                get => _StackPreferences.Current.HighlightInactiveFrames;
                set
                {
                    if (value == _StackPreferences.Current.HighlightInactiveFrames)
                        return;
                    _StackPreferences.Fetch().HighlightInactiveFrames = value;
                    _StackPreferences.Reset();
                    OnPropertyChanged("HighlightOtherThreads");
                    UpdateDebuggerRequests();
                }
            }

            /// <summary>
            /// Backed by the SuspendUpdates preference. When true, UpdateDebuggerRequests clears
            /// both watch flags, so the debugger stops being asked for updates during execution.
            /// </summary>
            public bool IsPaused
            {
                get => _StackPreferences.Current.SuspendUpdates;
                set
                {
                    if (value == _StackPreferences.Current.SuspendUpdates)
                        return;
                    _StackPreferences.Fetch().SuspendUpdates = value;
                    _StackPreferences.Reset();
                    OnPropertyChanged("IsPaused");
                    UpdateDebuggerRequests();
                }
            }

            /// <summary>
            /// The two checks are independent, so one event object is tested against both kinds. A
            /// context change re-reads the debugger's last stop model and clears the current
            /// interactive action. A flag change recomputes each thread's highlight state.
            /// </summary>
            private void Debugger_DebugContextEvent(object sender, FlagEventArgs e)
            {
                if (e is FlagEventArgs.Empty2)
                {
                    UpdateThreads(_Host.IDE.Debugger.LastStopModel);
                    Tree.Root.CurrentInteractiveAction = null;
                }

                if (e is FlagEventArgs.FlagChanged)
                    foreach (var node in Tree.Nodes.OfType<ThreadNode>())
                        node.ApplyState();
            }

            /// <summary>
            /// Disposes nodes before clearing them, so their thread and frame event handlers are
            /// removed. Refresh is suspended so the tree updates once.
            /// </summary>
            void ResetTreeNodes()
            {
                using (Tree.SuspendRefresh(false))
                {
                    foreach (var node in _ThreadNodes.Values)
                        node.Dispose();
                    Tree.Nodes.Clear();
                    _ThreadNodes.Clear();
                }
            }

            IDebugStopModel _StopModel;
            /// <summary>
            /// Passing the same stop model instance returns early, so a repeated event does not
            /// rebuild the tree. Otherwise the handler moves from the old model to the new one. A
            /// null model marks the view stale.
            /// </summary>
            void UpdateThreads(IDebugStopModel stopModel)
            {
                if (object.ReferenceEquals(_StopModel, stopModel))
                    return;
                if (_StopModel != null)
                    _StopModel.ThreadsChanged -= StopModel_ThreadsChanged;
                _StopModel = stopModel;
                if (_StopModel != null)
                    _StopModel.ThreadsChanged += StopModel_ThreadsChanged;

                RebuildAllThreadNodes(_StopModel?.Threads);
            }

            public bool IsStale
            {
                get => _IsStale;
                private set
                {
                    _IsStale = value;
                    OnPropertyChanged("IsStale");
                }
            }

            private bool _IsStale;

            /// <summary>
            /// A null array only sets IsStale and keeps the existing nodes visible. A non-null
            /// array, even an empty one, replaces every node.
            /// </summary>
            void RebuildAllThreadNodes(DebugThread[] threads)
            {
                IsStale = threads == null;
                if (threads == null)
                    return;

                using (Tree.SuspendRefresh(false))
                {
                    ResetTreeNodes();
                    foreach (var t in threads ?? new DebugThread[0])
                    {
                        var node = new ThreadNode(_StopModel, t, this);
                        _ThreadNodes[t] = node;
                        Tree.Nodes.Add(node);
                    }
                }
            }

            /// <summary>
            /// Only replacement events are handled. New threads are added before old ones are
            /// removed. An old thread with no entry in _ThreadNodes is ignored.
            /// </summary>
            private void StopModel_ThreadsChanged(object sender, ItemsEventArgs<DebugThread> e)
            {
                if (e is ItemsEventArgs<DebugThread>.ItemsReplacedEventArgs a)
                {
                    using (Tree.SuspendRefresh(false))
                    {
                        if (a.NewItems != null)
                            foreach (var t in a.NewItems)
                            {
                                var node = new ThreadNode(_StopModel, t, this);
                                _ThreadNodes[t] = node;
                                Tree.Nodes.Add(node);
                            }

                        if (a.OldItems != null)
                            foreach (var t in a.OldItems)
                            {
                                if (_ThreadNodes.TryGetValue(t, out var node))
                                {
                                    Tree.Nodes.Remove(node);
                                    node.Dispose();
                                    _ThreadNodes.Remove(t);
                                }
                            }
                    }
                }
            }

            /// <summary>
            /// Members of IPortableToolWindow: the title, icon and content the host shows for this
            /// window.
            /// </summary>
            public string Name => "Threads";
            public object Icon => PortableDebugToolWindowType.Threads;
            public object Control => _Control;

            public event EventHandler TitleChanged;
            public event EventHandler RequestActivation;
            public event EventHandler RequestClose;

            public void OnFocusStateChanged(FocusState newState)
            {
            }

            /// <summary>
            /// A selected thread becomes the debugger's active thread. A selected frame is shown
            /// only in the call-stack view. Any other selection, or none, does nothing.
            /// </summary>
            internal void ActivateSelection()
            {
                if (Tree.SelectedNode is ThreadNode tn)
                    tn.Thread.Activate();
                else if (Tree.SelectedNode is ThreadFrameNode tfn)
                    tfn.Frame.Frame.EnsureLocation(FrameActivationMode.InCallStackViewOnly);
            }

            /// <summary>
            /// Disposes the nodes first, then detaches from the stop model. Detaching also sets
            /// IsStale, before the base class is disposed.
            /// </summary>
            public override void Dispose()
            {
                ResetTreeNodes();
                UpdateThreads(null);
                base.Dispose();
            }

            /// <summary>
            /// Sets the flag first so that each existing thread node sees it when it recomputes its
            /// requested fields.
            /// </summary>
            internal void RequestFrames()
            {
                _FramesNeeded = true;
                UpdateThreadsRequestedFields();
            }

            internal void UpdateThreadsRequestedFields()
            {
                foreach (var node in Tree.Nodes.OfType<ThreadNode>())
                    node.UpdateRequestedFields();
            }

            /// <summary>
            /// Passes UserAction as the level, so when expanding, ThreadNode's override also asks
            /// each thread for its call stack.
            /// </summary>
            internal void SetExpandedStateForAll(bool expanded)
            {
                using (Tree.SuspendRefresh(false))
                {
                    foreach (var node in Tree.Nodes.OfType<ThreadNode>())
                        node.SetIsExpandedFromGUIThread(expanded, ItemState.UserAction);
                }
            }

            /// <summary>
            /// Selects the thread or frame first, so the call-stack window opens on that selection.
            /// </summary>
            internal void GoToStackView()
            {
                ActivateSelection();
                _Host.IDE.Debugger.GUI.ShowToolWindow(DebuggerGuiCommand.ShowCallStack);
            }

            /// <summary>
            /// Common base for thread rows and frame rows in the tree. Subclasses supply ID, Name
            /// and the parent node.
            /// </summary>
            public abstract class ThreadNodeBase : ScopedRegistry<ThreadNodeBase>, System.ComponentModel.INotifyPropertyChanged, IThreadNodeBase, IDisposable, ExpandableNode, IChangeNotifier2
            {
                /// <summary>
                /// While the filter is still in its Build phase, this node reports no match,
                /// whatever the base result says. In any other phase the base result is passed
                /// through.
                /// </summary>
                public override FilterResult ApplyTextFilter(string text)
                {
                    var tmp = base.ApplyTextFilter(text);
                    if (tmp.Phase == ProgressPhase.Build)
                        return new FilterResult(tmp.Phase, MatchReason.NotMatched);
                    return tmp;
                }

                public abstract string ID { get; }

                public virtual bool IsTransparent { get; }
                ObservableLineExecutionState _SelectionState;
                /// <summary>
                /// Raises PropertyChanged only when the value actually changes.
                /// </summary>
                public virtual ObservableLineExecutionState SelectionState
                {
                    get => _SelectionState;
                    protected set
                    {
                        if (_SelectionState == value)
                            return;
                        _SelectionState = value;
                        OnPropertyChanged("SelectionState");
                    }
                }

                public string PersistentID => null;

                public abstract ExpandableNode ParentExpandableNode { get; }
                public virtual string LocationText { get; }
                /// <summary>
                /// The row shows more than one line of properties (a thread: its name and where it
                /// is paused).
                /// </summary>
                public virtual bool HasMultipleRelevantPropertyLines => false;

                public virtual void Dispose()
                {
                }

                protected ThreadNodeBase() : base(null)
                {
                }
            }

            /// <summary>
            /// Top-level row for one debugger thread. Its children are ThreadFrameNode rows built
            /// from the thread's call stack.
            /// </summary>
            public class ThreadNode : ThreadNodeBase
            {
                readonly IDebugStopModel _StopModel;
                private readonly ModelImpl _OuterModel;
                public readonly DebugThread Thread;
                public override ExpandableNode ParentExpandableNode => null;
                /// <summary>
                /// Collapses the node with the ExpansionMode level, which is not a user action, so
                /// the call stack is not requested yet. It then applies the model's frames flag and
                /// the current-thread state.
                /// </summary>
                public ThreadNode(IDebugStopModel stopModel, DebugThread thread, ModelImpl outerModel)
                {
                    _StopModel = stopModel;
                    Thread = thread;
                    this._OuterModel = outerModel;
                    Thread.InfoChanged += _Thread_InfoLoaded;
                    SetIsExpandedFromGUIThread(false, ItemState.ExpansionMode);
                    UpdateRequestedFields();
                    ApplyState();
                }

                /// <summary>
                /// Only adds AccessFlags.Enabled. This method never removes a flag that is already
                /// requested.
                /// </summary>
                public void UpdateRequestedFields()
                {
                    var f = Thread.RequestedFields;
                    if (_OuterModel._FramesNeeded)
                        f |= AccessFlags.Enabled;
                    Thread.RequestedFields = f;
                }

                /// <summary>
                /// Each changed-info flag updates only its own part of the row. Basic info
                /// refreshes the ID, Name and HighlightBlocks bindings. A new call stack rebuilds
                /// the frame children. A new paused location refreshes LocationText.
                /// </summary>
                private void _Thread_InfoLoaded(object sender, ThreadInfoEventArgs e)
                {
                    if ((e.Fields & ThreadInfoChangeFlags.BasicInfo) != 0)
                    {
                        OnPropertyChanged("ID");
                        OnPropertyChanged("Name");
                        OnPropertyChanged("HighlightBlocks");
                    }

                    if ((e.Fields & ThreadInfoChangeFlags.CallStack) != 0)
                        RebuildFrameNodes(Children);

                    if ((e.Fields & ThreadInfoChangeFlags.PausedLocation) != 0)
                        OnPropertyChanged("LocationText");
                }

                public override string LocationText => Thread.LocationInfo?.Summary;

                public override bool HasMultipleRelevantPropertyLines => true;

                /// <summary>
                /// Runs when the children are first loaded and fills them from whatever call stack
                /// the thread already has.
                /// </summary>
                protected override void LoadInitialChildren(IObservableList<ThreadNodeBase> targetCollection)
                {
                    base.LoadInitialChildren(targetCollection);
                    RebuildFrameNodes(targetCollection);
                }

                /// <summary>
                /// Old frame nodes are disposed before the list is cleared, so their frame handlers
                /// are removed. A null call stack yields no children.
                /// </summary>
                void RebuildFrameNodes(IObservableList<ThreadNodeBase> targetCollection)
                {
                    foreach (var child in targetCollection)
                        child.Dispose();
                    targetCollection.Clear();
                    foreach (var f in Thread.CallStack ?? new DebugStackFrame[0])
                        targetCollection.Add(new ThreadFrameNode(this, f));
                }

                /// <summary>
                /// Only a user's expansion asks the thread for its call stack. Collapsing, or
                /// expansion at another level, leaves the requested fields alone.
                /// </summary>
                public override void SetIsExpandedFromGUIThread(bool value, ItemState level)
                {
                    if (value && level == ItemState.UserAction)
                        Thread.RequestedFields |= AccessFlags.Enabled;
                    base.SetIsExpandedFromGUIThread(value, level);
                }

                public override string ID => Thread.Id.UserVisibleID;

                public override string Name => Thread.Id.Name;

                /// <summary>
                /// Unsubscribes from the thread and disposes every frame child, so no handler keeps
                /// this node alive.
                /// </summary>
                public override void Dispose()
                {
                    Thread.InfoChanged -= _Thread_InfoLoaded;
                    foreach (var child in this.Children)
                        child.Dispose();
                    base.Dispose();
                }

                /// <summary>
                /// Marks the row Current when its thread is the stop model's current thread,
                /// otherwise None. Frame children are then refreshed because they depend on this
                /// state.
                /// </summary>
                public void ApplyState()
                {
                    SelectionState = _StopModel?.CurrentThread == Thread ? ObservableLineExecutionState.Current : ObservableLineExecutionState.None;
                    foreach (var f in this.Children)
                        if (f is ThreadFrameNode fn)
                            fn.UpdateSelectionState();
                }
            }

            /// <summary>
            /// Row for one stack frame of a thread. Its highlight depends on both the parent
            /// thread's state and the frame's own selection state.
            /// </summary>
            public class ThreadFrameNode : ThreadNodeBase, IThreadFrameNode
            {
                readonly ThreadNode _Parent;
                public PresentableStackFrameWrapper Frame { get; }
                public override ExpandableNode ParentExpandableNode => _Parent;
                /// <summary>
                /// A frame with no language ID is shown as transparent.
                /// </summary>
                public override bool IsTransparent => string.IsNullOrEmpty(Frame?.Frame?.LanguageID);

                public ThreadFrameNode(ThreadNode parent, DebugStackFrame frame)
                {
                    _Parent = parent;
                    Frame = new PresentableStackFrameWrapper(frame, null);
                    frame.PropertyChanged += Frame_PropertyChanged;
                    UpdateSelectionState();
                }

                /// <summary>
                /// When the parent thread is not current, every frame is None. Otherwise the
                /// frame's own state is remapped to this view: OtherThread becomes Current,
                /// OtherThreadParent becomes SelectedParent, and any other state passes through.
                /// For example, a current thread's frame in state OtherThread is shown as Current.
                /// </summary>
                public void UpdateSelectionState()
                {
                    if (_Parent.SelectionState == ObservableLineExecutionState.None)
                        SelectionState = ObservableLineExecutionState.None;
                    else
                        SelectionState = Frame.Frame.SelectionState == ObservableLineExecutionState.OtherThread
                                        ? ObservableLineExecutionState.Current
                                        : Frame.Frame.SelectionState == ObservableLineExecutionState.OtherThreadParent
                                        ? ObservableLineExecutionState.SelectedParent
                                        : Frame.Frame.SelectionState;
                }

                /// <summary>
                /// Reacts only to SelectionState changes on the frame and ignores other property
                /// changes.
                /// </summary>
                private void Frame_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
                {
                    if (e.PropertyName == nameof(DebugStackFrame.SelectionState))
                        UpdateSelectionState();
                }

                public override string ID => null;

                public override string Name => Frame.Frame.FunctionName;

                public override void Dispose()
                {
                    Frame.Frame.PropertyChanged -= Frame_PropertyChanged;
                    base.Dispose();
                }
            }

            /// <summary>
            /// Wraps the threads view preferences for binding. Changing a column also recomputes
            /// the debugger requests.
            /// </summary>
            public class PreferencesModel : ObservableBase
            {
                private readonly IWritableValueSource<ThreadViewPreferences> _Preferences;
                private readonly ModelImpl _Model;

                public PreferencesModel(IWritableValueSource<ThreadViewPreferences> preferences, ModelImpl model)
                {
                    _Model = model;
                    _Preferences = preferences;
                }

                /// <summary>
                /// The location column decides whether the Expanded watch flag is requested, so the
                /// setter calls UpdateDebuggerRequests after storing the new value.
                /// </summary>
                public bool ShowLocationColumn
                {
                    get => _Preferences.Current.Columns.Location;
                    set
                    {
                        if (ShowLocationColumn == value)
                            return;
                        _Preferences.Fetch().Columns.Location = value;
                        OnPropertyChanged(nameof(ShowLocationColumn));
                        _Model.UpdateDebuggerRequests();
                    }
                }
            }
        }
    }
}
