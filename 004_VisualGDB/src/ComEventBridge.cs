/*
 * Forwards callbacks from a COM object's connection point to five .NET events by giving each
 * subscribed handler its own AdviseSink advised on one shared connection point. The connection
 * point and the sink list are created on the first subscription to any of the events. Removing the
 * last sink releases the connection point and clears the list, so a later subscription looks it up
 * again. Every add and remove accessor holds a monitor lock on the instance while it touches this
 * shared state. Dispose hands cleanup to ReleaseConnections and then suppresses finalization.
 */
using System;
using System.Collections;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Threading;

internal sealed partial class ComEventBridge : ComSiteBase, IDisposable
{
    /// <summary>
    /// Holds the source without keeping it alive (trackResurrection is false), so Target becomes
    /// null once the source is collected.
    /// </summary>
    private WeakReference container;
    /// <summary>
    /// One AdviseSink per subscription, for all five events together; null both before the first
    /// subscription and after the last sink is removed.
    /// </summary>
    private ArrayList sinks;
    /// <summary>
    /// Shared by all five events; null means there is no live connection, and the next add looks it
    /// up again.
    /// </summary>
    private IConnectionPoint connectionPoint;

    /// <summary>
    /// Called from each add accessor while the lock is held, and only when connectionPoint is null.
    /// If the weakly held source has been collected, Target is null and the FindConnectionPoint
    /// call throws.
    /// </summary>
    private void InitializeConnectionPoint()
    {
        IConnectionPoint point = null;
        // The Guid built from these 16 bytes identifies the connection point requested from the
        // container.
        var iidBytes = new byte[] {
            0xA2, 0x2A, 0x11, 0x62, 0xE4, 0xEB, 0xCF, 0x11, 0xA5, 0xFB, 0x00, 0x20, 0xAF, 0xE7, 0x29, 0x2D
        };
        var iid = new Guid(iidBytes);

        ((IConnectionPointContainer)container.Target).FindConnectionPoint(ref iid, out point);
        connectionPoint = (IConnectionPoint)point;
        // A fresh list on each lookup, because the remove path sets sinks to null when it releases
        // the connection point.
        sinks = new ArrayList();
    }

    /// <summary>
    /// Each add creates a separate COM subscription with its own cookie, so adding the same handler
    /// twice yields two sinks and two callbacks.
    /// </summary>
    public event CompletionHandler SelectionChanged
    {
        add
        {
            // Monitor.Enter sets lockTaken to true only once the lock is held, so the finally
            // block exits only a lock that was actually acquired.
            bool lockTaken = false;
            try
            {
                Monitor.Enter(this, ref lockTaken);
                if (connectionPoint == null)
                    InitializeConnectionPoint();

                // Only OnSelectionChanged is set on this sink, so the remove accessors of the
                // other events skip it because their handler field is null.
                var sink = new AdviseSink();
                int cookie = 0;
                // The cookie from Advise is the only handle Unadvise accepts, so it is kept on the
                // sink. If Advise throws, the sink never reaches the list.
                connectionPoint.Advise((object)sink, out cookie);
                sink.Cookie = cookie;
                sink.OnSelectionChanged = value;
                sinks.Add((object)sink);
            }
            finally
            {
                if (lockTaken)
                    Monitor.Exit(this);
            }
        }
        // Does nothing when there is no connection (sinks is null) or when no sink holds an equal
        // handler; only the first match is removed.
        remove
        {
            bool lockTaken = false;
            try
            {
                Monitor.Enter(this, ref lockTaken);
                if (sinks != null)
                {
                    // Count is read before removal, so it still includes the sink being removed.
                    int count = sinks.Count;
                    int index = 0;

                    if (index < count)
                    {
                        do
                        {
                            var sink = (AdviseSink)sinks[index];

                            // Delegate equality compares target and method list, so an equal
                            // delegate instance matches, not only the one that was added.
                            if (sink.OnSelectionChanged != null && object.Equals(sink.OnSelectionChanged, value))
                            {
                                sinks.RemoveAt(index);
                                // The sink leaves the list before Unadvise, so the list no longer
                                // holds it even if Unadvise throws.
                                connectionPoint.Unadvise(sink.Cookie);

                                // Count is the size before removal, so this branch runs only when
                                // the removed sink was the last one. With one sink, count is 1 and
                                // the connection is released. With two sinks, count is 2, and the
                                // connection and the remaining sink stay.
                                if (count <= 1)
                                {
                                    Marshal.ReleaseComObject(connectionPoint);
                                    connectionPoint = null;
                                    sinks = null;
                                }
                                // Stops after the first match so that index is not compared
                                // against a list that has just shrunk.
                                break;
                            }

                            index += 1;
                        } while (index < count);
                    }
                }
            }
            finally
            {
                if (lockTaken)
                    Monitor.Exit(this);
            }
        }
    }

