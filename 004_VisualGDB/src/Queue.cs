/*
 * Implements a bounded producer/consumer queue with two counting semaphores: capacityControl
 * counts free slots and itemQueued counts items available to take. Add waits for a slot and TryAdd
 * gives up at once, then each enqueues under the queue lock and signals itemQueued. Take waits for
 * that signal, dequeues and hands a slot back. Shutdown makes waiters throw
 * QueueShutdownException, while CompleteAdding lets consumers drain the remaining items and then
 * get default(Ty) with IsDone set.
 */
using System;
using System.Collections.Generic;
using System.Threading;

public class BlockingQueue<Ty> : IDisposable
{
    private readonly int capacity;
    private Semaphore capacityControl, itemQueued;
    /// <summary>
    /// Item count last seen under the lock, used only by ToString.
    /// </summary>
    private int CurrentCapacity;
    private bool cancelQueue, isClosed;
    private bool _isComplete;
    public bool IsDone
    {
        get { return _isComplete;}
        private set { _isComplete = value; }
    }
    private Queue<Ty> queue = new Queue<Ty>();

    public BlockingQueue(int capacity)
    {
        this.capacity = capacity;
        capacityControl = new Semaphore(capacity, int.MaxValue);
        itemQueued = new Semaphore(0, int.MaxValue);
    }

    public void Add(Ty item)
    {
        Add(item, false);
    }

    public void TryAdd(Ty item)
    {
        Add(item, true);
    }

    private void Add(Ty item, bool noWait = false)
    {
        // With noWait a failed wait means the queue is full, so TryAdd leaves the item out.
        if(noWait)
        {
            if (!capacityControl.WaitOne(0))
                return;
        }
        else
            capacityControl.WaitOne();

        // Giving the slot back passes Shutdown's single release on to the next blocked producer,
        // so all producers wake in turn.
        if (cancelQueue)
        {
            capacityControl.Release();
            throw new QueueShutdownException();
        }

        lock (queue)
        {
            queue.Enqueue(item);
            CurrentCapacity = queue.Count;
        }

        itemQueued.Release();
    }

    /// <summary>
    /// On timeout returns default(Ty) without consuming anything.
    /// </summary>
    public Ty Take(int milliseconds = int.MaxValue)
    {
        if (milliseconds == int.MaxValue)
        {
            bool success = itemQueued.WaitOne();
            if (!success)
                return default(Ty);
        }
        else if (!itemQueued.WaitOne(milliseconds))
            return default(Ty);

        if (cancelQueue)
        {
            // Re-releasing chains the shutdown wake-up through every blocked consumer.
            itemQueued.Release();
            throw new QueueShutdownException();
        }

        Ty ret = default(Ty);
        lock (queue)
        {
            if (queue.Count > 0)
            {
                ret = queue.Dequeue();
                capacityControl.Release();
            }
            else if (isClosed)
            {
                IsDone = true;
                itemQueued.Release();
            }
            CurrentCapacity = queue.Count;
        }

        return ret;
    }

    public override string ToString()
    {
        return string.Format("({0}/{1} items queued)", CurrentCapacity, capacity);
    }

    public void Dispose()
    {
        Shutdown();

        capacityControl.Close();
        itemQueued.Close();
    }

    public void Shutdown()
    {
        this.cancelQueue = true;
        capacityControl.Release();
        itemQueued.Release();
    }

    public void CompleteAdding()
    {
        try
        {
            // The flag is set before the release, so the woken consumer sees the queue as closed.
            isClosed = true;
            itemQueued.Release();
        }
        catch
        {
        }
    }
}

public class QueueShutdownException : Exception
{
    public QueueShutdownException()
        : base("The queue has been shut down")
    {
    }
}
