/*
 * Shows a Live Watch plugin as a custom view page whose tree mirrors the nodes reported by the
 * plugin's node source. The source is created on first activation, marked active or inactive as
 * the page is shown or hidden, and disposed with the page. Background updates store the latest
 * node array, and RefreshNodes takes it atomically and rebuilds the tree only when the nodes
 * differ from those shown.
 */
using System;
using System.Threading;
using VisualGDB.Backend.Subsystems.Project;
using VisualGDB.GUI.AdvancedAnalysis.LiveWatch;
using VisualGDB.GUI.AdvancedAnalysis.LiveWatch.LiveWatchNodes;
using VisualGDBExtensibility.LiveWatch;

public class LiveWatchPluginPage : LiveWatchViewBase, IDisposable
{
    private readonly ILiveWatchEngine _engine;

    private readonly ILiveWatchPlugin _plugin;

    private ILiveWatchNodeSource _nodeSource;

    private ILiveWatchNode[] _performOnBackgroundThread;

    private ILiveWatchNode[] _currentNodes;

    private readonly LiveWatchController _controller;

    public LiveWatchPluginPage(LiveWatchController c, ILiveWatchEngine e, ILiveWatchPlugin p)
        : base(LiveWatchViewMode.Custom, c)
    {
        base.Icon = p.Icon;
        _engine = e;
        _plugin = p;
        _controller = c;
    }

    public override string ToString()
    {
        return _plugin.Name;
    }

    public override void OnActivated()
    {
        if (_nodeSource == null)
        {
            // Created lazily, so a plugin that is never opened never gets a node source; memory is
            // invalidated right after so the new source starts from fresh reads.
            _nodeSource = _plugin.CreateNodeSource(_engine);
            (_engine.Memory as LiveWatchEngine)?.InvalidateMemory();
        }
        ILiveWatchNodeSource2 nodeSource2 = _nodeSource as ILiveWatchNodeSource2;
        if (nodeSource2 != null)
        {
            nodeSource2.IsActive = true;
        }
        base.OnActivated();
    }

    public override void OnDeactivated()
    {
        base.OnDeactivated();
        ILiveWatchNodeSource2 nodeSource2 = _nodeSource as ILiveWatchNodeSource2;
        if (nodeSource2 != null)
        {
            nodeSource2.IsActive = false;
        }
    }

    public override void ClearNodes()
    {
        Tree.RootItems.Clear();
        _currentNodes = null;
    }

    public void Dispose()
    {
        ActionDisposable.DisposeAndClear(ref _nodeSource);
    }

    public override void OnBackgroundUpdate()
    {
        base.OnBackgroundUpdate();
        // Overwrites any batch not yet consumed, so only the newest node array is applied.
        _performOnBackgroundThread = _nodeSource?.PerformPeriodicUpdatesFromBackgroundThread();
    }

    public override void RefreshNodes()
    {
        // Taking and clearing in one step ensures each batch is applied at most once, even while
        // the background thread keeps writing.
        ILiveWatchNode[] array = Interlocked.Exchange(ref _performOnBackgroundThread, null);
        if (array == null)
        {
            base.RefreshNodes();
            return;
        }
        // An equal array means the same nodes, so the tree is left as it is and only the base
        // refresh runs.
        if (_currentNodes != null && ArrayComparer.ArraysEqual(_currentNodes, array))
        {
            base.RefreshNodes();
            return;
        }
        // Inside one batch scope, the tree's root items are reconciled with the new nodes, each
        // wrapped in a LiveWatchNodeAdapter bound to Host.
        using (Tree.EnterBatchScope(0))
        {
            TreeNodeMapper.ApplyTransformation<GridItem, LiveWatchNodeAdapter>(array, Tree.RootItems, (ILiveWatchNode n) => new LiveWatchNodeAdapter(n, Host));
            _currentNodes = array;
        }
        base.RefreshNodes();
    }
}