    /// <summary>
    /// Same subscribe and unsubscribe pattern as SelectionChanged, matching on the OnEnumDone field
    /// of each sink.
    /// </summary>
    public event EnumDoneHandler EnumDone
    {
        add
        {
            bool lockTaken = false;
            try
            {
                Monitor.Enter(this, ref lockTaken);
                if (connectionPoint == null)
                    InitializeConnectionPoint();

                var sink = new AdviseSink();
                int cookie = 0;
                connectionPoint.Advise((object)sink, out cookie);
                sink.Cookie = cookie;
                sink.OnEnumDone = value;
                sinks.Add((object)sink);
            }
            finally
            {
                if (lockTaken)
                    Monitor.Exit(this);
            }
        }
        remove
        {
            bool lockTaken = false;
            try
            {
                Monitor.Enter(this, ref lockTaken);
                if (sinks != null)
                {
                    int count = sinks.Count;
                    int index = 0;

                    if (index < count)
                    {
                        do
                        {
                            var sink = (AdviseSink)sinks[index];

                            if (sink.OnEnumDone != null && object.Equals(sink.OnEnumDone, value))
                            {
                                sinks.RemoveAt(index);
                                connectionPoint.Unadvise(sink.Cookie);

                                if (count <= 1)
                                {
                                    Marshal.ReleaseComObject(connectionPoint);
                                    connectionPoint = null;
                                    sinks = null;
                                }
                                break;
                            }

                            index += 1;
                        } while (index < count);
                    }
                }
            }
            finally
            {
                if (lockTaken)
                    Monitor.Exit(this);
            }
        }
    }

    /// <summary>
    /// Same pattern again, keyed on OnVerbInvoked; sinks created for other events have this field
    /// null and are never matched here.
    /// </summary>
    public event VerbInvokedHandler VerbInvoked
    {
        add
        {
            bool lockTaken = false;
            try
            {
                Monitor.Enter(this, ref lockTaken);
                if (connectionPoint == null)
                    InitializeConnectionPoint();

                var sink = new AdviseSink();
                int cookie = 0;
                connectionPoint.Advise((object)sink, out cookie);
                sink.Cookie = cookie;
                sink.OnVerbInvoked = value;
                sinks.Add((object)sink);
            }
            finally
            {
                if (lockTaken)
                    Monitor.Exit(this);
            }
        }
        remove
        {
            bool lockTaken = false;
            try
            {
                Monitor.Enter(this, ref lockTaken);
                if (sinks != null)
                {
                    int count = sinks.Count;
                    int index = 0;

                    if (index < count)
                    {
                        do
                        {
                            var sink = (AdviseSink)sinks[index];

                            if (sink.OnVerbInvoked != null && object.Equals(sink.OnVerbInvoked, value))
                            {
                                sinks.RemoveAt(index);
                                connectionPoint.Unadvise(sink.Cookie);

                                if (count <= 1)
                                {
                                    Marshal.ReleaseComObject(connectionPoint);
                                    connectionPoint = null;
                                    sinks = null;
                                }
                                break;
                            }

                            index += 1;
                        } while (index < count);
                    }
                }
            }
            finally
            {
                if (lockTaken)
                    Monitor.Exit(this);
            }
        }
    }

