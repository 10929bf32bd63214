/*
 * Backs one live watch pane: the mode fixed at construction picks its icon, display name and
 * settings key, and a tree presenter holds its rows. A nested host object routes callbacks from
 * the rows to the shared controller, and answers some questions from the pane's mode and its
 * persistent variable settings. The default refresh re-evaluates each root adapter recursively,
 * and Reset disposes the root items before clearing both the tree and the settings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MeldeTia.Tools;
using Dravidor.GUI.Portable.Converters;
using VisualGDB.Backend.Subsystems.Project;
using VisualGDB.GUI.AdvancedAnalysis.LiveWatch;
using VisualGDB.GUI.AdvancedAnalysis.LiveWatch.LiveWatchNodes;
using VisualGDBExtensibility.LiveWatch;
using LiveVariable = VisualGDB.Backend.Subsystems.Debugging.LiveVariable;

public class LiveWatchViewBase : ObservableBase
{
    readonly LiveWatchViewMode _Mode;
    public LiveWatchViewMode Mode => _Mode;

    LiveWatchNodeIcon _Icon;
    public LiveWatchNodeIcon Icon { get => _Icon; protected set => _Icon = value; }

    internal readonly IWatchHost Host;
    readonly LinearTreePresenterWithEvents _Tree;
    public LinearTreePresenterWithEvents Tree => _Tree;

    /// <summary>
    /// Set by subclasses; the setter raises a change notification on every assignment, even when
    /// the value is unchanged.
    /// </summary>
    bool _DelayedInitializationPending;
    public bool DelayedInitializationPending
    {
        get => _DelayedInitializationPending;
        protected set
        {
            _DelayedInitializationPending = value;
            OnPropertyChanged(nameof(DelayedInitializationPending));
        }
    }

    /// <summary>
    /// Saved settings are keyed by the enum member name, so AllGlobals gives
    /// "com.dravidor.AllGlobals". Renaming a member changes the key.
    /// </summary>
    public string ConfigurationKey => "com.dravidor." + Mode;

    /// <summary>
    /// Per-variable settings keyed by id, read through the host's GetPersistentConfiguration and
    /// emptied by Reset.
    /// </summary>
    public Dictionary<string, LiveVariable> PersistentVariables = new Dictionary<string, LiveVariable>();

    public LiveWatchViewBase(LiveWatchViewMode mode, LiveWatchController controller)
    {
        // Assigned before the host is built and before the switch below, since both read Mode.
        _Mode = mode;
        Host = new LiveWatchHost(this, controller);
        _Tree = new LinearTreePresenterWithEvents(controller);
        switch (Mode)
        {
            case LiveWatchViewMode.AllGlobals:
                Icon = LiveWatchNodeIcon.Globals;
                break;
            case LiveWatchViewMode.SpecificVariables:
                Icon = LiveWatchNodeIcon.Variables;
                break;
            default:
                Icon = LiveWatchNodeIcon.Default;
                break;
        }
    }

    public override string ToString()
    {
        switch (Mode)
        {
            case LiveWatchViewMode.AllGlobals:
                return "Globals";
            case LiveWatchViewMode.SpecificVariables:
                return "Watch";
            default:
                return "???";
        }
    }

    /// <summary>
    /// Rows call back through this object, which forwards most calls to the controller and answers
    /// mode-dependent questions from the owning pane.
    /// </summary>
    class LiveWatchHost : IWatchHost, IHostCapabilities
    {
        LiveWatchViewBase _PaneVM;
        LiveWatchController _Controller;
        public LiveWatchHost(LiveWatchViewBase paneVM, LiveWatchController controller)
        {
            _PaneVM = paneVM;
            _Controller = controller;
        }

        public bool EntryPointReached => _Controller.EntryPointReached;
        public BreakpointController BreakpointController => _Controller.BreakpointController;
        /// <summary>
        /// Only a SpecificVariables pane lets the user add variables by hand; an AllGlobals pane
        /// does not.
        /// </summary>
        public bool CanCreateVariblesManually => _PaneVM.Mode == LiveWatchViewMode.SpecificVariables;
        public LiveVariable GetPersistentConfiguration(string id) => _PaneVM.PersistentVariables.GetOrDefault(id);

        public IDisposable HoldRowUpdating()
        {
            // The caller disposes the returned scope to end the batch of row updates.
            return _PaneVM.Tree.EnterBatchScope(0);
        }

        /// <summary>
        /// A dynamic node starts collapsed in any mode; a non-dynamic one starts expanded only in a
        /// SpecificVariables pane, so in AllGlobals it starts collapsed too.
        /// </summary>
        public bool IsDefaultCollapsed(bool isDynamic) => isDynamic || _PaneVM.Mode != LiveWatchViewMode.SpecificVariables;

        public void MarkVariablesAsChanged()
        {
            _Controller.MarkVariablesAsChanged();
        }

        public void OnAnnotationLabelAttached(LiveWatchNodeAdapter sender, bool wasDown)
        {
            _Controller.OnAnnotationLabelAttached(sender, wasDown);
        }

        public void OnDynamicChildGroupLoaded(DynamicChildGroup group, WatchEntry[] loadedVariables)
        {
            _Controller.OnDynamicChildGroupLoaded(group, loadedVariables);
        }

        public void ReplaceNode(NodeBase node, string newName, string newExpression)
        {
            _Controller.ReplaceNode(node, newName, newExpression);
        }

        public IScalarVariableGraphHandle StartPlottingVariable(IScalarLiveWatchNode v)
        {
            // The pane is passed along so the graph controller knows which pane the plotted
            // variable belongs to.
            return _Controller.GraphController.StartPlottingVariable(v, _PaneVM);
        }
    }

    /// <summary>
    /// Depth-first, parent before children: a root A with child B, followed by root C, yields A, B,
    /// C. Items that are not NodeBase are skipped together with their subtrees.
    /// </summary>
    internal static IEnumerable<NodeBase> EnumerateNodes(IEnumerable<GridItem> source)
    {
        foreach (var v in source.OfType<NodeBase>())
        {
            yield return v;
            foreach (var child in EnumerateNodes(v.Children))
                yield return child;
        }
    }

    /// <summary>
    /// A null argument means the whole tree, starting from the root items.
    /// </summary>
    internal IEnumerable<NodeBase> EnumerateTreeNodes(IEnumerable<GridItem> node = null)
    {
        if (node == null)
            return EnumerateNodes(Tree.RootItems);
        return EnumerateNodes(node);
    }

    public virtual void Reset()
    {
        PersistentVariables.Clear();
        // Root items are disposed before the list is cleared, because after clearing they can no
        // longer be reached from here.
        foreach (var node in Tree.RootItems.OfType<IDisposable>())
            node.Dispose();
        Tree.RootItems.Clear();
    }

    public virtual void OnActivated() { }
    /// <summary>
    /// ToArray takes a fixed copy, so the loop does not depend on RootItems staying unchanged while
    /// nodes re-evaluate.
    /// </summary>
    public virtual void ReevaluateAll() => Tree.RootItems.OfType<LiveWatchNodeAdapter>().ToArray().ForEach(n => n.ReevaluateRecursively(LiveWatchChildrenRequestReason.Unspecified));

    /// <summary>
    /// Returns null for a null variable. If a node constructor throws, the exception is wrapped in
    /// an ErrorNode named after the variable's friendly name, or "???" when reading that name
    /// throws as well.
    /// </summary>
    internal static ILiveWatchNode CreateNode(IPinnedVariable v, ILiveWatchEngine engine, LiveWatchNodeOverrides overrides = new LiveWatchNodeOverrides(), int dynamicArrayElementIndex = 0)
    {
        if (v == null)
            return null;
        try
        {
            if(v.Type == PinnedVariableType.DynamicArrayElement)
                return new DynamicArrayElementNode(v, engine, overrides, dynamicArrayElementIndex);
            return new PinnedVariableNode(v, engine, overrides);
        }
        catch (Exception ex)
        {
            string str = "???";
            try
            {
                str = v.UserFriendlyName;
            }
            catch
            {
            }
            return new ErrorNode(str, str, ex);
        }
    }

    /// <summary>
    /// The live watch's periodic update, before RefreshNodes: a pane reads here what it shows next.
    /// </summary>
    public virtual void OnBackgroundUpdate() { }

    /// <summary>
    /// Shows the values of the latest update: every row reads its node again.
    /// </summary>
    public virtual void RefreshNodes() => ReevaluateAll();

    /// <summary>
    /// Unlike Reset, this keeps PersistentVariables and does not dispose the removed items.
    /// </summary>
    public virtual void ClearNodes() => Tree.RootItems.Clear();

    public virtual void OnRefreshed() { }
    public virtual void OnLoaded() { }

    public virtual void OnDeactivated() { }
}
