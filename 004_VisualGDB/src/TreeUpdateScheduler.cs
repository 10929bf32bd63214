/*
 * Batches node update requests and runs them together on the UI throttle. Bind queues an
 * operation, or runs it at once under the Owner lock when there is no dispatcher or it is busy.
 * FlushPending later drains the queue, executes each operation under Owner with store refresh
 * suspended, applies any node set by ScheduleNode, raises Updated, and stretches the throttle
 * interval to match the cost. Tag and Owner are the two locks DeferredChildrenBase uses for its
 * reported and pending children.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

public class TreeUpdateScheduler<TCommonBase> : SelectionInfo, IContextHolder<TCommonBase>, IDisposable where TCommonBase : class, ITreeItem
{
    private UiDispatcher _Dispatcher;
    private readonly NodeStore<TCommonBase> _Store;
    private readonly ILogSink2 _OutputWindow;
    private readonly IThrottle _Throttle;
    private const int MinimumUpdateIntervalMsec = 300;
    private int _UpdateCounter;
    private TCommonBase _NodeToUpdate;
    /// <summary>
    /// A set, so a node that requests updates several times before a flush is executed once. The
    /// set object also serves as its own lock.
    /// </summary>
    private HashSet<IBaseOperation<TCommonBase>> _PendingUpdateRequests = new HashSet<IBaseOperation<TCommonBase>>();
    private readonly object _TagLock = new object();
    private readonly object _OwnerLock = new object();

    public TreeUpdateScheduler(UiDispatcher dispatcher, NodeStore<TCommonBase> store, ILogSink2 outputWindow)
    {
        _Dispatcher = dispatcher;
        _Store = store;
        _OutputWindow = outputWindow;
        _Throttle = dispatcher?.CreateThrottle(MinimumUpdateIntervalMsec, 10, FlushPending);
    }

    public override string ToString()
    {
        lock (_PendingUpdateRequests)
            return string.Format("[{0} nodes pending]", _PendingUpdateRequests.Count);
    }

    public event EventHandler Updated;

    public void FlushPending()
    {
        DateTime AtStart = DateTime.Now;

        IBaseOperation<TCommonBase>[] notifications;
        lock (_PendingUpdateRequests)
        {
            notifications = _PendingUpdateRequests.ToArray();
            _PendingUpdateRequests.Clear();
        }

        // Returns without raising Updated or adjusting the interval when there is neither queued
        // work nor a node to select.
        if (notifications.Length == 0 && Volatile.Read(ref _NodeToUpdate) == null)
            return;

        lock (Owner)
        {
            using (_Store.SuspendRefresh(true))
            {
                foreach (var n in notifications)
                    n.Execute();
            }
        }

        TimeSpan timing = DateTime.Now - AtStart;
        int msec = (int)timing.TotalMilliseconds;
        _UpdateCounter++;

        // Takes and clears the node in one step, so a ScheduleNode call arriving now is handled by
        // the next flush instead of being lost.
        var node = Interlocked.Exchange(ref _NodeToUpdate, default(TCommonBase));
        if (node != null)
            _Store.SetSelectedNode(node, this);
        Updated?.Invoke(this, EventArgs.Empty);

        // The next interval is ten times this flush's duration, but at least 300 ms. For example,
        // a 50 ms flush gives 500 ms, and a 20 ms flush gives 300 ms.
        int idleMsec = msec * 10;
        if (idleMsec < MinimumUpdateIntervalMsec)
            idleMsec = MinimumUpdateIntervalMsec;
        _Throttle.IntervalMsec = idleMsec;

        _OutputWindow?.WriteLine(string.Format("[{0}] updated {1} nodes in {2} msec. Got {3} linear nodes.", _UpdateCounter, notifications.Length, msec, _Store.LinearNodeCollection.Count()));
    }

    public object Tag => _TagLock;
    public object Owner => _OwnerLock;

    public void Bind(IBaseOperation<TCommonBase> source)
    {
        // A null dispatcher counts as busy, so without one every request runs synchronously.
        if (_Dispatcher?.IsBusy ?? true)
        {
            lock (Owner)
                source.Execute();
            return;
        }

        int pendingCount = 0;
        lock (_PendingUpdateRequests)
        {
            _PendingUpdateRequests.Add(source);
            pendingCount = _PendingUpdateRequests.Count;
        }

        _OutputWindow?.WriteLine(string.Format("Update #{0}: requesting GUI update with {1} nodes pending...", _UpdateCounter, pendingCount));
        _Throttle?.Trigger(false);
    }

    public void Dispose() {}

    public void Reset() => _Dispatcher?.Stop();

    public void ScheduleNode(TCommonBase content)
    {
        if (_Dispatcher?.IsBusy ?? true)
        {
            _Store.SetSelectedNode(content, this);
            return;
        }

        // Only the latest node is kept; any node scheduled earlier before the flush is replaced.
        _NodeToUpdate = content;
        _Throttle?.Trigger(false);
    }

    public bool HasContext => _Dispatcher != null;

    public bool HasPending
    {
        get
        {
            lock (_PendingUpdateRequests)
                return _PendingUpdateRequests.Count > 0;
        }
    }
}