    /// <summary>
    /// Same pattern, keyed on OnDefaultVerbInvoked; the last removal across all five events
    /// releases the shared connection point.
    /// </summary>
    public event DefaultVerbInvokedHandler DefaultVerbInvoked
    {
        add
        {
            bool lockTaken = false;
            try
            {
                Monitor.Enter(this, ref lockTaken);
                if (connectionPoint == null)
                    InitializeConnectionPoint();

                var sink = new AdviseSink();
                int cookie = 0;
                connectionPoint.Advise((object)sink, out cookie);
                sink.Cookie = cookie;
                sink.OnDefaultVerbInvoked = value;
                sinks.Add((object)sink);
            }
            finally
            {
                if (lockTaken)
                    Monitor.Exit(this);
            }
        }
        remove
        {
            bool lockTaken = false;
            try
            {
                Monitor.Enter(this, ref lockTaken);
                if (sinks != null)
                {
                    int count = sinks.Count;
                    int index = 0;

                    if (index < count)
                    {
                        do
                        {
                            var sink = (AdviseSink)sinks[index];

                            if (sink.OnDefaultVerbInvoked != null && object.Equals(sink.OnDefaultVerbInvoked, value))
                            {
                                sinks.RemoveAt(index);
                                connectionPoint.Unadvise(sink.Cookie);

                                if (count <= 1)
                                {
                                    Marshal.ReleaseComObject(connectionPoint);
                                    connectionPoint = null;
                                    sinks = null;
                                }
                                break;
                            }

                            index += 1;
                        } while (index < count);
                    }
                }
            }
            finally
            {
                if (lockTaken)
                    Monitor.Exit(this);
            }
        }
    }

    /// <summary>
    /// Same pattern, keyed on OnBeginDrag.
    /// </summary>
    public event BeginDragHandler BeginDrag
    {
        add
        {
            bool lockTaken = false;
            try
            {
                Monitor.Enter(this, ref lockTaken);
                if (connectionPoint == null)
                    InitializeConnectionPoint();

                var sink = new AdviseSink();
                int cookie = 0;
                connectionPoint.Advise((object)sink, out cookie);
                sink.Cookie = cookie;
                sink.OnBeginDrag = value;
                sinks.Add((object)sink);
            }
            finally
            {
                if (lockTaken)
                    Monitor.Exit(this);
            }
        }
        remove
        {
            bool lockTaken = false;
            try
            {
                Monitor.Enter(this, ref lockTaken);
                if (sinks != null)
                {
                    int count = sinks.Count;
                    int index = 0;

                    if (index < count)
                    {
                        do
                        {
                            var sink = (AdviseSink)sinks[index];

                            if (sink.OnBeginDrag != null && object.Equals(sink.OnBeginDrag, value))
                            {
                                sinks.RemoveAt(index);
                                connectionPoint.Unadvise(sink.Cookie);

                                if (count <= 1)
                                {
                                    Marshal.ReleaseComObject(connectionPoint);
                                    connectionPoint = null;
                                    sinks = null;
                                }
                                break;
                            }

                            index += 1;
                        } while (index < count);
                    }
                }
            }
            finally
            {
                if (lockTaken)
                    Monitor.Exit(this);
            }
        }
    }

    /// <summary>
    /// No COM calls happen here; the connection point is looked up only when the first handler is
    /// added.
    /// </summary>
    public ComEventBridge(object source)
    {
        // The cast throws InvalidCastException if the source does not implement
        // IConnectionPointContainer, so a bad source fails at construction rather than on first
        // subscription.
        container = new WeakReference((IConnectionPointContainer)source, false);
    }

    /// <summary>
    /// Callers should dispose once they no longer want callbacks; the remove accessors release the
    /// connection point only when the last sink is removed.
    /// </summary>
    public void Dispose()
    {
        ReleaseConnections();
        // Tells the runtime not to run a finalizer for this instance, since cleanup has already
        // been done here.
        GC.SuppressFinalize(this);
    }
}
